using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Dortebex.AncientBookRestoration;
using Dortebex.AncientBookRestoration.Views;

namespace AncientBookRestoration.Tests;

public sealed class UiCheckTests
{
    /// <summary>The repo root is the first folder above the test assembly that holds the solution file.</summary>
    private static string RepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "AncientBookRestoration.slnx")))
            directory = directory.Parent ?? throw new DirectoryNotFoundException("测试程序集之上找不到仓库根目录。");
        return directory.FullName;
    }

    /// <summary>The path --hole-fill-ui-check runs before its screenshots, on the committed fixture.</summary>
    [AvaloniaFact]
    public async Task HoleFillCheckPassesOnTheFixture()
    {
        var output = Directory.CreateTempSubdirectory("hole-fill-check-").FullName;
        // Set before the panel is built, so it starts from the default settings as the check mode does.
        (Program.UiCheckPath, Program.HoleFillUiCheck) = (output, true);
        var panel = new HoleFillPanel();
        var window = new Window { Width = 1280, Height = 900, Content = panel };
        try
        {
            window.Show();
            await panel.VerifyPreviewAsync(Path.Combine(RepoRoot(), "BY", "验收", "V1.4.6", "预览字.png"));
            Assert.True(File.Exists(Path.Combine(output, "切图核验.png")));
        }
        finally
        {
            (Program.UiCheckPath, Program.HoleFillUiCheck) = (null, false);
            window.Close();
            Directory.Delete(output, true);
        }
    }

    /// <summary>The library scan, search by pinyin and by character, and the preview, as --replacement-ui-check runs them.</summary>
    [AvaloniaFact]
    public async Task ReplacementCheckPassesOnTheFixtureLibrary()
    {
        var output = Directory.CreateTempSubdirectory("replacement-check-").FullName;
        var panel = new ReplacementWindow();
        var window = new Window { Width = 1280, Height = 900, Content = panel };
        try
        {
            window.Show();
            await panel.VerifyUiAsync(output, Path.Combine(RepoRoot(), "BY", "测试用字库"));
            Assert.StartsWith("LIBRARY_OK: 57 files", File.ReadAllText(Path.Combine(output, "library-test.txt")));
        }
        finally
        {
            window.Close();
            Directory.Delete(output, true);
        }
    }
}
