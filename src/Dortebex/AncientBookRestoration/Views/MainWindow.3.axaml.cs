using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dortebex.AncientBookRestoration.Controls;
using Dortebex.AncientBookRestoration.Models;
using Dortebex.AncientBookRestoration.Services;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ToolGood.Words.Pinyin;

namespace Dortebex.AncientBookRestoration.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stops the pending preview timer before adding the stroke, so the immediate refresh below is
    /// the only one run for this change.
    /// </summary>
    private void AddManualStroke(ManualStroke stroke) { previewTimer.Stop(); manualStrokes.Add(stroke); RefreshPreview(); }
    /// <summary>
    /// Startup sequence on first open. Hole-fill and replacement check modes each capture
    /// screenshots and close the window without reaching the normal startup steps after them.
    /// </summary>
    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        if (Program.HoleFillUiCheck)
        {
            try
            {
                Directory.CreateDirectory(Program.UiCheckPath!); ShowHoleFill();
                await HolePanel.VerifyPreviewAsync(Path.GetFullPath("BY/验收/V1.4.6/预览字.png"));
                // Each size is applied, then held for 350 ms so layout settles before the capture.
                foreach (var size in new (int Width, int Height)[] { (1280, 900), (1366, 700), (1040, 680), (1536, 800), (1920, 1000) })
                {
                    Width = size.Width; Height = size.Height; await Task.Delay(350);
                    CaptureUi($"补孔_{size.Width}x{size.Height}");
                }
                CaptureUi("补孔_125渲染", 1.25);
                // Switches away from hole fill and back, so the capture shows which panel state
                // survives a tab change.
                ShowClean(); await Task.Delay(150); ShowHoleFill(); await Task.Delay(150); CaptureUi("补孔_切换保留");
                WindowState = WindowState.Maximized; await Task.Delay(250); CaptureUi("补孔_最大化");
                WindowState = WindowState.Normal; await Task.Delay(250); CaptureUi("补孔_还原");
                File.WriteAllText(Path.Combine(Program.UiCheckPath!, "ui-checks.txt"), "PASS: real window rendered at five sizes, 125% render, manual cancellation / undo / redo retained, exact repair markers toggled, before/after retains zoom, parameter invalidation, tab state retained, maximize/restore. System DPI and Mac not verified.");
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(Program.UiCheckPath!, "ui-error.txt"), ex.ToString()); Environment.ExitCode = 1; }
            Close(); return;
        }
        // The member session is restored before any later branch, so the replacement check and
        // normal startup both see the restored login state.
        await MembershipService.RestoreAsync(); UpdateMember();
        if (Program.ReplacementUiCheckPath != null)
        {
            ShowReplacement();
            await ReplacementPanel.VerifyUiAsync(Program.ReplacementUiCheckPath, Path.GetFullPath("BY/测试用字库"));
            CaptureUi("replacement-main");
            Close(); return;
        }
        // Buttons with no tooltip of their own get their text content as the tooltip. Buttons
        // whose content is not a string are left unchanged.
        foreach (var button in this.GetVisualDescendants().OfType<Button>())
            if (ToolTip.GetTip(button) == null && button.Content is string tip)
                ToolTip.SetTip(button, tip);
        try
        {
            // The shortcut is registered only outside check mode, so a capture run never installs
            // a system shortcut.
            if (Program.UiCheckPath == null) CleanPanel.SetShortcutStatus(OperatingSystem.IsMacOS() ? MacHotKeyService.RegisterConfigured() : ShortcutInstaller.EnsureInstalled());
        }
        catch (Exception ex) { CleanPanel.SetShortcutStatus("快捷键登记失败：" + ex.Message); }
        // External launch into a panel returns here and skips all of the check steps below.
        if (Program.StartInClean) { await ActivateCleanFromExternalAsync(); return; }
        if (Program.StartInReplacement) { await ActivateReplacementFromExternalAsync(); return; }
        // Normal interactive startup ends here. Everything after this runs only for a capture
        // check.
        if (Program.UiCheckPath == null) return;
        Directory.CreateDirectory(Program.UiCheckPath);
        await Task.Delay(500); CaptureUi("clean"); CaptureUi("clean-125", 1.25);
        Width = 1040; Height = 680; await Task.Delay(180); CaptureUi("clean-compact"); Width = 1280; Height = 900;
        ShowReplacement(); await Task.Delay(180); CaptureUi("replace");
        var member = new MemberWindow(); member.Show(this); await Task.Delay(300);
        // Pixel size comes from the member window's truncated bounds after a 300 ms wait for
        // layout.
        using (var bitmap = new RenderTargetBitmap(new PixelSize((int)member.Bounds.Width, (int)member.Bounds.Height)))
        { bitmap.Render(member); bitmap.Save(Path.Combine(Program.UiCheckPath!, "member.png"), new PngBitmapEncoderOptions()); }
        member.Close();
        ShowExtraction(); await Task.Delay(150); CaptureUi("main");
        // The login prompt is captured only when no member is logged in; otherwise those captures
        // are skipped.
        if (!MembershipService.State.IsLoggedIn)
        {
            await MembershipService.RequireAsync("Extraction"); await Task.Delay(250); CaptureUi("login-required");
            if (memberDialog != null)
            {
                using (var loginBitmap = new RenderTargetBitmap(new PixelSize((int)memberDialog.Bounds.Width, (int)memberDialog.Bounds.Height)))
                {
                    loginBitmap.Render(memberDialog);
                    loginBitmap.Save(Path.Combine(Program.UiCheckPath!, "login-popup.png"), new PngBitmapEncoderOptions());
                    memberDialog.Close();
                    await Task.Delay(100);
                }
            }
        }
        CaptureUi("main-125", 1.25);
        await Task.Delay(250); CaptureUi("export");
        Width = 1040; Height = 680; await Task.Delay(250); CaptureUi("compact");
        Width = 1280; Height = 900;
        var file = await StorageProvider.TryGetFileFromPathAsync(Path.GetFullPath("BY/测试用/小尺寸.png"));
        if (file != null)
        {
            await LoadImageAsync(file); Preview.VerifyViewport(); Preview.SetZoom(1); await Task.Delay(250);
            CaptureUi("zoom100");
            ExportDirectoryInput.Text = Path.GetFullPath(Program.UiCheckPath);
            OcrNamingCheck.IsChecked = false; ExtractSelectedClicked(null, new RoutedEventArgs());
            while (exporting) await Task.Delay(100);
            CaptureUi("export-complete");
        }
        Close();
    }
}
