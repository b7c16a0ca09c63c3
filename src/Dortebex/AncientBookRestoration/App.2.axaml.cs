using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Dortebex.AncientBookRestoration.Services;
using Dortebex.AncientBookRestoration.Views;

namespace Dortebex.AncientBookRestoration;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Removes Avalonia's DataAnnotations validator so binding validation is not reported
        // twice; the match is by type name, so a renamed plugin type would silently stay
        // registered.
        BindingPlugins.DataValidators.RemoveAll(plugin => plugin.GetType().Name == "DataAnnotationsValidationPlugin");
        // Windows 图标字体受当前用户界面语言影响较大，与软件显示语言脱开以避免箭头等图标落到宽度为零的字符上。
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

        // Only the classic desktop lifetime gets a main window; any other lifetime starts with
        // none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new WorkbenchWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
