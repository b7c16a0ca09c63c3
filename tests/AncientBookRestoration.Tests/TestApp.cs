using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(AncientBookRestoration.Tests.TestApp))]
// Several tests set process-wide state (Program.UiCheckPath, the working folder, the console), so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AncientBookRestoration.Tests;

/// <summary>Runs the program's own App headless, drawing through Skia so frames can be read back.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Dortebex.AncientBookRestoration.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Runs a self-test as its command-line mode does, from a working folder, and returns what it printed.</summary>
public static class SelfTestRunner
{
    public static string Run(string folder, Action selfTest)
    {
        string previous = Environment.CurrentDirectory;
        TextWriter console = Console.Out, output = new StringWriter();
        try
        {
            Environment.CurrentDirectory = folder;
            Console.SetOut(output);
            selfTest();
        }
        finally
        {
            Console.SetOut(console);
            Environment.CurrentDirectory = previous;
        }
        return output.ToString();
    }
}
