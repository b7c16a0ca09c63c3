/*
 * Opens the OCR review dialog over regions detected on the test page, in a run without the
 * recognition model, then names one character by hand and exports. The test waits up to 4 seconds
 * for the progress text to say that local recognition did not complete and for the notice to point
 * to the full test package. Typing 之 fills in its pinyin, and confirming returns the named list.
 * The export writes the named region as name-pinyin and the unnamed one as a numbered placeholder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Dortebex.AncientBookRestoration.Models;
using Dortebex.AncientBookRestoration.Services;
using Dortebex.AncientBookRestoration.Views;

namespace AncientBookRestoration.Tests;

public sealed class OcrReviewTests
{
    [AvaloniaFact]
    public async Task WithoutTheModelTheWindowSaysSoAndManualNamesExport()
    {
        using var page = ExtractionTests.Page();
        var regions = CharacterExtractor.Detect(page, new ExtractionParameters { MinArea = 10, MergeDistance = 0 }).Regions;
        var owner = new Window { Width = 1200, Height = 900 };
        owner.Show();
        var review = new OcrReviewWindow(page, regions, 2, null) { Width = 1100, Height = 800 };
        // The dialog task is started here and awaited only after the confirm click, so the test
        // can drive the window in the meantime.
        var result = review.ShowDialog<List<NamedCharacterExport>?>(owner);
        var progress = review.FindControl<TextBlock>("ProgressText")!;
        for (int i = 0; i < 200 && !(progress.Text ?? "").StartsWith("本地识别未完成"); i++) await Task.Delay(20);
        Assert.StartsWith("本地识别未完成", progress.Text);
        Assert.Contains("请使用完整测试包", review.FindControl<TextBlock>("NoticeText")!.Text);

        var boxes = review.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes.Single(box => box.Name == "OcrName_1").Text = "之";
        Assert.Equal("zhi", boxes.Single(box => box.Name == "OcrPinyin_1").Text);
        review.FindControl<CheckBox>("ReviewedCheck")!.IsChecked = true;
        review.FindControl<Button>("ConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var named = await result;

        string folder = Path.Combine(Path.GetTempPath(), "abr-ocr-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Equal(["之-zhi.png", "待标注_000002.png"], NamedCharacterExporter.Export(page, named!, folder, 2).Files);
        }
        finally { Directory.Delete(folder, true); }
        owner.Close();
    }
}
