/*
 * Registers up to two system-wide hot keys through the Carbon event API on macOS and raises
 * Invoked when either is pressed. Key combinations are stored as normalised text in a JSON file
 * under local application data, and Current rereads that file on each access, falling back to
 * defaults. Register installs one application-level handler for hot-key presses and then registers
 * each configured key, keeping the handler handle and each key reference in static state that
 * UnregisterAll releases. Save and RefreshConfigured unregister everything before registering
 * again, and Save restores the previous keys when the new ones fail.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dortebex.AncientBookRestoration.Services;

/// <summary>原生注册Mac全局快捷键，确保切到Illustrator/Photoshop且本程序无键盘焦点时仍可触发。</summary>
internal static class MacHotKeyService
{
    const string Carbon = "/System/Library/Frameworks/Carbon.framework/Carbon";
    const uint EventClassKeyboard = 0x6B657962, EventHotKeyPressed = 5, EventParamDirectObject = 0x2D2D2D2D, TypeEventHotKeyId = 0x686B6964;
    const uint Signature = 0x51575448, CommandKey = 1u << 8, ShiftKey = 1u << 9, OptionKey = 1u << 11, ControlKey = 1u << 12;
    /// <summary>
    /// Holding the delegate in a static field keeps it from being garbage-collected while Carbon
    /// holds its function pointer.
    /// </summary>
    static readonly EventHandlerProc Handler = HandleEvent;
    static readonly List<nint> Registered = [];
    /// <summary>
    /// Handle of the installed handler; zero when none is installed, which UnregisterAll checks
    /// before removing it.
    /// </summary>
    static nint eventHandler;

    // 输入法符号键注册的是物理键，不能依赖当前焦点程序的快捷键。
    static readonly Dictionary<string, uint> KeyCodes = new(StringComparer.Ordinal)
    {
        ["A"] = 0, ["S"] = 1, ["D"] = 2, ["F"] = 3, ["H"] = 4, ["G"] = 5, ["Z"] = 6, ["X"] = 7,
        ["C"] = 8, ["V"] = 9, ["B"] = 11, ["Q"] = 12, ["W"] = 13, ["E"] = 14, ["R"] = 15,
        ["Y"] = 16, ["T"] = 17, ["1"] = 18, ["2"] = 19, ["3"] = 20, ["4"] = 21, ["6"] = 22,
        ["5"] = 23, ["9"] = 25, ["7"] = 26, ["8"] = 28, ["0"] = 29, ["O"] = 31, ["U"] = 32,
        ["I"] = 34, ["P"] = 35, ["L"] = 37, ["J"] = 38, ["K"] = 40, ["N"] = 45, ["M"] = 46,
        ["F1"] = 122, ["F2"] = 120, ["F3"] = 99, ["F4"] = 118, ["F5"] = 96, ["F6"] = 97,
        ["F7"] = 98, ["F8"] = 100, ["F9"] = 101, ["F10"] = 109, ["F11"] = 103, ["F12"] = 111
    };

    /// <summary>
    /// An empty key string disables that action; RegisterOne skips it.
    /// </summary>
    internal sealed class Settings { public string CleanKey { get; set; } = "CTRL+ALT+D"; public string ReplaceKey { get; set; } = "CTRL+ALT+R"; }

    static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DortebexBookRestoration", "mac-hotkeys.json");
    internal static Settings Current
    {
        get
        {
            // A missing file, a null result or any read or parse error falls back to the defaults
            // CTRL+ALT+D and CTRL+ALT+R.
            try { return File.Exists(SettingsPath) ? (JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new()) : new(); }
            catch (Exception) { return new(); }
        }
    }
    /// <summary>
    /// The argument is true for id 1 (the clean key) and false for id 2 (the replace key).
    /// </summary>
    internal static event Action<bool>? Invoked;

    internal static string Normalize(string input)
    {
        // Spaces are removed and case folded first, so "control + option + d" becomes CTRL+ALT+D.
        string value = input.Replace(" ", "").ToUpperInvariant().Replace("CONTROL+", "CTRL+").Replace("OPTION+", "ALT+");
        if (value.Length == 0) return "";
        // The pattern fixes the modifier order, so ALT+CTRL+D is rejected, and allows one key: a
        // letter, a digit or F1 to F12.
        if (!Regex.IsMatch(value, @"^(CMD\+)?(CTRL\+)?(ALT\+)?(SHIFT\+)?([A-Z0-9]|F([1-9]|1[0-2]))$"))
            throw new ArgumentException("请输入 CTRL+ALT+D、CMD+SHIFT+R 等组合；顺序为 CMD、CTRL、ALT、SHIFT。留空可关闭。");
        // SHIFT can only be the last modifier, so a value starting with SHIFT+ has no other
        // modifier; a value without '+' is a bare key.
        if (!value.Contains('+') || value.StartsWith("SHIFT+", StringComparison.Ordinal) || value.EndsWith("F12", StringComparison.Ordinal))
            throw new ArgumentException("至少需要 CMD、CTRL 或 ALT，不能使用系统保留的 F12。");
        // Parse runs only to reject a key absent from KeyCodes; its result is discarded.
        Parse(value);
        return value;
    }

    internal static string RegisterConfigured()
    {
        if (!OperatingSystem.IsMacOS()) return "";
        var settings = Current;
        // Registers without unregistering anything first.
        Register(settings);
        return Status(settings);
    }

    internal static string RefreshConfigured()
    {
        if (!OperatingSystem.IsMacOS()) return "";
        var settings = Current;
        // 先撤销再登记，确保重复设置时运行中的监听范围与文件完全一致。
        UnregisterAll();
        Register(settings);
        return Status(settings);
    }

    internal static string Save(string clean, string replace)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Mac 全局快捷键只能在 macOS 设置。");
        var settings = new Settings { CleanKey = Normalize(clean), ReplaceKey = Normalize(replace) };
        // Two empty keys are allowed; only equal non-empty keys are rejected.
        if (settings.CleanKey.Length > 0 && settings.CleanKey == settings.ReplaceKey) throw new ArgumentException("剔除和换字不能使用同一个快捷键。");
        // The previous settings are read before anything changes, so they can be registered again
        // on failure.
        var old = Current;
        UnregisterAll();
        try
        {
            // Registration comes before writing the file, so a key macOS refuses never reaches the
            // file.
            Register(settings);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
            return Status(settings);
        }
        catch
        {
            // 快捷键被其它软件占用或登记失败时回到原配置，避免界面保存失败但实际监听丢失。
            UnregisterAll();
            // Errors from restoring the old keys are swallowed, so the rethrown exception is the
            // original one.
            try { Register(old); } catch { }
            throw;
        }
    }

    internal static void UnregisterAll()
    {
        if (!OperatingSystem.IsMacOS()) return;
        foreach (nint reference in Registered)
            UnregisterEventHotKey(reference);
        Registered.Clear();
        if (eventHandler != nint.Zero)
        {
            RemoveEventHandler(eventHandler);
            eventHandler = nint.Zero;
        }
    }

    static string Status(Settings settings) =>
        $"Mac快捷键（程序运行时）：剔除 {(settings.CleanKey.Length > 0 ? settings.CleanKey : "关闭")}；换字 {(settings.ReplaceKey.Length > 0 ? settings.ReplaceKey : "关闭")}";

    private static void Register(Settings settings)
    {
        nint target = GetApplicationEventTarget();
        if (target == nint.Zero) throw new InvalidOperationException("Mac 快捷键服务尚未就绪，请重新启动程序。");
        var types = new[] { new EventTypeSpec { EventClass = EventClassKeyboard, EventKind = EventHotKeyPressed } };
        // Listens only for keyboard hot-key-pressed events on the application target, writing the
        // handle straight into eventHandler.
        int installResult = InstallEventHandler(target, Handler, 1, types, nint.Zero, out eventHandler);
        if (installResult != 0) throw new InvalidOperationException($"Mac 快捷键监听启动失败（{installResult}）。");
        // Ids 1 and 2 are what HandleEvent maps to the two actions; a failure on either removes
        // the handler and any key already registered.
        try { RegisterOne(settings.CleanKey, 1, "剔除游离点"); RegisterOne(settings.ReplaceKey, 2, "Photoshop换字"); }
        catch { UnregisterAll(); throw; }
    }

    private static void RegisterOne(string value, uint id, string label)
    {
        // Normalising again validates values read from the file; an empty value leaves that action
        // off.
        value = Normalize(value);
        if (value.Length == 0) return;
        var (keyCode, modifiers) = Parse(value);
        var hotKeyId = new EventHotKeyId { Signature = Signature, Id = id };
        int result = RegisterEventHotKey(keyCode, modifiers, hotKeyId, GetApplicationEventTarget(), 0, out nint reference);
        // The code reports -9878 as the key being taken and any other non-zero code as a refusal.
        if (result != 0) throw new InvalidOperationException(label + "快捷键 " + value + " " + (result == -9878 ? "已被系统或其他软件占用" : "被 macOS 拒绝登记") + "（" + result + "）。");
        Registered.Add(reference);
    }

    internal static (uint KeyCode, uint Modifiers) Parse(string value)
    {
        // CMD+SHIFT+R gives key code 15 and modifiers (1<<8)|(1<<9) = 768; an unknown modifier
        // name adds no bit.
        string[] parts = value.Split('+');
        if (!KeyCodes.TryGetValue(parts[^1], out uint keyCode)) throw new ArgumentException("不支持此按键。");
        uint modifiers = 0;
        for (int i = 0; i < parts.Length - 1; i++) modifiers |= parts[i] switch { "CMD" => CommandKey, "CTRL" => ControlKey, "ALT" => OptionKey, "SHIFT" => ShiftKey, _ => 0 };
        return (keyCode, modifiers);
    }

    private static int HandleEvent(nint nextHandler, nint theEvent, nint userData)
    {
        // Reads the hot-key id from the event; only this program's signature with id 1 or 2 raises
        // Invoked.
        int result = GetEventParameter(theEvent, EventParamDirectObject, TypeEventHotKeyId, nint.Zero, (uint)Marshal.SizeOf<EventHotKeyId>(), out _, out EventHotKeyId hotKeyId);
        if (result == 0 && hotKeyId.Signature == Signature && (hotKeyId.Id == 1 || hotKeyId.Id == 2))
        Invoked?.Invoke(hotKeyId.Id == 1);
        // Returns the parameter lookup's status, which is 0 when the id was read.
        return result;
    }

    /// <summary>
    /// Sequential layout matches the native structs that the Carbon calls read and write.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct EventTypeSpec { public uint EventClass; public uint EventKind; }
    [StructLayout(LayoutKind.Sequential)] private struct EventHotKeyId { public uint Signature; public uint Id; }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int EventHandlerProc(nint nextHandler, nint theEvent, nint userData);
    [DllImport(Carbon)] private static extern nint GetApplicationEventTarget();
    [DllImport(Carbon)] private static extern int InstallEventHandler(nint target, EventHandlerProc handler, uint count, [In] EventTypeSpec[] types, nint userData, out nint handlerReference);
    [DllImport(Carbon)] private static extern int RemoveEventHandler(nint handlerReference);
    [DllImport(Carbon)] private static extern int RegisterEventHotKey(uint keyCode, uint modifiers, EventHotKeyId id, nint target, uint options, out nint reference);
    [DllImport(Carbon)] private static extern int UnregisterEventHotKey(nint reference);
    [DllImport(Carbon)] private static extern int GetEventParameter(nint theEvent, uint name, uint desiredType, nint actualType, uint bufferSize, out uint actualSize, out EventHotKeyId data);
}
