/*
 * Runs console checks of CharacterExtractor, UserPreferences and CharacterLibrary. Each method
 * decodes or draws an image, runs the extractor with set ExtractionParameters, and either throws
 * InvalidOperationException at the first mismatch or prints one status line. PaddingSample and
 * Diagnose write output for a person to inspect. VerifyFixture checks nine known circle positions
 * at three alpha thresholds, and Benchmark times the pipeline stages one by one. Run works on
 * drawn bitmaps and a temporary directory tree, which its finally block deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SkiaSharp;
using Dortebex.AncientBookRestoration.Models;
using Dortebex.AncientBookRestoration.Services;

namespace Dortebex.AncientBookRestoration;

/// <summary>
/// Holds no state, so each method can be called alone and in any order.
/// </summary>
internal static class SelfTest
{
    public static void PaddingSample(string source, string output)
    {
        using var bitmap = SKBitmap.Decode(source)
            ?? throw new InvalidDataException("无法解码切片。");
        // The clean rectangle is inset 8 pixels on every side. The bitmap is changed in place, so
        // the PNG written below shows the cleaned image, and the returned count is printed.
        int removed = CharacterExtractor.CleanPadding(
            bitmap,
            new SKRectI(8, 8, bitmap.Width - 8, bitmap.Height - 8));
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var file = File.Create(output);
        data.SaveTo(file);
        Console.WriteLine($"PADDING_SAMPLE {bitmap.Width}x{bitmap.Height} removedPixels={removed}");
    }

    public static void VerifyFixture(string path)
    {
        using var source = SKBitmap.Decode(path)
            ?? throw new InvalidDataException("无法解码测试图片。");
        // Detect receives a Bgra8888 copy of the decoded image.
        using var bitmap = source.Copy(SKColorType.Bgra8888);
        // Each point must fall inside the bounds of some ignored circle, and the count of ignored
        // circles must equal the nine points exactly.
        SKPoint[] expected = [
            new(108, 147), new(231, 316), new(348, 660),
            new(115, 831), new(230, 829), new(351, 1180),
            new(232, 1266), new(112, 1530), new(350, 1529)
        ];
        // The same expectations hold at alpha 10, 20 and 24, so circle detection must not shift
        // across this threshold range.
        foreach (byte alpha in (ReadOnlySpan<byte>)[10, 20, 24]) {
            var result = CharacterExtractor.Detect(bitmap, new ExtractionParameters {
                AlphaThreshold = alpha,
                MinArea = 60,
                MergeDistance = 1
            });
            if (result.IgnoredPunctuationCount != expected.Length) {
                throw new InvalidOperationException($"样本圆圈数量不符：{result.IgnoredPunctuationCount}");
            }
            foreach (var point in expected) {
                // SKRectI.Contains treats Right and Bottom as exclusive, and the float coordinates
                // are truncated to int.
                if (!result.IgnoredPunctuation.Any(region => region.Bounds.Contains((int)point.X, (int)point.Y))) {
                    throw new InvalidOperationException($"样本圆圈定位缺失：{point}");
                }
            }
        }
        Console.WriteLine("FIXTURE_OK: 9 circles at alpha10/20/24");
    }

    public static void Diagnose(string path)
    {
        using var source = SKBitmap.Decode(path)
            ?? throw new InvalidDataException("无法解码图片。");
        using var bitmap = source.Copy(SKColorType.Bgra8888)
            ?? throw new InvalidDataException("无法转换图片。");
        // Lists the raw components at threshold 24, before any merging or filtering, so their
        // area, hole flag and centre fill can be compared with the filtered result printed below.
        byte[] alpha = CharacterExtractor.ExtractAlpha(bitmap);
        var components = CharacterExtractor.DetectComponents(
            alpha, bitmap.Width, bitmap.Height, 24);
        Console.WriteLine($"IMAGE {bitmap.Width}x{bitmap.Height}");
        foreach (var component in components) {
            Console.WriteLine($"{component.Bounds} area={component.PixelArea} hole={component.HasEnclosedHole} center={component.CenterFillRatio:F3}");
        }
        var withCircleRule = CharacterExtractor.Detect(bitmap, new ExtractionParameters {
            AlphaThreshold = 24,
            MinArea = 10,
            MinWidth = 2,
            MinHeight = 2,
            MergeDistance = 2
        });
        Console.WriteLine($"RESULT regions={withCircleRule.Regions.Count} ignored={withCircleRule.IgnoredPunctuationCount}");
        foreach (var mark in withCircleRule.IgnoredPunctuation) {
            Console.WriteLine($"IGNORED {mark.Bounds}");
        }
        var defaultResult = CharacterExtractor.Detect(bitmap, new ExtractionParameters());
        Console.WriteLine($"DEFAULT_ALPHA10 regions={defaultResult.Regions.Count} ignored={defaultResult.IgnoredPunctuationCount}");
    }

    public static void Benchmark(string path)
    {
        // The timer starts before decoding, so decodeMs also includes the Bgra8888 copy.
        var timer = Stopwatch.StartNew();
        using var source = SKBitmap.Decode(path)
            ?? throw new InvalidDataException("无法解码测试图片。");
        using var bitmap = source.Copy(SKColorType.Bgra8888)
            ?? throw new InvalidDataException("无法转换测试图片。");
        long decodeMs = timer.ElapsedMilliseconds;
        timer.Restart();
        byte[] alpha = CharacterExtractor.ExtractAlpha(bitmap);
        long alphaMs = timer.ElapsedMilliseconds;
        timer.Restart();
        // Prepare does the component pass once at threshold 10 and is reported as detect.
        // ApplyPrepared then applies parameters to that prepared result and is reported separately
        // as adjust.
        var prepared = CharacterExtractor.Prepare(alpha, bitmap.Width, bitmap.Height, 10);
        long detectMs = timer.ElapsedMilliseconds;
        timer.Restart();
        var result = CharacterExtractor.ApplyPrepared(prepared, new ExtractionParameters());
        long adjustMs = timer.ElapsedMilliseconds;
        Console.WriteLine(
            $"BENCHMARK_OK: {bitmap.Width}x{bitmap.Height} decode={decodeMs}ms alpha={alphaMs}ms detect={detectMs}ms adjust={adjustMs}ms components={prepared.Original.Count} regions={result.Regions.Count} ignoredCircles={result.IgnoredPunctuationCount}");
    }

    public static void Run()
    {
        // Exactly one removal is expected: the opaque pixel at (1,1), outside the rectangle.
        // SKRectI(5,5,15,15) contains (5,7), (7,7) and (12,12), which must survive. The faint
        // alpha-8 pixel at (4,7) lies outside but next to (5,7), and it must keep its alpha.
        using var padded = new SKBitmap(20, 20, SKColorType.Bgra8888, SKAlphaType.Premul);
        padded.Erase(SKColors.Transparent);
        padded.SetPixel(1, 1, SKColors.Black);
        padded.SetPixel(7, 7, SKColors.Black);
        padded.SetPixel(12, 12, SKColors.Black);
        padded.SetPixel(4, 7, new SKColor(0, 0, 0, 8));
        padded.SetPixel(5, 7, SKColors.Black);
        if (CharacterExtractor.CleanPadding(padded, new SKRectI(5, 5, 15, 15)) != 1 ||
            padded.GetPixel(1, 1).Alpha != 0 ||
            padded.GetPixel(7, 7).Alpha == 0 ||
            padded.GetPixel(12, 12).Alpha == 0 ||
            padded.GetPixel(4, 7).Alpha != 8) {
            throw new InvalidOperationException("外扩游离点清理或分离笔画保留测试失败。");
        }
        using var source = new SKBitmap(120, 80, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(source);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { Color = SKColors.Black };
        // DrawRect takes x, y, width and height. The first box spans x 10–30 and y 10–40, and the
        // second spans x 70–95 and y 20–55.
        canvas.DrawRect(10, 10, 20, 30, paint);
        canvas.DrawRect(70, 20, 25, 35, paint);
        // y 向下时从 35° 顺时针扫过 285°，画出一个残缺的圆圈，不接触左右方框。
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 2;
        paint.StrokeCap = SKStrokeCap.Round;
        canvas.DrawArc(new SKRect(32, 21, 40, 29), 35f, 285f, false, paint);
        // The arc's stroke reaches x 31, one pixel from the first box's edge at 30. Even with
        // MergeDistance 3, the two boxes must stay as two regions and the arc must be the single
        // ignored circle.
        var detected = CharacterExtractor.Detect(source, new ExtractionParameters {
            AlphaThreshold = 10,
            MinArea = 10,
            MinWidth = 2,
            MinHeight = 2,
            MergeDistance = 3
        });
        if (detected.Regions.Count != 2 || detected.IgnoredPunctuationCount != 1) {
            throw new InvalidOperationException($"残缺句读圆圈排除自检失败。区域：{detected.Regions.Count}，圆圈：{detected.IgnoredPunctuationCount}");
        }
        if (detected.IgnoredPunctuation.Count != 1 || detected.IgnoredPunctuation[0].Bounds.Left != 31) {
            throw new InvalidOperationException("圆圈预览定位自检失败。");
        }
        // With circle exclusion off, both the ignored list and the count must be zero.
        var includeMarks = CharacterExtractor.Detect(source, new ExtractionParameters {
            MinArea = 10,
            MergeDistance = 3,
            IgnorePunctuationCircles = false
        });
        if (includeMarks.IgnoredPunctuation.Count != 0 ||
            includeMarks.IgnoredPunctuationCount != 0) {
            throw new InvalidOperationException("关闭圆圈标记自检失败。");
        }
        // Draws a faint bridge (alpha 45, x 29–35, y 24–26) that touches both the first box and
        // the arc. The canvas writes into source, so every later step sees the bridge. Export and
        // SelectForExport still use detected.Regions from before the bridge.
        paint.Style = SKPaintStyle.Fill;
        paint.Color = new SKColor(0, 0, 0, 45);
        canvas.DrawRect(29, 24, 6, 2, paint);
        byte[] beforeAlpha = CharacterExtractor.ExtractAlpha(source);
        var separated = CharacterExtractor.Detect(source, new ExtractionParameters {
            MinArea = 10,
            MergeDistance = 0
        });
        // With MergeDistance 0 the bridge must not join the arc to the box, and the first region's
        // bounds must match the bridge-free detection exactly.
        if (separated.IgnoredPunctuationCount != 1 ||
            separated.Regions.Count != 2 ||
            separated.Regions[0].Bounds != detected.Regions[0].Bounds) {
            throw new InvalidOperationException("淡连接分离或文字边界保护自检失败。");
        }
        // Detect must leave the source pixels untouched, so the alpha snapshot taken before it
        // must equal the one taken after.
        if (!beforeAlpha.SequenceEqual(CharacterExtractor.ExtractAlpha(source))) {
            throw new InvalidOperationException("检测不应修改原图透明度。");
        }
        // A Guid in "N" format makes the directory unique for each run. The finally block removes
        // it even when a check throws.
        string tempRoot = Path.Combine(Path.GetTempPath(),
            "SELTETIX-AncientBook-SelfTest-" + Guid.NewGuid().ToString("N"));
        try {
            string configPath = Path.Combine(tempRoot, "settings.json");
            var prepared = CharacterExtractor.Prepare(
                CharacterExtractor.ExtractAlpha(source), source.Width, source.Height, 10);
            // Recommend must return a MinArea and a MergeDistance of at least 1, and it must pass
            // the given threshold of 10 through unchanged.
            var recommended = CharacterExtractor.Recommend(prepared, 10, true);
            if (recommended.MinArea < 1 || recommended.MergeDistance < 1 ||
                recommended.AlphaThreshold != 10) {
                throw new InvalidOperationException("推荐参数范围测试失败。");
            }
            // tempRoot has not been created yet, so this round trip passes only if Save creates
            // the missing directory.
            new UserPreferences {
                BrushEnabled = true,
                IgnoreCircles = false,
                Padding = 17,
                ExportDirectory = "测试目录",
                DiscardSmall = true,
                MinPixels = 123
            }.Save(configPath);
            var loadedPreferences = UserPreferences.Load(configPath);
            if (!loadedPreferences.BrushEnabled ||
                loadedPreferences.IgnoreCircles ||
                loadedPreferences.Padding != 17 ||
                loadedPreferences.ExportDirectory != "测试目录" ||
                !loadedPreferences.DiscardSmall ||
                loadedPreferences.MinPixels != 123) {
                throw new InvalidOperationException("设置记忆测试失败。");
            }
            // Four PNGs are written, one of them under __MACOSX, plus two "._" AppleDouble text
            // files. Scan must keep only the three PNGs outside __MACOSX, including the one in the
            // nested folder.
            string libraryRoot = Path.Combine(tempRoot, "library");
            string folder = Path.Combine(libraryRoot, "常用字");
            string macFolder = Path.Combine(libraryRoot, "__MACOSX", "常用字");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(macFolder);
            using (var image = SKImage.FromBitmap(source))
            using (var data = image.Encode(SKEncodedImageFormat.Png, 100)) {
                using (var stream = File.Create(Path.Combine(libraryRoot, "下-xia.png")))
                    data.SaveTo(stream);
                using (var stream = File.Create(Path.Combine(folder, "令-ling.png")))
                    data.SaveTo(stream);
                using (var stream = File.Create(Path.Combine(libraryRoot, "应.png")))
                    data.SaveTo(stream);
                using (var stream = File.Create(Path.Combine(macFolder, "不-bu.png")))
                    data.SaveTo(stream);
            }
            File.WriteAllText(Path.Combine(libraryRoot, "._下-xia.png"),
                "AppleDouble metadata, not a PNG");
            File.WriteAllText(Path.Combine(macFolder, "._令-ling.png"),
                "AppleDouble metadata, not a PNG");
            var library = CharacterLibrary.Scan(libraryRoot, null, default);
            if (library.Count != 3 ||
                library.Exists(item => item.RelativePath.Contains("__MACOSX",
                    StringComparison.OrdinalIgnoreCase)) ||
                library.Exists(item => Path.GetFileName(item.Path).StartsWith("._",
                    StringComparison.Ordinal))) {
                throw new InvalidOperationException("Windows/Mac 字库元数据过滤测试失败。");
            }
            // A file name made of one character with no pinyin part must give that character, an
            // empty Pinyin, and a Label without the 待标注 prefix.
            var canon = library.Find(item => item.RelativePath == "应.png");
            if (canon == null ||
                canon.Character != "应" ||
                canon.Pinyin.Length != 0 ||
                canon.Label.StartsWith("待标注", StringComparison.Ordinal)) {
                throw new InvalidOperationException("单汉字 PNG 文件名识别测试失败。");
            }
            // The first box is 20×30 = 600 pixels, and the second is 25×35 = 875 pixels. A minimum
            // of 600 keeps both and 601 drops one, so a region holding exactly the minimum is
            // kept.
            if (CharacterExtractor.SelectForExport(source, detected.Regions, false, int.MaxValue).Count != 2 ||
                CharacterExtractor.SelectForExport(source, detected.Regions, true, 600).Count != 2 ||
                CharacterExtractor.SelectForExport(source, detected.Regions, true, 601).Count != 1) {
                throw new InvalidOperationException("有效像素过滤边界测试失败。");
            }
            int reported = 0;
            // The callback must see done = 1, then 2, always with total 2. A throw inside it
            // propagates out of Export. Directory.GetFiles is not recursive here, so it counts
            // only the PNGs written straight into tempRoot.
            int exported = CharacterExtractor.Export(
                source, detected.Regions, tempRoot, 2, (done, total) => {
                    if (done != reported + 1 || total != 2) {
                        throw new InvalidOperationException("导出进度顺序错误。");
                    }
                    reported = done;
                });
            if (reported != 2) {
                throw new InvalidOperationException("导出进度未到完成状态。");
            }
            if (exported != 2 || Directory.GetFiles(tempRoot, "*.png").Length != 2) {
                throw new InvalidOperationException("透明 PNG 导出自检失败。");
            }
            // The stroke runs along y = 25 from x 20 to 80 and crosses both boxes. The merged
            // bounds are x 10–95, giving a width of 85. Applying no strokes to the same detected
            // result must give the two regions back, which is how undo works.
            var stroke = new ManualStroke(
                new[] { new SKPoint(20, 25), new SKPoint(80, 25) }, 2);
            var merged = CharacterExtractor.ApplyManual(detected, new[] { stroke });
            if (merged.Regions.Count != 1 ||
                merged.Regions[0].Bounds.Width != 85 ||
                CharacterExtractor.ApplyManual(detected, Array.Empty<ManualStroke>()).Regions.Count != 2) {
                throw new InvalidOperationException("笔刷合并或撤销自检失败。");
            }
            string mergedRoot = Path.Combine(tempRoot, "merged");
            // mergedRoot does not exist yet, so Export must create it. The merged region is
            // written as 000001.png.
            if (CharacterExtractor.Export(source, merged.Regions, mergedRoot, 0, null) != 1) {
                throw new InvalidOperationException("人工合并导出数量错误。");
            }
            using var mergedImage = SKBitmap.Decode(Path.Combine(mergedRoot, "000001.png"));
            // The crop starts at source (10,10), so crop pixel (40,15) is source (50,25). That
            // point lies on the stroke's path and between the boxes, so an alpha of 0 shows the
            // stroke is not drawn into the export.
            if (mergedImage.Width != 85 || mergedImage.GetPixel(40, 15).Alpha != 0) {
                throw new InvalidOperationException("合并裁切边界或蓝线不导出检查失败。");
            }
            Console.WriteLine("SELF_TEST_OK: detect=2 export=2");
        }
        finally {
            if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
        }
    }
}
