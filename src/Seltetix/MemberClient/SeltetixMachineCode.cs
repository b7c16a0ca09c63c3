/*
 * Derives a device code. On macOS it comes from MacDeviceIdentity; elsewhere it is the lowercase
 * hex SHA-256 of the machine name, user name and Windows MachineGuid joined with '|'.
 */
using System.Security.Cryptography;
using System.Text;

namespace Seltetix.MemberClient;

/// <summary>
/// 产品自己的设备码。机器名、用户名和系统机器标识任一变化，设备码都会变化。
/// </summary>
internal static class SeltetixMachineCode
{
    public static string Get()
    {
        if (OperatingSystem.IsMacOS()) return MacDeviceIdentity.Get();
        var value = Environment.MachineName + "|" + Environment.UserName + "|" + ReadMachineGuid();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static string ReadMachineGuid()
    {
        // Off Windows, or if the key is missing or unreadable, the GUID part is empty, so the code
        // then depends only on the machine and user names.
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return Convert.ToString(key?.GetValue("MachineGuid")) ?? "";
        }
        catch
        {
            return "";
        }
    }
}
