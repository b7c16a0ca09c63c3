/*
 * Runs the membership self-test through the self-test runner, and checks that the command-line
 * modes behind the member gate refuse on systems without member login.
 */
using Dortebex.AncientBookRestoration;
using Dortebex.AncientBookRestoration.Services;

namespace AncientBookRestoration.Tests;

public sealed class MemberTests
{
    [Fact]
    public void MemberClientDeniesRevokesGraceAndLogsOutThroughTheCache()
    {
        // The member client against a fake HttpMessageHandler, the cache running through the DPAPI stand-in.
        string folder = Directory.CreateTempSubdirectory("member-selftest-").FullName, report = Path.Combine(folder, "BY", "验收", "V1.4.1");
        // The report folder must exist before the run, which writes member-result.txt into it.
        Directory.CreateDirectory(report);
        Assert.Contains("MEMBER_SELF_TEST_OK", SelfTestRunner.Run(folder, MembershipSelfTest.Run));
        Assert.StartsWith("PASS:", File.ReadAllText(Path.Combine(report, "member-result.txt")));
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("--verify-fixture")]
    [InlineData("--fixture-check")]
    [InlineData("--padding-sample")]
    public void GatedModesRefuseWithExitCodeTwoOnLinux(string mode)
    {
        Assert.SkipWhen(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS(), "members can log in there");
        var error = new StringWriter();
        var console = Console.Error;
        // A fresh name that does not exist, so a padded file next to it could only come from the
        // run.
        string sample = Path.Combine(Path.GetTempPath(), "gate-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            Console.SetError(error);
            Program.Main([mode, sample]);
            Assert.Equal(2, Environment.ExitCode);
            Assert.Equal("会员登录支持 Windows 和 macOS。", MembershipService.State.Message);
            Assert.Contains(MembershipService.AuthorizationMessage, error.ToString());
            Assert.False(File.Exists(Path.ChangeExtension(sample, ".padded.png")));
        }
        finally
        {
            // Console.Error and Environment.ExitCode are process-wide, so they are put back for
            // the tests that follow.
            Console.SetError(console);
            Environment.ExitCode = 0;
        }
    }
}
