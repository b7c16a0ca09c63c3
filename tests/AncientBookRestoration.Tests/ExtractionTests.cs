/*
 * Tests character detection and export, named export with pinyin, validation of names and
 * readings, and library scanning. Most tests draw Page and run CharacterExtractor.Detect on it,
 * then pass the regions to an exporter or a selector. Export tests write into a uniquely named
 * temporary folder and delete it in finally.
 */
using Dortebex.AncientBookRestoration;
using Dortebex.AncientBookRestoration.Models;
using Dortebex.AncientBookRestoration.Services;
using SkiaSharp;

namespace AncientBookRestoration.Tests;

public class ExtractionTests
{
    /// <summary>A transparent page with two 10×10 ink squares, 5 pixels apart.</summary>
    internal static SKBitmap Page()
    {
        // The squares span x 10–19 and 25–34, y 10–19; everything else has alpha 0.
        var page = new SKBitmap(60, 40, SKColorType.Bgra8888, SKAlphaType.Premul);
        page.Erase(SKColors.Transparent);
        using var canvas = new SKCanvas(page);
        using var paint = new SKPaint { Color = SKColors.Black };
        canvas.DrawRect(10, 10, 10, 10, paint);
        canvas.DrawRect(25, 10, 10, 10, paint);
        return page;
    }

    [Fact]
    public void SelfTestDetectsRecommendsMergesAndExports()
    {
        // Detection, export and the preferences round trip, as `--self-test` runs them.
        SelfTest.Run();
    }

    [Fact]
    public void NumberedExportPadsAndClearsTheNeighboursInk()
    {
        using var page = Page();
        // MergeDistance 0 keeps the two squares apart, and each 100-pixel square passes MinArea
        // 10.
        var regions = CharacterExtractor.Detect(page, new ExtractionParameters { MinArea = 10, MergeDistance = 0 }).Regions;
        Assert.Equal(2, regions.Count);
        string folder = Path.Combine(Path.GetTempPath(), "abr-export-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Equal(2, CharacterExtractor.Export(page, regions, folder, 6));
            using var first = SKBitmap.Decode(Path.Combine(folder, "000001.png"));
            // A 10-pixel square with 6 pixels of padding on each side gives 22 × 22, so the crop
            // starts at page (4,4).
            Assert.Equal((22, 22), (first.Width, first.Height));
            // The padding reaches into the second square (x 25.., x 21 in the crop), whose ink must not come along.
            Assert.Equal(0, first.GetPixel(21, 11).Alpha);
            // Crop (11,11) is page (15,15), inside the first square, so the crop's own ink is
            // kept.
            Assert.NotEqual(0, first.GetPixel(11, 11).Alpha);
            Assert.True(File.Exists(Path.Combine(folder, "000002.png")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void DiscardSmallDropsSlicesUnderTheMinimum()
    {
        using var page = Page();
        // A single pixel far from both squares becomes a third region once every minimum is 1.
        page.SetPixel(50, 35, SKColors.Black);
        var regions = CharacterExtractor.Detect(page, new ExtractionParameters { MinArea = 1, MinWidth = 1, MinHeight = 1, MergeDistance = 0 }).Regions;
        Assert.Equal(3, regions.Count);
        // With discarding on and a minimum of 2 pixels the one-pixel region is dropped; with it
        // off, all three are returned.
        Assert.Equal(2, CharacterExtractor.SelectForExport(page, regions, true, 2).Count);
        Assert.Equal(3, CharacterExtractor.SelectForExport(page, regions, false, 2).Count);
    }

    [Fact]
    public void NamedExportWritesPinyinNamesPendingNumbersAndTheRecord()
    {
        using var page = Page();
        var regions = CharacterExtractor.Detect(page, new ExtractionParameters { MinArea = 10, MergeDistance = 0 }).Regions;
        string folder = Path.Combine(Path.GetTempPath(), "abr-named-" + Guid.NewGuid().ToString("N"));
        try
        {
            var receipt = NamedCharacterExporter.Export(page, [
                new(regions[0], "之", 1, Pinyin: PinyinService.GetPinyin("之")),
                new(regions[1], "", 2),
                new(regions[1], "之", 3, Pinyin: "zhi")], folder, 2);
            // The first reading comes from PinyinService, the nameless entry falls back to the
            // pending prefix and its number 2, and the repeated 之-zhi gets _2 instead of
            // overwriting.
            Assert.Equal(["之-zhi.png", "待标注_000002.png", "之-zhi_2.png"], receipt.Files);
            // Besides the images, the export writes exactly one record file matching 校对记录_*.json.
            Assert.Single(Directory.GetFiles(folder, "校对记录_*.json"));
            // A reading without a character is refused before anything is written.
            string refused = Path.Combine(folder, "refused");
            Assert.Throws<ArgumentException>(() => NamedCharacterExporter.Export(page, [new(regions[0], "", 1, Pinyin: "zhi")], refused, 2));
            Assert.False(Directory.Exists(refused));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData("中", "zhong")]
    [InlineData("绿", "lv")]
    [InlineData("A", "")]
    [InlineData("中国", "")]
    public void PinyinComesFromTheCharacterWithoutTones(string name, string expected)
    {
        // The cases expect ü written as v and an empty result for a Latin letter or for two
        // characters.
        Assert.Equal(expected, PinyinService.GetPinyin(name));
    }

    [Theory]
    [InlineData(" 之 ", "之")]
    [InlineData("", "")]
    [InlineData("之乎", null)]
    [InlineData("a", null)]
    [InlineData("𠀀", "𠀀")]
    public void NamesMustBeOneHanCharacter(string name, string? expected)
    {
        // Surrounding spaces are trimmed and an empty name is allowed. 𠀀, a surrogate pair in
        // UTF-16, still counts as one character.
        if (expected is null) Assert.Throws<ArgumentException>(() => CharacterNaming.ValidateName(name));
        else Assert.Equal(expected, CharacterNaming.ValidateName(name));
    }

    [Theory]
    [InlineData("Yíng", "ying")]
    [InlineData("lǚ", "lv")]
    [InlineData("zhi 2", null)]
    [InlineData("zhi2", null)]
    public void PinyinMustBeOneBareSyllable(string pinyin, string? expected)
    {
        // Tone marks and capitals are removed and ǚ becomes v, while a tone digit or a second word
        // is refused.
        if (expected is null) Assert.Throws<ArgumentException>(() => CharacterNaming.ValidatePinyin(pinyin));
        else Assert.Equal(expected, CharacterNaming.ValidatePinyin(pinyin));
    }

    [Fact]
    public void LibraryScanReadsNamesAndSearchFindsCharacterOrPinyin()
    {
        string root = Path.Combine(Path.GetTempPath(), "abr-library-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "子"));
        try
        {
            foreach (var name in new[] { "識-shi.png", "子/識-shi_2.png", "之_3.png", "杂.txt", "x-y.png" })
                File.WriteAllText(Path.Combine(root, name), "");
            var library = CharacterLibrary.Scan(root);
            // 杂.txt is not a PNG and is skipped, and 子/識-shi_2.png shows the scan enters
            // subfolders, so four of the five files are listed.
            Assert.Equal(4, library.Count);
            Assert.Contains(library, item => item.Character == "識" && item.Pinyin == "shi" && item.RelativePath == Path.Combine("子", "識-shi_2.png"));
            Assert.Contains(library, item => item.Character == "之" && item.Pinyin == "");
            Assert.Contains(library, item => item.RelativePath == "x-y.png" && item.Character == "" && item.Label == "待标注 · x-y.png");
            // Search trims and ignores case and matches either character or pinyin; an empty query
            // returns everything.
            Assert.Equal(2, CharacterLibrary.Search(library, " SHI ").Count());
            Assert.Equal(2, CharacterLibrary.Search(library, "識").Count());
            Assert.Equal(4, CharacterLibrary.Search(library, "").Count());
        }
        finally { Directory.Delete(root, true); }
    }
}
