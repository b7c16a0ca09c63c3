/*
 * Dispatches on command-line flags. Diagnostic and self-test flags run their routine and return,
 * and several of them first need a membership check to pass. UI-check flags only set static
 * fields. Otherwise a named mutex keeps a single running instance: a second launch notifies the
 * first and exits, and the first starts the Avalonia desktop app.
 */
using Avalonia;
using System.Threading;
using Dortebex.AncientBookRestoration.Services;

namespace Dortebex.AncientBookRestoration;

sealed class Program {
    internal static string? UiCheckPath;
    internal static string? ReplacementUiCheckPath;
    internal static bool StartInReplacement;
    internal static bool StartInClean;
    internal static bool HoleFillUiCheck;
    static Mutex? instanceMutex;

    [STAThread]
    public static void Main(string[] args) {
        if (args.Length == 1 && args[0] == "--mac-adapter-self-test") { MacAdapterSelfTest.Run(); return; }
        // The gate checks only the first argument, so these flags are checked before their
        // argument count is. --ps-self-test needs "Replacement" and the others need "Extraction".
        // On failure the process sets exit code 2 and stops.
        if (args.Length != 0 && (args[0] == "--padding-sample" || args[0] == "--verify-fixture" || args[0] == "--fixture-check" || args[0] == "--diagnose" || args[0] == "--benchmark" || args[0] == "--ps-self-test")) {
            var activation = MembershipService.RequireAsync(args[0] == "--ps-self-test" ? "Replacement" : "Extraction").GetAwaiter().GetResult();
            if (!activation) { Console.Error.WriteLine(MembershipService.AuthorizationMessage); Environment.ExitCode = 2; return; }
        }
        if (args.Length == 1 && args[0] == "--activation-self-test") { ActivationSelfTest.Run(); return; }
        if (args.Length == 1 && args[0] == "--integration-self-test") { IntegrationSelfTest.Run(); MembershipSelfTest.Run(); return; }
        if (args.Length == 1 && args[0] == "--clean-ps-self-test") { IntegrationSelfTest.RunPhotoshopAsync().GetAwaiter().GetResult(); return; }
        // There is no return here, so startup continues into the normal UI with the check path
        // set, and the mutex gets the UiCheck suffix.
        if (args.Length == 2 && args[0]=="--replacement-ui-check") { ReplacementUiCheckPath = args[1]; UiCheckPath = args[1]; }
        if (args.Length == 2 && args[0] == "--ps-self-test") { PhotoshopSelfTest.Run(System.IO.Path.GetFullPath(args[1])).GetAwaiter().GetResult(); return; }
        if (args.Length == 3 && args[0] == "--padding-sample") { SelfTest.PaddingSample(args[1], args[2]); return; }
        // With one path the output is written next to the input, e.g. page.png becomes page.padded.png.
        if (args.Length == 2 && args[0] == "--padding-sample") { SelfTest.PaddingSample(args[1], Path.ChangeExtension(args[1], ".padded.png")); return; }
        if (args.Length == 2 && args[0]=="--ui-check") UiCheckPath=args[1];
        if (args.Length == 2 && args[0]=="--hole-fill-ui-check") { UiCheckPath=args[1]; HoleFillUiCheck=true; }
        if (args.Length == 2 && (args[0] == "--verify-fixture" || args[0] == "--fixture-check")) { SelfTest.VerifyFixture(args[1]); return; }
        if (args.Length == 2 && args[0] == "--diagnose") { SelfTest.Diagnose(args[1]); return; }
        if (args.Length == 1 && args[0]=="--self-test") { SelfTest.Run(); return; }
        if (args.Length == 2 && args[0] == "--benchmark") { SelfTest.Benchmark(args[1]); return; }
        // StartInClean is set before the mutex check because NotifyExisting passes it to the
        // running instance.
        StartInClean = args.Length == 1 && args[0] == "--photoshop-clean";
        bool startInReplacement = args.Length == 1 && args[0] == "--photoshop-replace";

        const string instanceKey = "Dortebex.AncientBookRestoration.SingleInstance";
        bool createdNew;
        // The Local\ prefix scopes the name to the Windows session. The .UiCheck suffix lets a
        // UI-check run coexist with a normal instance. The static field keeps the mutex owned
        // while the app runs.
        instanceMutex = new Mutex(true, (OperatingSystem.IsWindows() ? @"Local\" : "") + instanceKey + (UiCheckPath == null ? "" : ".UiCheck"), out createdNew);
        if (!createdNew) {
            ActivationBridge.NotifyExisting(StartInClean, null);
            return;
        }
        // Assigned only after this process wins the mutex; a second instance forwards only
        // StartInClean.
        StartInReplacement = startInReplacement;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Configures App with platform detection, the Inter font and trace logging.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
