using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Seltetix.MemberClient;

/// <summary>
/// Mac 设备码：硬件标识 IOPlatformUUID 与用户名的 SHA-256，重装系统或换用户都会变化。
/// </summary>
internal static class MacDeviceIdentity
{
    /// <summary>
    /// Returns 64 lowercase hex characters, joined with "|" as SeltetixMachineCode joins its
    /// parts. A failure throws InvalidOperationException with a message starting "Mac ".
    /// </summary>
    public static string Get()
    {
        var value = ReadPlatformUuid() + "|" + Environment.UserName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static string ReadPlatformUuid()
    {
        string output;
        try
        {
            var info = new ProcessStartInfo("/usr/sbin/ioreg") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var argument in new[] { "-rd1", "-c", "IOPlatformExpertDevice" }) info.ArgumentList.Add(argument);
            using var process = Process.Start(info)!;
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new InvalidOperationException("Mac 设备标识读取失败，无法运行 ioreg：" + ex.Message, ex);
        }
        // ioreg prints the property as  "IOPlatformUUID" = "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX".
        var match = Regex.Match(output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
        if (!match.Success) throw new InvalidOperationException("Mac 设备标识读取失败：ioreg 未返回 IOPlatformUUID。");
        return match.Groups[1].Value;
    }
}
