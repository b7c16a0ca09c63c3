/*
 * Builds a transparent 460×1600 PNG page with nine black squares, each with a thin ring beside it.
 * It runs four SelfTest diagnostics on that page through SelfTestRunner, then checks that the
 * returned text holds each diagnostic's line and that the padded sample was written.
 */
using Dortebex.AncientBookRestoration;
using SkiaSharp;

namespace AncientBookRestoration.Tests;

public sealed class DiagnosticModeTests
{
    [Fact]
    public void EachDiagnosticModePrintsItsLineBehindTheCheck()
    {
        string folder = Directory.CreateTempSubdirectory("diagnostic-").FullName, page = Path.Combine(folder, "page.png");
        using (var bitmap = new SKBitmap(460, 1600, SKColorType.Bgra8888, SKAlphaType.Premul))
        {
            bitmap.Erase(SKColors.Transparent);
            using var canvas = new SKCanvas(bitmap);
            using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            // The nine punctuation circles that VerifyFixture looks for, each at the lower right of a glyph.
            foreach (var (x, y) in new[] { (108, 147), (231, 316), (348, 660), (115, 831), (230, 829), (351, 1180), (232, 1266), (112, 1530), (350, 1529) })
            {
                ink.Style = SKPaintStyle.Fill;
                // At (108,147) the square covers x 38–98 and y 92–152, while the ring, radius 7
                // with a 2-pixel stroke, spans about x 100–116, so a small gap separates them.
                canvas.DrawRect(x - 70, y - 55, 60, 60, ink);
                ink.Style = SKPaintStyle.Stroke;
                ink.StrokeWidth = 2;
                canvas.DrawCircle(x, y, 7, ink);
            }
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(page, data.ToArray());
        }
        string text = SelfTestRunner.Run(folder, () =>
        {
            SelfTest.VerifyFixture(page);
            SelfTest.Diagnose(page);
            SelfTest.Benchmark(page);
            // ChangeExtension turns page.png into page.padded.png, the file checked at the end.
            SelfTest.PaddingSample(page, Path.ChangeExtension(page, ".padded.png"));
        });
        // The asserts only search for substrings, so the order of the lines in the text is not
        // checked.
        Assert.Contains("FIXTURE_OK: 9 circles at alpha10/20/24", text);
        Assert.Contains("IMAGE 460x1600", text);
        Assert.Contains("DEFAULT_ALPHA10 regions=9 ignored=9", text);
        Assert.Contains("BENCHMARK_OK: 460x1600", text);
        Assert.Contains("PADDING_SAMPLE 460x1600", text);
        Assert.True(File.Exists(Path.Combine(folder, "page.padded.png")));
        Directory.Delete(folder, true);
    }
}
