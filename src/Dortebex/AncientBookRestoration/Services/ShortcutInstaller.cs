using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dortebex.AncientBookRestoration.Services;

/// <summary>在开始菜单创建带快捷键的快捷方式，程序关闭后仍可由 Windows 全局快捷键启动剔除或换字。</summary>
internal static class ShortcutInstaller
{
    internal sealed class Settings { public string CleanKey { get; set; } = "ALT+R"; public string ReplaceKey { get; set; } = "CTRL+ALT+R"; }

    static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DortebexBookRestoration", "windows-shortcuts.json");
    // Explorer only honours shortcut hot keys for links on the desktop or in the Start menu.
    static string ShortcutFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "古籍复原辅助系统");

    static Settings Current
    {
        get
        {
            // A missing, unreadable or null settings file falls back to ALT+R for cleanup and
            // CTRL+ALT+R for replacement.
            try { return File.Exists(SettingsPath) ? (JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new()) : new(); }
            catch (Exception) { return new(); }
        }
    }

    internal static string CleanKey => Current.CleanKey;
    internal static string ReplaceKey => Current.ReplaceKey;

    internal static string Normalize(string input)
    {
        string value = input.Replace(" ", "").ToUpperInvariant();
        if (value.Length == 0) return "";
        // Modifiers must appear in the order CTRL, ALT, SHIFT, followed by one letter, digit or
        // F1..F11. An empty value means the shortcut is off.
        if (!Regex.IsMatch(value, @"^(CTRL\+)?(ALT\+)?(SHIFT\+)?([A-Z0-9]|F([1-9]|1[01]))$"))
            throw new ArgumentException("请输入 ALT+R、CTRL+ALT+R 等组合；顺序为 CTRL、ALT、SHIFT，按键为字母、数字或 F1-F11。留空可关闭。");
        // Given the fixed order, a combo without '+' or starting with SHIFT+ has neither CTRL nor
        // ALT, which Windows shortcut hot keys require.
        if (!value.Contains('+') || value.StartsWith("SHIFT+", StringComparison.Ordinal))
            throw new ArgumentException("至少需要 CTRL 或 ALT。");
        return value;
    }

    internal static string EnsureInstalled()
    {
        if (!OperatingSystem.IsWindows()) return "全局快捷键只在 Windows 和 macOS 提供，本系统未创建快捷方式。";
        var settings = Current;
        Install(settings);
        return Status(settings);
    }

    internal static string Save(string clean, string replace)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows 全局快捷键只能在 Windows 设置。");
        var settings = new Settings { CleanKey = Normalize(clean), ReplaceKey = Normalize(replace) };
        // Both keys may be empty together, but they may not share the same non-empty combo.
        if (settings.CleanKey.Length > 0 && settings.CleanKey == settings.ReplaceKey) throw new ArgumentException("剔除和换字不能使用同一个快捷键。");
        return Apply(settings);
    }

    [SupportedOSPlatform("windows")]
    private static string Apply(Settings settings)
    {
        var old = Current;
        try
        {
            Install(settings);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
            return Status(settings);
        }
        catch
        {
            // 写入失败时把快捷方式恢复为原配置，使开始菜单与设置文件一致；恢复失败不掩盖原错误。
            try { Install(old); } catch { }
            throw;
        }
    }

    static string Status(Settings settings) =>
        $"Windows快捷键（开始菜单）：剔除 {(settings.CleanKey.Length > 0 ? settings.CleanKey : "关闭")}；换字 {(settings.ReplaceKey.Length > 0 ? settings.ReplaceKey : "关闭")}";

    [SupportedOSPlatform("windows")]
    private static void Install(Settings settings)
    {
        // Values read from the file are validated again, so a malformed entry throws instead of
        // writing a hot key Windows would misread.
        string clean = Normalize(settings.CleanKey), replace = Normalize(settings.ReplaceKey);
        string target = Environment.ProcessPath ?? throw new InvalidOperationException("无法确定程序位置，未创建快捷方式。");
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("系统缺少 WScript.Shell，无法创建开始菜单快捷方式。");
        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(type)!;
            Directory.CreateDirectory(ShortcutFolder);
            CreateOne(shell, target, "剔除游离点", "--photoshop-clean", clean);
            CreateOne(shell, target, "Photoshop换字", "--photoshop-replace", replace);
        }
        finally { if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell); }
    }

    [SupportedOSPlatform("windows")]
    private static void CreateOne(object shell, string target, string label, string argument, string hotKey)
    {
        // CreateShortcut opens an existing link as well, so every start re-points both links at the
        // running program after an upgrade or move.
        object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [Path.Combine(ShortcutFolder, "古籍复原 " + label + ".lnk")])!;
        try
        {
            Set(link, "TargetPath", target);
            Set(link, "Arguments", argument);
            Set(link, "WorkingDirectory", Path.GetDirectoryName(target)!);
            Set(link, "IconLocation", target + ",0");
            Set(link, "Description", "古籍复原辅助系统 · " + label);
            // An empty string clears the hot key and leaves a plain Start-menu entry.
            Set(link, "Hotkey", hotKey);
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        finally { if (Marshal.IsComObject(link)) Marshal.ReleaseComObject(link); }
    }

    private static void Set(object link, string name, string value) =>
        link.GetType().InvokeMember(name, BindingFlags.SetProperty, null, link, [value]);
}
