using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(AncientBookRestoration.Tests.TestApp))]

namespace AncientBookRestoration.Tests;

/// <summary>Runs the program's own App headless, drawing through Skia so frames can be read back.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Dortebex.AncientBookRestoration.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
