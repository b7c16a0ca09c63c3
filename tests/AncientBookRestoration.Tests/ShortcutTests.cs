/*
 * Tests the shortcut installer and the activation self-test. Key strings are checked through
 * Normalize, both refused and accepted forms. Key values are read from a settings file or taken
 * from the defaults. On Linux nothing may be saved or installed. The settings tests redirect
 * XDG_DATA_HOME to a throwaway folder through WithSettingsFolder, so they read and write only
 * inside it.
 */
using Dortebex.AncientBookRestoration;
using Dortebex.AncientBookRestoration.Services;
using Xunit;

namespace AncientBookRestoration.Tests;

public sealed class ShortcutTests
{
    [Fact]
    public void ActivationSelfTest_routes_both_pipes_and_writes_its_report()
    {
        // The self-test runs with this new folder as its working folder, so its report is written
        // under it and removed along with it.
        string folder = Directory.CreateTempSubdirectory("shortcut-selftest-").FullName;
        Assert.Contains("ACTIVATION_SELF_TEST_OK", SelfTestRunner.Run(folder, ActivationSelfTest.Run));
        Assert.StartsWith("PASS: replace=1, clean=2", File.ReadAllText(Path.Combine(folder, "BY", "验收", "V1.4.1", "快捷键路由测试.txt")));
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("F5")]             // bare function key: no modifier
    [InlineData("SHIFT+F5")]       // Shift alone
    [InlineData("ALT+CTRL+R")]     // wrong modifier order
    [InlineData("CTRL+ALT+F12")]   // F12 is reserved
    [InlineData("CTRL+ALT+RR")]    // more than one key
    [InlineData("CTRL+ALT+")]      // modifiers only
    public void Normalize_refuses(string input) =>
        Assert.Throws<ArgumentException>(() => ShortcutInstaller.Normalize(input));

    /// <summary>
    /// Case and spaces around the plus signs are tolerated; the result is upper case with no
    /// spaces.
    /// </summary>
    [Theory]
    [InlineData("ctrl + shift + f11", "CTRL+SHIFT+F11")]
    [InlineData(" Alt+Shift+7 ", "ALT+SHIFT+7")]
    public void Normalize_accepts_the_edges_of_the_hint(string input, string expected) =>
        Assert.Equal(expected, ShortcutInstaller.Normalize(input));

    /// <summary>
    /// A missing file, a JSON null and malformed JSON all fall back to the defaults, while a file
    /// that gives an empty ReplaceKey keeps it empty.
    /// </summary>
    [Theory]
    [InlineData(null, "ALT+R", "CTRL+ALT+R")]
    [InlineData("{\"CleanKey\":\"ALT+1\",\"ReplaceKey\":\"\"}", "ALT+1", "")]
    [InlineData("null", "ALT+R", "CTRL+ALT+R")]
    [InlineData("{broken", "ALT+R", "CTRL+ALT+R")]
    public void Keys_come_from_the_settings_file_or_the_defaults(string? json, string clean, string replace)
    {
        // The redirect works only through XDG_DATA_HOME, so these cases run only where that
        // variable is honoured.
        Assert.SkipWhen(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(), "the settings folder is redirected through XDG_DATA_HOME");
        WithSettingsFolder(folder =>
        {
            if (json != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "DortebexBookRestoration"));
                File.WriteAllText(Path.Combine(folder, "DortebexBookRestoration", "windows-shortcuts.json"), json);
            }
            Assert.Equal((clean, replace), (ShortcutInstaller.CleanKey, ShortcutInstaller.ReplaceKey));
        });
    }

    [Fact]
    public void Off_Windows_nothing_is_saved_or_installed()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(), "Linux only");
        WithSettingsFolder(folder =>
        {
            var refused = Assert.Throws<PlatformNotSupportedException>(() => ShortcutInstaller.Save("ALT+1", "ALT+2"));
            Assert.Contains("Windows", refused.Message);
            Assert.Contains("未创建快捷方式", ShortcutInstaller.EnsureInstalled());
            // An empty folder shows that neither call wrote any settings or shortcut files.
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        });
    }

    // Points LocalApplicationData at a temp folder so the real user's settings are never read or
    // written.
    static void WithSettingsFolder(Action<string> body)
    {
        string folder = Directory.CreateTempSubdirectory("shortcut-settings-").FullName;
        // The previous value is restored in finally. A null restore removes the variable, so later
        // tests see the real environment.
        string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            body(folder);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(folder, true);
        }
    }
}
