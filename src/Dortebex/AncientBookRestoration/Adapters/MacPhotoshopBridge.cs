using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Dortebex.AncientBookRestoration.Adapters;

/// <summary>Sends ExtendScript to Photoshop on macOS through osascript and Apple Events.</summary>
internal static class MacPhotoshopBridge
{
    const string Application = "application id \"com.adobe.Photoshop\"";

    /// <summary>Quotes text as an AppleScript string literal; non-ASCII text passes unchanged.</summary>
    internal static string AppleString(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";

    internal static async Task<string> ExecuteAsync(string script)
    {
        // Like the Windows path, only a Photoshop that is already running is used; telling a
        // stopped application would launch it. The debugger is never shown, so a script error
        // comes back as an AppleScript error instead of a modal window.
        var value = await RunAsync(
            $"if not ({Application} is running) then return \"ERROR|未连接到已运行的 Photoshop，请先打开 Photoshop。\"\n" +
            "with timeout of 60 seconds\n" +
            $"tell {Application} to do javascript {AppleString(script)} show debugger never\n" +
            "end timeout");
        // A script reports failure by returning text starting with "ERROR|".
        if (value.StartsWith("ERROR|", StringComparison.Ordinal)) throw Failure(value[6..]);
        return value;
    }

    internal static Task ActivateAsync() => RunAsync($"tell {Application} to activate");

    static async Task<string> RunAsync(string appleScript)
    {
        var start = new ProcessStartInfo("/usr/bin/osascript")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        start.ArgumentList.Add("-e");
        start.ArgumentList.Add(appleScript);
        using var process = Process.Start(start) ?? throw Failure("无法启动 osascript。");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var text = await output;
        if (process.ExitCode == 0) return text.EndsWith('\n') ? text[..^1] : text;
        // osascript reports "…: execution error: message (number)"; -1712 is an Apple Event timeout.
        var message = (await error).Trim();
        var match = Regex.Match(message, @"execution error: (.*) \((-?\d+)\)$", RegexOptions.Singleline);
        if (match.Success && match.Groups[2].Value == "-1712")
            throw new TimeoutException("Photoshop 在 60 秒内没有响应，请关闭 Photoshop 中的对话框后重试。");
        throw Failure(match.Success ? match.Groups[1].Value : message);
    }

    static InvalidOperationException Failure(string message) =>
        new("Photoshop：" + message + "（请确保 Photoshop 已打开且没有模态对话框。）");
}
