using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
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
}
