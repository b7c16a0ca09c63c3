/*
 * Exercises the main window headlessly: its title and header buttons, the tab buttons that switch
 * panels, the member gate and the shortcut dialog on systems without member login, and PNG import
 * through the drop zone. Clicks are raised as routed events. Asynchronous results are awaited by
 * polling a control for up to about 2 seconds in 20 ms steps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.LogicalTree;
using Dortebex.AncientBookRestoration.Services;
using Dortebex.AncientBookRestoration.Views;

namespace AncientBookRestoration.Tests;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void OpensOnTheCleanModuleAndEachTabShowsOnlyItsPanel()
    {
        var window = new MainWindow();
        window.Show();
        Assert.Equal("古籍复原辅助系统 V1.4.6", window.Title);
        Assert.NotNull(window.FindControl<Button>("MemberButton"));
        Assert.NotNull(window.FindControl<Button>("SettingsButton"));
        string[] panels = ["CleanPanel", "WorkspaceGrid", "ReplacementPanel", "HolePanel"];
        void AssertShown(string panel)
        {
            // Exactly one panel is visible at a time, and the extraction footer shows only
            // together with the workspace grid.
            foreach (var name in panels) Assert.Equal(name == panel, window.FindControl<Control>(name)!.IsVisible);
            Assert.Equal(panel == "WorkspaceGrid", window.FindControl<Control>("ExtractionFooter")!.IsVisible);
        }
        AssertShown("CleanPanel");
        // The loop ends on the clean tab, so the window finishes in its starting state.
        foreach (var (tab, panel) in new[] { ("ExtractionTab", "WorkspaceGrid"), ("ReplacementTab", "ReplacementPanel"), ("HoleFillTab", "HolePanel"), ("CleanTab", "CleanPanel") })
        {
            window.FindControl<Button>(tab)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            AssertShown(panel);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task AGatedToolWithoutRightsShowsTheNoticeAndOpensTheMemberWindow()
    {
        // Runs only where member login is unsupported, so the gate is expected to refuse.
        Assert.SkipWhen(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(), "members can log in there");
        var window = new MainWindow();
        window.Show();
        // RequireAsync returns false, puts the authorization message in the status bar and opens a
        // member window owned by the main window, which appears only after a delay.
        Assert.False(await MembershipService.RequireAsync("Extraction"));
        MemberWindow? member = null;
        for (int i = 0; i < 100 && member is null; i++, await Task.Delay(20)) member = window.OwnedWindows.OfType<MemberWindow>().FirstOrDefault();
        Assert.NotNull(member);
        Assert.Equal(MembershipService.AuthorizationMessage, window.FindControl<TextBlock>("StatusText")!.Text);
        member.FindControl<TextBox>("Account")!.Text = "reader";
        member.FindControl<TextBox>("Password")!.Text = "secret";
        // Submitting credentials here yields the notice that member login is supported on Windows
        // and macOS.
        member.FindControl<Button>("Submit")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var notice = member.FindControl<TextBlock>("Notice")!;
        for (int i = 0; i < 100 && notice.Text != "会员登录支持 Windows 和 macOS。"; i++) await Task.Delay(20);
        Assert.Equal("会员登录支持 Windows 和 macOS。", notice.Text);
        member.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheGearOpensTheShortcutDialogWhoseSaveShowsTheMessage()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(), "saving installs real shortcuts there");
        var window = new MainWindow();
        window.Show();
        // The gear opens an owned dialog for Windows global shortcuts, with ALT+R and CTRL+ALT+R
        // filled in.
        window.FindControl<Button>("SettingsButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Window? dialog = null;
        for (int i = 0; i < 100 && dialog is null; i++, await Task.Delay(20)) dialog = window.OwnedWindows.FirstOrDefault();
        Assert.Equal("Windows 全局快捷键", dialog!.Title);
        var inputs = dialog.GetLogicalDescendants().OfType<TextBox>().ToList();
        Assert.Equal(["ALT+R", "CTRL+ALT+R"], inputs.Select(box => box.Text));
        // Saving off Windows shows the message that these shortcuts can only be set on Windows.
        dialog.GetLogicalDescendants().OfType<Button>().Single(button => (string?)button.Content == "保存").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "Windows 全局快捷键只能在 Windows 设置。");
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task ADroppedPngIsDetectedAndAFileThatCannotBeDecodedKeepsIt()
    {
        // Detection through the drop zone: a page, then a file that is not a PNG inside.
        var window = new MainWindow();
        window.Show();
        window.FindControl<Button>("ExtractionTab")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Layout must run so that the drop zone has bounds to aim at.
        window.UpdateLayout();
        string folder = Directory.CreateTempSubdirectory("drop-").FullName, page = Path.Combine(folder, "page.png"), broken = Path.Combine(folder, "broken.png");
        using (var bitmap = ExtractionTests.Page()) File.WriteAllBytes(page, bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        File.WriteAllText(broken, "not a png");
        var status = window.FindControl<TextBlock>("StatusText")!;
        async Task Drop(string path)
        {
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(path))!));
            var zone = window.FindControl<Control>("DropZone")!;
            // Drops at the centre of the zone, translated into window coordinates.
            var point = zone.TranslatePoint(new Point(zone.Bounds.Width / 2, zone.Bounds.Height / 2), window)!.Value;
            window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
            window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy);
            // The status shows the release-to-import hint while a drag hovers; waiting until it
            // changes lets the import finish.
            for (int i = 0; i < 100 && status.Text == "松开鼠标即可导入 PNG"; i++) await Task.Delay(20);
        }
        await Drop(page);
        // The test page yields two regions.
        Assert.Equal("识别区域：2", window.FindControl<TextBlock>("CountText")!.Text);
        await Drop(broken);
        // A file that cannot be decoded fails the import and leaves the page loaded, which the
        // re-detection below relies on.
        Assert.StartsWith("导入失败", status.Text);
        // A new alpha threshold re-detects from the image still loaded.
        window.FindControl<NumericUpDown>("AlphaInput")!.Value = 20;
        for (int i = 0; i < 100 && status.Text != "预览已更新\u3000人工合并笔画：0"; i++) await Task.Delay(20);
        Assert.Equal("预览已更新\u3000人工合并笔画：0", status.Text);
        Assert.Equal("识别区域：2", window.FindControl<TextBlock>("CountText")!.Text);
        window.Close();
        Directory.Delete(folder, true);
    }
}
