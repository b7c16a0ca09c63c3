/*
 * Checks the stroke hole filler against synthetic pages of square ink rings. Image draws the rings
 * and Save writes them as PNG into a temporary folder, which each test instance creates and
 * Dispose deletes. Filler options are built as new(maxArea, alphaThreshold, gapRadius), the order
 * in which the theories below vary them. Fill returns a new bitmap plus a summary of the filled
 * regions and pixels. Process and HoleFillPanel.ProcessUnique work from file to file, and
 * HoleRepairEdits edits a preview result before writing it out.
 */
using Dortebex.AncientBookRestoration.Services;
using Dortebex.AncientBookRestoration.Views;
using SkiaSharp;
using Xunit;

namespace AncientBookRestoration.Tests;

public sealed class HoleFillTests : IDisposable
{
    /// <summary>
    /// Opaque, so a filled pixel can be compared with the ring colour exactly.
    /// </summary>
    private static readonly SKColor Ink = new(60, 40, 20, 255);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("hole-fill-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>A transparent image with square rings of 2-pixel walls; each ring's hole is hole×hole with its top-left at (x+2, y+2).</summary>
    private static SKBitmap Image(int width, int height, SKColor ink, params (int X, int Y, int Hole)[] rings)
    {
        SKBitmap bitmap = new(width, height);
        // Cleared so that every pixel outside the rings has alpha 0 and reads as background.
        bitmap.Erase(SKColors.Transparent);
        // Worked example: ring (2, 2, 3) covers x and y from 2 to 8, with walls at 2–3 and 7–8,
        // leaving the 9-pixel hole from 4 to 6 centred on (5, 5).
        foreach (var (left, top, hole) in rings)
            for (var y = top; y < top + hole + 4; y++)
                for (var x = left; x < left + hole + 4; x++)
                    if (x < left + 2 || y < top + 2 || x >= left + hole + 2 || y >= top + hole + 2) bitmap.SetPixel(x, y, ink);
        return bitmap;
    }

    private string Save(SKBitmap bitmap, string name)
    {
        var path = Path.Combine(directory, name);
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void PanelOutputFillsSmallHoleOnlyAndNumbersSecondRun()
    {
        // A 3×3 hole (9 pixels) and an 11×11 hole (121 pixels, above the default 110).
        using var source = Image(40, 20, Ink, (2, 2, 3), (14, 2, 11));
        // The second ring spans x 14 to 28 and has its hole at x 16–26, y 4–14, so (20, 8) lies
        // inside the hole that stays unfilled.
        var input = Save(source, "页1.png");
        var output = Path.Combine(directory, "补孔OK");
        var options = new HoleFillPreferences().Options();

        // ProcessUnique creates the output folder and names the file after the input plus the
        // suffix; the second run finds that name taken and appends _1 instead of overwriting,
        // which leaves two files.
        var (first, result) = HoleFillPanel.ProcessUnique(input, output, "_补孔", options);
        var (second, _) = HoleFillPanel.ProcessUnique(input, output, "_补孔", options);

        Assert.Equal(("页1_补孔.png", "页1_补孔_1.png"), (Path.GetFileName(first), Path.GetFileName(second)));
        Assert.Equal((1, 9, 40, 20), (result.FilledRegions, result.FilledPixels, result.Width, result.Height));
        Assert.Equal(2, Directory.GetFiles(output).Length);
        using var filled = SKBitmap.Decode(first);
        Assert.Equal((40, 20), (filled.Width, filled.Height));
        // (5, 5) is the small hole's centre, now painted with the ring's ink; (0, 0) is background
        // outside every ring.
        Assert.Equal(Ink, filled.GetPixel(5, 5));
        Assert.Equal(0, filled.GetPixel(20, 8).Alpha);
        Assert.Equal(0, filled.GetPixel(0, 0).Alpha);
    }

    [Fact]
    public void RepairEditsRemoveAddUndoRedoResetAndWrite()
    {
        // Two 3×3 holes, at x 4–6 and 14–16, give the 18 pixels in the preview summary that
        // HoleRepairEdits starts from.
        using var source = Image(24, 12, Ink, (2, 2, 3), (12, 2, 3));
        var input = Save(source, "两孔.png");
        using var original = SKBitmap.Decode(input);
        using var filled = StrokeHoleFiller.Fill(original, new(110, 128, 0), out var summary, preview: true);
        HoleRepairEdits edits = new(filled, summary, input);

        // A click inside the left hole drops its 9 pixels from the repair set.
        Assert.Equal(9, edits.Remove([new SKPoint(5.5f, 5.5f)], true));
        // The lasso from (3, 3) to (8, 8) encloses the left hole, and its 9 pixels are found again
        // from the original image, which brings the count back to 18.
        Assert.Equal(9, edits.Add(original, [new(3, 3), new(8, 3), new(8, 8), new(3, 8)], new(110, 128, 0)));
        Assert.Equal(18, edits.PixelCount);
        // Undo takes back the add (18 to 9); Redo and Undo then replay it and revert it once more.
        Assert.True(edits.Undo());
        Assert.Equal(9, edits.PixelCount);
        Assert.True(edits.Redo());
        Assert.True(edits.Undo());
        // Reset goes back to the filler's own selection, as the 18-pixel write below shows, and
        // clears the redo history.
        Assert.Equal(9, edits.Reset());
        Assert.False(edits.CanRedo);

        var output = Path.Combine(directory, "out.png");
        // Write rereads the input and paints the current repair set, here both holes.
        var written = edits.Write(input, output);
        Assert.Equal((2, 18), (written.FilledRegions, written.FilledPixels));
        using var result = SKBitmap.Decode(output);
        Assert.Equal(Ink, result.GetPixel(5, 5));
        Assert.Equal(Ink, result.GetPixel(15, 5));
    }

    [Theory]
    [InlineData(200, 128, 128, 9)]  // alpha equal to the threshold is a hole
    [InlineData(200, 129, 128, 0)]  // above it the "hole" is stroke already
    [InlineData(128, 0, 128, 0)]    // a ring at the threshold encloses nothing
    public void AlphaThresholdDecidesHoleAndStroke(byte ringAlpha, byte holeAlpha, int threshold, int expected)
    {
        var ink = Ink.WithAlpha(ringAlpha);
        using var source = Image(12, 12, ink, (2, 2, 3));
        // Rows and columns 4–6 are the hole; giving them partial alpha tests the threshold from
        // the hole side.
        for (var y = 4; y < 7; y++)
            for (var x = 4; x < 7; x++) source.SetPixel(x, y, SKColors.White.WithAlpha(holeAlpha));

        using var filled = StrokeHoleFiller.Fill(source, new(110, threshold, 0), out var result);

        Assert.Equal(expected, result.FilledPixels);
        // The fill copies the ring's colour, alpha 200 included, and not the hole's white.
        if (expected > 0) Assert.Equal(ink, filled.GetPixel(5, 5));
    }

    [Theory]
    [InlineData(8, 0)]
    [InlineData(9, 9)]
    public void MaxAreaBoundsTheHoles(int maxArea, int expected)
    {
        using var source = Image(12, 12, Ink, (2, 2, 3));
        // The area bound includes the limit for the 9-pixel hole: a limit of 8 leaves it open and
        // 9 fills it.
        using var _ = StrokeHoleFiller.Fill(source, new(maxArea, 128, 0), out var result);
        Assert.Equal(expected, result.FilledPixels);
    }

    [Theory]
    [InlineData(1, 0, 0)]
    [InlineData(1, 1, 11)]  // the 1×2 slit is closed and filled with the hole
    [InlineData(2, 1, 13)]
    [InlineData(3, 1, 0)]   // wider than 2×radius stays open
    public void GapRadiusClosesNarrowSlits(int slit, int radius, int expected)
    {
        using var source = Image(14, 14, Ink, (2, 2, 3));
        // Clearing columns 4 onward in rows 2–3, the top wall, opens the hole to the outside. Once
        // the slit is closed its pixels are filled along with the hole, giving 9 plus 2 per slit
        // column: 11 for width 1 and 13 for width 2.
        for (var y = 2; y < 4; y++)
            for (var x = 4; x < 4 + slit; x++) source.SetPixel(x, y, SKColors.Transparent);

        using var _ = StrokeHoleFiller.Fill(source, new(110, 128, radius), out var result);

        Assert.Equal(expected, result.FilledPixels);
        Assert.Equal(expected == 0 ? 0 : 1, result.FilledRegions);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PreviewListsRepairPixelsAndBounds(bool preview)
    {
        using var source = Image(24, 12, Ink, (2, 2, 3), (12, 2, 3));
        using var _ = StrokeHoleFiller.Fill(source, new(110, 128, 0), out var result, preview: preview);

        Assert.Equal((2, 18), (result.FilledRegions, result.FilledPixels));
        // Fill leaves the source untouched: its hole centre is still transparent.
        Assert.Equal(0, source.GetPixel(5, 5).Alpha);
        // Without preview the summary carries only the counts.
        if (!preview) { Assert.Null(result.RepairPixels); Assert.Null(result.RepairBounds); return; }
        // RepairPixels are row-major indices, y × width + x, in ascending order; here that is rows
        // 4–6 of both holes in a 24-wide image.
        int[] expected = [.. from y in Enumerable.Range(4, 3) from x in new[] { 4, 5, 6, 14, 15, 16 } select y * 24 + x];
        Assert.Equal(expected, result.RepairPixels);
        // Bounds are given per region with exclusive right and bottom edges, so the hole at 4–6
        // gives (4, 4, 7, 7).
        Assert.Equal([new SKRectI(4, 4, 7, 7), new SKRectI(14, 4, 17, 7)], result.RepairBounds!);
    }

    [Fact]
    public void CancellationAndProcessErrors()
    {
        using var source = Image(12, 12, Ink, (2, 2, 3));
        // A token cancelled in advance stops Fill with an OperationCanceledException or a subclass
        // of it.
        Assert.ThrowsAny<OperationCanceledException>(() => StrokeHoleFiller.Fill(source, new(110, 128, 1), out _, new CancellationToken(true)));

        var broken = Path.Combine(directory, "坏.png");
        File.WriteAllText(broken, "not a png");
        // Process reports an input that cannot be decoded as an InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => StrokeHoleFiller.Process(broken, Path.Combine(directory, "a.png"), new(110, 128, 0)));

        var input = Save(source, "环.png");
        var existing = Path.Combine(directory, "已有.png");
        File.WriteAllText(existing, "keep");
        // An existing output path is refused with an IOException, and its content is left as it
        // was.
        Assert.Throws<IOException>(() => StrokeHoleFiller.Process(input, existing, new(110, 128, 0)));
        Assert.Equal("keep", File.ReadAllText(existing));
    }
}
