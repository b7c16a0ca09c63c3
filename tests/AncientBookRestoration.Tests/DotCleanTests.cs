/*
 * Exercises the dot cleaner end to end: each test draws a small unpremultiplied RGBA page, saves
 * it as an image, runs DotCleanImageProcessor.Process or DotCleanPanel.ProcessUnique and decodes
 * the written PNG to check counts and pixels. xUnit creates the class once per test, so each test
 * gets its own temporary folder, which Dispose deletes.
 */
using Dortebex.AncientBookRestoration;
using Dortebex.AncientBookRestoration.Views;
using DotClean.Core;
using SkiaSharp;
using Xunit;

namespace AncientBookRestoration.Tests;

public sealed class DotCleanTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("dotclean-").FullName;
    /// <summary>
    /// In order: floating limit 10 pixels, white background, tolerance 20, no protected colours,
    /// ratio 50 %, no neighbour protection, removed pixels filled with the background. Tests change
    /// single fields through with-expressions.
    /// </summary>
    private static readonly ProcessingOptions Plain = new(10, DotCleanColor.White, 20, false, false, false, 50, 0, false);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void IntegrationSelfTest_passes_its_dot_clean_checks()
    {
        Assert.Contains("INTEGRATION_SELF_TEST_OK", SelfTestRunner.Run(folder, IntegrationSelfTest.Run));
    }

    [Fact]
    public void ProcessUnique_writes_suffixed_png_into_the_folder_and_numbers_the_next()
    {
        using var page = Page(40, 30, SKColors.White);
        Fill(page, 20, 10, 10, 10, SKColors.Black);
        // The 10×10 block has 100 pixels, over the limit, and stays as body; the 3×3 speck has 9,
        // reported in the expected text as one region and nine pixels.
        Fill(page, 2, 2, 3, 3, SKColors.Black);
        var input = Save(page, "page.png", SKEncodedImageFormat.Png);
        var dir = Path.Combine(folder, "OK");
        var first = DotCleanPanel.ProcessUnique(input, dir, "_dortebex", Plain);
        // Same input, folder and suffix again: the first file exists, so this name gets _1 and
        // nothing is overwritten.
        var second = DotCleanPanel.ProcessUnique(input, dir, "_dortebex", Plain);
        Assert.Equal(Path.Combine(dir, "page_dortebex.png") + "（剔除 1 区域 / 9 像素）", first);
        Assert.Equal(Path.Combine(dir, "page_dortebex_1.png") + "（剔除 1 区域 / 9 像素）", second);
        Assert.Equal(2, Directory.GetFiles(dir).Length);
    }

    // Paper #F0E6C8 with a speck of #E1D7B9: RGB distance √675 ≈ 25.98. The transparent black
    // pixel is background whatever its colour.
    [Theory]
    [InlineData(25, true)]
    [InlineData(26, false)]
    public void Tolerance_is_the_rgb_distance_to_the_background_colour(int tolerance, bool removed)
    {
        var paper = new SKColor(240, 230, 200);
        using var page = Page(20, 20, paper);
        page.SetPixel(5, 5, new SKColor(225, 215, 185));
        // Alpha 0 marks this pixel as background before its colour is compared, so it is never
        // labelled and keeps its zero bytes.
        page.SetPixel(15, 15, new SKColor(0, 0, 0, 0));
        // With tolerance 25 the speck is ink (675 > 625), a one-pixel floating region, and is
        // removed; with 26, 675 ≤ 676 makes it background and it stays.
        var (result, output) = Clean(page, Plain with { BackgroundColor = new DotCleanColor(240, 230, 200, 255), Tolerance = tolerance });
        using (output)
        {
            Assert.Equal(removed ? 1 : 0, result.RemovedRegions);
            Assert.Equal(removed ? paper : new SKColor(225, 215, 185), output.GetPixel(5, 5));
            Assert.Equal(new SKColor(0, 0, 0, 0), output.GetPixel(15, 15));
        }
    }

    // A 2×2 speck with `coloured` of its pixels in the colour and the rest black; ratio 50 %.
    [Theory]
    [InlineData("#C83232", true, false, false, 2, true)]
    [InlineData("#C83232", true, false, false, 1, false)]
    [InlineData("#C83232", false, true, true, 4, false)]
    [InlineData("#E6C31E", false, true, false, 2, true)]
    [InlineData("#1E3CB4", false, false, true, 2, true)]
    public void Protected_colour_keeps_a_speck_from_the_ratio_on(string colour, bool red, bool yellow, bool blue, int coloured, bool kept)
    {
        using var page = Page(20, 20, SKColors.White);
        Fill(page, 5, 5, 2, 2, SKColors.Black);
        // Pixels take the colour in the order (5,5), (6,5), (5,6), (6,6), so (6,6) stays black
        // unless all four are coloured.
        for (int i = 0; i < coloured; i++) page.SetPixel(5 + i % 2, 5 + i / 2, SKColor.Parse(colour));
        // #C83232 has hue 0 and chroma 150 of 200, so it counts only when red is on; the speck is
        // kept when coloured × 100 ≥ 50 × 4, that is two pixels, while one pixel or a switched-off
        // band lets it go.
        var (result, output) = Clean(page, Plain with { PreserveRed = red, PreserveYellow = yellow, PreserveBlue = blue });
        using (output)
        {
            Assert.Equal(kept ? 0 : 1, result.RemovedRegions);
            Assert.Equal(kept, output.GetPixel(6, 6) != SKColors.White);
        }
    }

    // Body block x 10–19, y 10–19. (8,12) is 2 px away; (8,8) is √8 ≈ 2.83 px from its corner.
    [Theory]
    [InlineData(8, 12, 0, false)]
    [InlineData(8, 12, 1, false)]
    [InlineData(8, 12, 2, true)]
    [InlineData(8, 8, 2, false)]
    [InlineData(8, 8, 3, true)]
    public void Body_text_within_the_distance_protects_a_speck(int x, int y, int distance, bool kept)
    {
        using var page = Page(30, 30, SKColors.White);
        Fill(page, 10, 10, 10, 10, SKColors.Black);
        page.SetPixel(x, y, SKColors.Black);
        // At (8,12) the row distance to x 10 is 2, so reach 2 keeps it (4 ≤ 4) and reach 1 does
        // not. At (8,8) the nearest body pixel (10,10) gives 2² + 2² = 8, above 4 but within 9.
        var (result, output) = Clean(page, Plain with { NeighborProtectionPixels = distance });
        using (output)
        {
            Assert.Equal(kept ? 0 : 1, result.RemovedPixels);
            Assert.Equal(kept ? SKColors.Black : SKColors.White, output.GetPixel(x, y));
        }
    }

    // The faint body (alpha 3) would not survive a premultiplied round trip.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Removed_pixels_get_transparency_or_background_and_nothing_else_changes(bool transparent)
    {
        using var page = Page(20, 20, new SKColor(250, 240, 220));
        // 25 pixels, above the limit, so the faint block is body and must come back byte for byte.
        Fill(page, 10, 10, 5, 5, new SKColor(100, 150, 200, 3));
        page.SetPixel(2, 2, SKColors.Black);
        var (result, after) = Clean(page, Plain with { BackgroundColor = new DotCleanColor(250, 240, 220, 255), FillRemovedWithTransparency = transparent });
        using (after)
        using (var before = Read(Path.Combine(folder, "in.png")))
        {
            // Only the speck's four bytes at (2,2) change.
            var expected = before.GetPixelSpan().ToArray();
            byte[] fill = transparent ? [0, 0, 0, 0] : [250, 240, 220, 255];
            // Pixel (2,2) starts at byte (2 × 20 + 2) × 4 = 168 in the 20-pixel-wide RGBA buffer.
            fill.CopyTo(expected, (2 * 20 + 2) * 4);
            Assert.Equal(1, result.RemovedPixels);
            Assert.Equal(expected, after.GetPixelSpan().ToArray());
        }
    }

    [Fact]
    public void Jpeg_input_gives_a_png_of_the_same_size_without_the_speck()
    {
        using var page = Page(60, 40, SKColors.White);
        Fill(page, 30, 10, 20, 20, SKColors.Black);
        Fill(page, 5, 5, 3, 3, SKColors.Black);
        var input = Save(page, "scan.jpg", SKEncodedImageFormat.Jpeg);
        var output = Path.Combine(folder, "scan.png");
        // JPEG blurs edges, so tolerance 60 lets near-white artefacts count as background; the
        // 400-pixel block stays above the limit of 30 and the 9-pixel speck below it.
        DotCleanImageProcessor.Process(input, output, Plain with { MaxFloatingArea = 30, Tolerance = 60, NeighborProtectionPixels = 4 });
        using var codec = SKCodec.Create(output);
        Assert.Equal(SKEncodedImageFormat.Png, codec.EncodedFormat);
        using var cleaned = Read(output);
        Assert.Equal((60, 40), (cleaned.Width, cleaned.Height));
        Assert.Equal(SKColors.White, cleaned.GetPixel(6, 6));
        // JPEG does not keep exact black, so the block's centre is only checked to be dark.
        Assert.True(cleaned.GetPixel(40, 20).Red < 64);
    }

    private static SKBitmap Page(int width, int height, SKColor colour)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        bitmap.Erase(colour);
        return bitmap;
    }

    private static void Fill(SKBitmap bitmap, int left, int top, int width, int height, SKColor colour)
    {
        for (int y = top; y < top + height; y++)
            for (int x = left; x < left + width; x++) bitmap.SetPixel(x, y, colour);
    }

    private string Save(SKBitmap bitmap, string name, SKEncodedImageFormat format)
    {
        var path = Path.Combine(folder, name);
        using var data = bitmap.Encode(format, 100);
        using var stream = File.Create(path);
        data.SaveTo(stream);
        return path;
    }

    private static SKBitmap Read(string path)
    {
        using var codec = SKCodec.Create(path);
        return SKBitmap.Decode(codec, new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
    }

    private (ProcessingResult, SKBitmap) Clean(SKBitmap page, ProcessingOptions options)
    {
        var output = Path.Combine(folder, "out.png");
        // The fixed names in.png and out.png are overwritten on each call; the faint-body test
        // reads in.png back afterwards.
        var result = DotCleanImageProcessor.Process(Save(page, "in.png", SKEncodedImageFormat.Png), output, options);
        return (result, Read(output));
    }
}
