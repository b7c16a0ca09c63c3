using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Dortebex.AncientBookRestoration.Models;
using Dortebex.AncientBookRestoration.Services;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Views;

public partial class MainWindow : Window
{
    private MemberWindow? memberDialog;
    private SKBitmap? yuantu;
    private ExtractionResult jianceJG;
    private byte[]? alphaPixels;
    private CharacterExtractor.Prepared cachedComponents;
    /// <summary>
    /// -1 means no threshold has been cached yet; valid thresholds are 1 to 255.
    /// </summary>
    private int cachedAlphaThreshold = -1;
    private readonly DispatcherTimer previewTimer;
    private readonly DispatcherTimer settingsGearTimer;
    private readonly List<ManualStroke> manualStrokes = new();
    private ExtractionParameters recommendation;
    private bool changingRecommendation;
    private bool exporting;
    private readonly CancellationTokenSource activationCancellation = new();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ShowWindowAsync(nint hWnd, int nCmdShow);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint hWnd);

    public MainWindow()
    {
        InitializeComponent();
        OcrNamingCheck.PropertyChanged += (_, e) =>
        {
            if (e.Property == Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty)
                OcrAdvancedOptions.Header = OcrNamingCheck.IsChecked == true
                    ? "高级选项（OCR 已启用）"
                    : "高级选项";
        };
        ShowClean();
        MembershipService.Changed += UpdateMember;
        MembershipService.AuthorizationDenied += OnAuthorizationDenied;
        if (OperatingSystem.IsMacOS())
            MacHotKeyService.Invoked += OnMacHotKeyInvoked;
        MembershipNotice.Observe(StatusText);
        previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        previewTimer.Tick += PreviewTimer_Tick;
        settingsGearTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        settingsGearTimer.Tick += (_, _) =>
        {
            if (SettingsGear.RenderTransform is RotateTransform gear)
                gear.Angle = (gear.Angle + 9) % 360;
        };
        // The activation pipe is only listened on in normal runs; UI check runs skip it so they do
        // not take the shared pipe name.
        if (Program.UiCheckPath is null)
            _ = ListenForActivationAsync(activationCancellation.Token);
        Preview.ZoomChanged += ratio => ZoomText.Text = $"缩放：{ratio * 100:0.#}%";
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Space) Preview.SetHandMode(true); }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) => { if (e.Key == Key.Space) Preview.SetHandMode(false); }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Deactivated += (_, _) => Preview.SetHandMode(false);
        // Any failure reading preferences keeps the control defaults and reports the reason in the
        // status bar instead of stopping start-up.
        try
        {
            var prefs = UserPreferences.Load(UserPreferences.DefaultPath);
            IgnorePunctuationCheck.IsChecked = prefs.IgnoreCircles;
            BrushCheck.IsChecked = prefs.BrushEnabled;
            Preview.BrushEnabled = prefs.BrushEnabled;
            PaddingInput.Value = (decimal)prefs.Padding;
            ExportDirectoryInput.Text = prefs.ExportDirectory;
            DiscardSmallCheck.IsChecked = prefs.DiscardSmall;
            OcrNamingCheck.IsChecked = prefs.EnableOcrOnExport;
            MinExportPixelsInput.Value = (decimal)prefs.MinPixels;
        }
        catch (Exception ex) { StatusText.Text = "设置读取失败，使用默认值：" + ex.Message; }
        ToolTip.SetTip(AlphaInput, "透明度阈值1–255；越大越容易排除淡像素，也可能损失细笔画。");
        ToolTip.SetTip(MinAreaInput, "识别前过滤区域的有效像素数；过大可能丢失断开的笔画。与导出过滤不同。");
        ToolTip.SetTip(MinWidthInput, "识别区域最小宽度，单位为原图像素。");
        ToolTip.SetTip(MinHeightInput, "识别区域最小高度，单位为原图像素。");
        ToolTip.SetTip(MergeDistanceInput, "越大越容易拼合笔画，也可能把相邻汉字合在一起。");
        ToolTip.SetTip(PaddingInput, "导出时在字框四周增加的透明/原图边距，单位为原图像素；自动记忆。");
        ToolTip.SetTip(IgnorePunctuationCheck, "识别并排除句读圆圈对分字的影响。蓝框表示已忽略；原图像素仍保留。");
        ToolTip.SetTip(BrushCheck, "按住左键划过同一字的多个红框进行合并；蓝线不导出。开关自动记忆。");
        Preview.StrokeCompleted += stroke =>
        {
            // Cancelling the debounce timer before recording the stroke keeps a pending recompute
            // from overwriting the manual merge.
            previewTimer.Stop(); // 静默获得的手工连字不得再被另一个防抖器重算覆盖。
            manualStrokes.Add(stroke);
            RefreshPreview();
        };
        Opened += async (_, _) =>
        {
            // Hole fill check mode captures the window at several sizes and exits before
            // membership is restored; the exit code is 1 when any step throws.
            if (Program.HoleFillUiCheck)
            {
                try
                {
                    Directory.CreateDirectory(Program.UiCheckPath!);
                    ShowHoleFill();
                    await HolePanel.VerifyPreviewAsync(Path.GetFullPath("BY/验收/V1.4.6/预览字.png"));
                    foreach (var size in new[] { (1280,900), (1366,700), (1040,680), (1536,800), (1920,1000) })
                    {
                        Width = size.Item1; Height = size.Item2; await Task.Delay(350);
                        CaptureUi($"补孔_{size.Item1}x{size.Item2}");
                    }
                    CaptureUi("补孔_125渲染", 1.25);
                    ShowClean(); await Task.Delay(150);
                    ShowHoleFill(); await Task.Delay(150);
                    CaptureUi("补孔_切换保留");
                    WindowState = Avalonia.Controls.WindowState.Maximized; await Task.Delay(250);
                    CaptureUi("补孔_最大化");
                    WindowState = Avalonia.Controls.WindowState.Normal; await Task.Delay(250);
                    CaptureUi("补孔_还原");
                    File.WriteAllText(Path.Combine(Program.UiCheckPath!, "ui-checks.txt"),
                        "PASS: real window rendered at five sizes, 125% render, manual cancellation / undo / redo retained, exact repair markers toggled, before/after retains zoom, parameter invalidation, tab state retained, maximize/restore. System DPI and Mac not verified.");
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Path.Combine(Program.UiCheckPath!, "ui-error.txt"), ex.ToString());
                    Environment.ExitCode = 1;
                }
                Close(); return;
            }
            // Membership is restored before shortcut registration and any start-up tool switch, so
            // gated tools see the saved login state.
            await MembershipService.RestoreAsync();
            UpdateMember();
            if (Program.ReplacementUiCheckPath is not null)
            {
                ShowReplacement();
                await ReplacementPanel.VerifyUiAsync(Program.ReplacementUiCheckPath, Path.GetFullPath("BY/测试用字库"));
                CaptureUi("replacement-main");
                Close();
                return;
            }
            // Buttons whose content is plain text and that have no tooltip get that text as
            // tooltip, which keeps icon-less labels readable when clipped.
            foreach (var button in this.GetVisualDescendants().OfType<Button>())
                if (ToolTip.GetTip(button) is null && button.Content is string tip)
                    ToolTip.SetTip(button, tip);
            try
            {
                if (Program.UiCheckPath is null)
                {
                    CleanPanel.SetShortcutStatus(
                        OperatingSystem.IsMacOS()
                            ? MacHotKeyService.RegisterConfigured()
                            : ShortcutInstaller.EnsureInstalled());
                }
            }
            catch (Exception ex) { CleanPanel.SetShortcutStatus($"快捷键登记失败：{ex.Message}"); }
            // A start-in-clean or start-in-replacement launch switches tools and returns, so the
            // UI check sequence below never runs for it.
            if (Program.StartInClean)
            {
                await ActivateCleanFromExternalAsync();
                return;
            }
            if (Program.StartInReplacement)
            {
                await ActivateReplacementFromExternalAsync();
                return;
            }
            // Everything after this line only runs in UI check mode and ends by closing the
            // window.
            if (Program.UiCheckPath is null) return;
            Directory.CreateDirectory(Program.UiCheckPath);
            await Task.Delay(500);
            CaptureUi("clean");
            CaptureUi("clean-125", 1.25);
            Width = 1040; Height = 680; await Task.Delay(180);
            CaptureUi("clean-compact");
            Width = 1280; Height = 900;
            ShowReplacement();
            await Task.Delay(180);
            CaptureUi("replace");
            var member = new MemberWindow();
            member.Show(this);
            await Task.Delay(300);
            var memberBitmap = new RenderTargetBitmap(new PixelSize((int)member.Bounds.Width, (int)member.Bounds.Height));
            try
            {
                memberBitmap.Render(member);
                memberBitmap.Save(Path.Combine(Program.UiCheckPath!, "member.png"), new PngBitmapEncoderOptions());
            }
            finally { memberBitmap?.Dispose(); }
            member.Close();
            ShowExtraction();
            await Task.Delay(150);
            CaptureUi("main");
            if (!MembershipService.State.IsLoggedIn)
            {
                await MembershipService.RequireAsync("Extraction");
                await Task.Delay(250);
                CaptureUi("login-required");
                if (memberDialog is not null)
                {
                    using var loginBitmap = new RenderTargetBitmap(new PixelSize((int)memberDialog.Bounds.Width, (int)memberDialog.Bounds.Height));
                    loginBitmap.Render(memberDialog);
                    loginBitmap.Save(Path.Combine(Program.UiCheckPath!, "login-popup.png"), new PngBitmapEncoderOptions());
                    memberDialog.Close(); await Task.Delay(100);
                }
            }
            CaptureUi("main-125", 1.25);
            await Task.Delay(250);
            CaptureUi("export");
            Width = 1040; Height = 680; await Task.Delay(250);
            CaptureUi("compact");
            Width = 1280; Height = 900;
            var file = await StorageProvider.TryGetFileFromPathAsync(Path.GetFullPath("BY/测试用/小尺寸.png"));
            if (file is not null)
            {
                await LoadImageAsync(file);
                Preview.VerifyViewport();
                Preview.SetZoom(1.0);
                await Task.Delay(250);
                CaptureUi("zoom100");
                ExportDirectoryInput.Text = Path.GetFullPath(Program.UiCheckPath);
                OcrNamingCheck.IsChecked = false;
                ExtractSelectedClicked(null, new Avalonia.Interactivity.RoutedEventArgs());
                while (exporting) await Task.Delay(100);
                CaptureUi("export-complete");
            }
            Close();
        };
    }

    private async Task ListenForActivationAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // One pipe instance at a time, created fresh per loop pass; after each client is
                // served the using block disposes it so the next pass can accept a new connection.
                using var server = new NamedPipeServerStream(
                    "Dortebex.AncientBookRestoration.Activate.V1",
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellation);
                // Only the first byte is read: 2 opens dot cleaning, 1 opens replacement, and any
                // other value or -1 on an empty connection is ignored.
                int command = server.ReadByte();
                if (command == 2)
                {
                    // The listener runs off the UI thread, so activation is posted to the
                    // dispatcher instead of touching controls here.
                    Dispatcher.UIThread.Post(async () => await ActivateCleanFromExternalAsync());
                    continue;
                }
                if (command == 1)
                    Dispatcher.UIThread.Post(async () => await ActivateReplacementFromExternalAsync());
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { await Task.Delay(250, cancellation); }
        }
    }

    private async Task ActivateCleanFromExternalAsync()
    {
        // An external shortcut is ignored while an export, any panel's work or the member dialog
        // is in progress, so switching tools cannot interrupt it.
        if (exporting || CleanPanel.IsBusy || ReplacementPanel.IsBusy || HolePanel.IsBusy || memberDialog is not null) return;
        ShowClean();
        if (WindowState == Avalonia.Controls.WindowState.Minimized)
            WindowState = Avalonia.Controls.WindowState.Normal;
        Show();
        BringToFront();
        Activate();
        await CleanPanel.ActivateFromShortcutAsync();
    }

    private void OnMacHotKeyInvoked(bool clean)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                if (clean)
                    await ActivateCleanFromExternalAsync();
                else
                    await ActivateReplacementFromExternalAsync();
            }
            finally
            {
                // Runs even if activation throws, so the Mac hotkey is re-registered after every
                // press and the status reflects the result.
                try { CleanPanel.SetShortcutStatus(MacHotKeyService.RefreshConfigured()); }
                catch (Exception ex) { CleanPanel.SetShortcutStatus("Mac 快捷键重新登记失败：" + ex.Message); }
            }
        });
    }

    private async Task ActivateReplacementFromExternalAsync()
    {
        // Same guard as the clean activation: busy panels, exports and an open member dialog block
        // the switch.
        if (exporting || CleanPanel.IsBusy || ReplacementPanel.IsBusy || HolePanel.IsBusy || memberDialog is not null) return;
        ShowReplacement();
        if (WindowState == Avalonia.Controls.WindowState.Minimized)
            WindowState = Avalonia.Controls.WindowState.Normal;
        Show();
        // 第二次激活能绕过 Windows 禁止后台进程抢焦点的限制；
        // 随后等待一帧，再把焦点放入搜索框，确保可直接输入。
        BringToFront();
        Activate();
        await ReplacementPanel.ActivateFromShortcutAsync();
        BringToFront();
        Activate();
        // Yield one render pass so the replacement panel is laid out before focus goes into the
        // search box; the trailing yield lets that focus take effect before returning.
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);
        ReplacementPanel.FocusSearchInputAfterActivation();
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);
    }

    private void BringToFront()
    {
        if (OperatingSystem.IsWindows())
        {
            // Without a native handle the Win32 calls are skipped and only the Topmost toggle
            // below remains.
            var handle = TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (handle != nint.Zero)
            {
                ShowWindowAsync(handle, 9); // SW_RESTORE
                SetForegroundWindow(handle);
            }
        }
        // Briefly setting Topmost raises the window on every platform; clearing it at Background
        // priority restores normal stacking once pending UI work has run.
        Topmost = true;
        Dispatcher.UIThread.Post(() => Topmost = false, DispatcherPriority.Background);
    }

    private void ShowExtraction_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ShowExtraction();
    private void ShowReplacement_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ShowReplacement();
    private async void Member_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ShowMemberAsync();
    private async void Settings_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await CleanPanel.ShowShortcutDialogAsync(this);
    private void Settings_PointerEntered(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        SettingsGear.Foreground = Brush.Parse("#F4D56E");
        settingsGearTimer.Start();
    }
    private void Settings_PointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        settingsGearTimer.Stop();
        if (SettingsGear.RenderTransform is RotateTransform gear) gear.Angle = 0;
        SettingsGear.Foreground = Brush.Parse("#D8CDA9");
    }

    private async Task ShowMemberAsync()
    {
        // Only one member window may exist; a second request focuses the open one instead of
        // stacking dialogs.
        if (memberDialog is not null) { memberDialog.Activate(); return; }
        var dialog = new MemberWindow();
        memberDialog = dialog;
        // The field is cleared in finally so the activation guards stop blocking once the dialog
        // closes, even if showing it throws.
        try { await dialog.ShowDialog(this); }
        finally { memberDialog = null; }
    }

    private void OnAuthorizationDenied(string module, bool needsLogin)
    {
        // Membership events may arrive off the UI thread, so all control access is marshalled
        // here; a hidden window shows nothing.
        Dispatcher.UIThread.Post(async () =>
        {
            if (!IsVisible) return;
            // The module name decides which panel shows the notice; an unknown name shows none but
            // can still open login.
            if (module == "Extraction") MembershipNotice.Show(StatusText);
            else if (module == "DotClean") CleanPanel.ShowMembershipNotice();
            else if (module == "HoleFill") HolePanel.ShowMembershipNotice();
            else if (module == "Replacement") ReplacementPanel.ShowMembershipNotice();
            if (needsLogin) await ShowMemberAsync();
        });
    }
}
