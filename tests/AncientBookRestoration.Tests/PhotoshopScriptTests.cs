/*
 * Runs the Photoshop scripts that PhotoshopBridge generates under node, against a small JavaScript
 * host that stands in for Photoshop, and checks their replies. Evaluate runs the host and the
 * scripts one after another in one global scope. State such as the custom options store and a
 * captured token therefore carries from one script to the next, so the order of the scripts
 * matters. The tests also run the Mac adapter self-test.
 */
using System.Diagnostics;
using System.Text.Json;
using Dortebex.AncientBookRestoration;
using Dortebex.AncientBookRestoration.Services;

namespace AncientBookRestoration.Tests;

public class PhotoshopScriptTests
{
    // Stands in for the few Photoshop objects the capture and refusal paths touch: one open
    // document with a pixel layer and a selection, and custom options kept between runs.
    const string Host = """
        var store = {};
        function px(v) { return { as: function () { return v; } }; }
        function ActionDescriptor() { this.values = {}; }
        ActionDescriptor.prototype.putString = function (k, v) { this.values[k] = v; };
        ActionDescriptor.prototype.getString = function (k) { return this.values[k]; };
        function stringIDToTypeID(s) { return s; }
        function File(path) { this.exists = false; }
        var Units = { PIXELS: "px" }, DialogModes = { NO: "no" }, LayerKind = { NORMAL: 1 };
        var DocumentMode = { RGB: 2 }, BitsPerChannelType = { EIGHT: 8 };
        var doc = { id: 7, name: "卷|一", mode: 1, bitsPerChannel: 8,
            activeLayer: { typename: "ArtLayer", kind: 1, id: 3, name: "字 1" },
            selection: { bounds: [px(20), px(30), px(80), px(110)] } };
        var app = { version: "25.1.0", documents: [doc], activeDocument: doc,
            preferences: { rulerUnits: "cm" }, displayDialogs: "all",
            putCustomOptions: function (k, d) { store[k] = d; },
            getCustomOptions: function (k) { if (!store[k]) throw new Error("none"); return store[k]; } };
        """;

    // Evaluates the host and then each script in node's global scope, as DoJavaScript would, and
    // returns the value of each script.
    static string[] Evaluate(params string[] scripts)
    {
        var file = Path.Combine(Path.GetTempPath(), "seltetix-jsx-" + Guid.NewGuid().ToString("N") + ".js");
        // Each script becomes a JSON string literal so that quotes, backslashes and newlines
        // survive, and indirect eval runs it in global scope; slice(1) drops the host's own reply.
        File.WriteAllText(file, "var replies = [];\n" + string.Concat(new[] { Host }.Concat(scripts).Select(s => $"replies.push(String((0, eval)({JsonSerializer.Serialize(s)})));\n"))
            + "console.log(JSON.stringify(replies.slice(1)));");
        try
        {
            var start = new ProcessStartInfo("node", [file]) { RedirectStandardOutput = true, RedirectStandardError = true };
            Process process;
            // Without node, Process.Start throws Win32Exception, and the test is skipped rather
            // than failed.
            try { process = Process.Start(start)!; }
            catch (System.ComponentModel.Win32Exception) { Assert.Skip("node is not installed."); throw; }
            using (process)
            {
                var output = process.StandardOutput.ReadToEnd(); var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A script error fails the test with node's error output as the message.
                Assert.True(process.ExitCode == 0, error);
                return JsonSerializer.Deserialize<string[]>(output)!;
            }
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void MacAdapterSelfTest_ReportsPassAndSkipsMacOnlyChecks()
    {
        string folder = Directory.CreateTempSubdirectory("mac-adapter-").FullName;
        var report = SelfTestRunner.Run(folder, MacAdapterSelfTest.Run);
        Assert.Contains("PASS: AppleScript escaping, embedded JSX", report);
        // The Keychain check can only pass on macOS and is reported as skipped elsewhere.
        Assert.Contains(OperatingSystem.IsMacOS() ? "PASS: native Keychain" : "SKIP: native Mac Keychain", report);
        // The returned report equals the file's content plus one trailing newline.
        Assert.Equal(report, File.ReadAllText(Path.Combine(folder, "BY", "验收", "V1.4.1", "mac-adapter-result.txt")) + Environment.NewLine);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Capture_LocksTarget_AndReplaceRefusesStaleTokenOtherDocumentAndMissingFile()
    {
        const string missing = "/tmp/缺\"失\\字.png";
        // The host's File never exists, so every replace that passes the token and document checks
        // stops at the file check. Scripts that only change the host end with '' so that they
        // reply with an empty string. The second reply uses a token other than tok, the fourth
        // follows a switch to document 8, and the sixth comes after returning to the captured
        // document.
        var replies = Evaluate(
            PhotoshopBridge.Script("capture", "tok"),
            PhotoshopBridge.Script("replace", "other", missing),
            "app.activeDocument = { id: 8 }; ''",
            PhotoshopBridge.Script("replace", "tok", missing),
            "app.activeDocument = doc; ''",
            PhotoshopBridge.Script("replace", "tok", missing),
            "app.preferences.rulerUnits + ',' + app.displayDialogs");
        // ReplacementWindow wants exactly five fields, with the names URI-escaped.
        var parts = replies[0].Split('|');
        // The document name contains a |, so without escaping the reply would split into six
        // fields.
        Assert.Equal(5, parts.Length);
        Assert.Equal(["OK", "tok", "25.1.0"], parts[..3]);
        Assert.Equal("卷|一", Uri.UnescapeDataString(parts[3]));
        Assert.Equal("字 1", Uri.UnescapeDataString(parts[4]));
        Assert.StartsWith("ERROR|目标已失效", replies[1]);
        Assert.StartsWith("ERROR|当前文档不是读取目标时的文档", replies[3]);
        // The missing path comes back unescaped, its quote and backslash included.
        Assert.Equal("ERROR|替换字图片不存在：" + missing, replies[5]);
        // Ruler units and dialog mode are put back after every run, failed or not.
        Assert.Equal("cm,all", replies[6]);
    }

    [Fact]
    public void CleanScript_RefusesNonRgbLayer_ReplaceToken_AndUnknownCommand()
    {
        var replies = Evaluate(
            PhotoshopBridge.CleanScript("export", "", "/tmp/out.png"),
            PhotoshopBridge.Script("capture", "tok"),
            // A capture token is kept apart from the clean round trip's token.
            PhotoshopBridge.CleanScript("import", "tok", "/tmp/out.png"),
            PhotoshopBridge.CleanScript("导\"出\\\n", "", ""));
        // The host document has mode 1 while DocumentMode.RGB is 2, so export refuses it.
        Assert.Equal("ERROR|请选中 RGB 8 位文档中的像素图层。", replies[0]);
        Assert.StartsWith("OK|tok|", replies[1]);
        Assert.StartsWith("ERROR|PS 图层记录已失效", replies[2]);
        // An unknown command name is echoed verbatim, including the quote, backslash and newline.
        Assert.Equal("ERROR|未知命令：导\"出\\\n", replies[3]);
    }
}
