using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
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
            foreach (var name in panels) Assert.Equal(name == panel, window.FindControl<Control>(name)!.IsVisible);
            Assert.Equal(panel == "WorkspaceGrid", window.FindControl<Control>("ExtractionFooter")!.IsVisible);
        }
        AssertShown("CleanPanel");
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
        Assert.SkipWhen(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(), "members can log in there");
        var window = new MainWindow();
        window.Show();
        Assert.False(await MembershipService.RequireAsync("Extraction"));
        MemberWindow? member = null;
        for (int i = 0; i < 100 && member is null; i++, await Task.Delay(20)) member = window.OwnedWindows.OfType<MemberWindow>().FirstOrDefault();
        Assert.NotNull(member);
        Assert.Equal(MembershipService.AuthorizationMessage, window.FindControl<TextBlock>("StatusText")!.Text);
        member.FindControl<TextBox>("Account")!.Text = "reader";
        member.FindControl<TextBox>("Password")!.Text = "secret";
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
        window.FindControl<Button>("SettingsButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Window? dialog = null;
        for (int i = 0; i < 100 && dialog is null; i++, await Task.Delay(20)) dialog = window.OwnedWindows.FirstOrDefault();
        Assert.Equal("Windows 全局快捷键", dialog!.Title);
        var inputs = dialog.GetLogicalDescendants().OfType<TextBox>().ToList();
        Assert.Equal(["ALT+R", "CTRL+ALT+R"], inputs.Select(box => box.Text));
        dialog.GetLogicalDescendants().OfType<Button>().Single(button => (string?)button.Content == "保存").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "Windows 全局快捷键只能在 Windows 设置。");
        dialog.Close();
        window.Close();
    }
}
