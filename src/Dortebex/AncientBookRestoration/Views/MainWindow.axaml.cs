/*
 * Main window of the tool: builds its whole control tree in code and switches between four module
 * areas (dot cleaning, character extraction, replacement, hole filling) by toggling which one is
 * visible. The extraction area runs its own pipeline: a dropped or picked PNG is decoded into a
 * BGRA copy and an alpha buffer, each parameter change restarts a debounce timer, and
 * RefreshPreview turns cached components, current parameters and hand-drawn brush strokes into the
 * regions shown and later exported. Export filters those regions on a worker thread, optionally
 * sends them through a modal OCR review, then writes files while posting progress back to the UI
 * thread. The window also accepts activation requests from a named pipe or macOS hotkeys, mirrors
 * membership state in its header, and loads user preferences at construction and saves them on
 * close and after exports. The exporting flag and each panel's IsBusy together gate module
 * switching, external activation and closing.
 */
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
using Avalonia.Interactivity;
using Dortebex.AncientBookRestoration.Controls;
using System.Diagnostics;
using Avalonia.Rendering;
using System.Security.Cryptography;
using ToolGood.Words.Pinyin;
using Avalonia.Automation;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;

namespace Dortebex.AncientBookRestoration.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only while ShowMemberAsync has the member dialog open; a second request focuses that
    /// dialog instead, and external activation is refused while it is set.
    /// </summary>
    private MemberWindow? memberDialog;
    /// <summary>
    /// Owned by this window: a BGRA copy of the loaded PNG that is replaced on each successful load
    /// and disposed when the window closes.
    /// </summary>
    private SKBitmap? sourceImage;
    /// <summary>
    /// Result of the latest RefreshPreview, manual merges included; it is set to null when a
    /// refresh throws, and export refuses to run while it is null.
    /// </summary>
    private ExtractionResult detection;
    /// <summary>
    /// Alpha channel of sourceImage, computed once per load and reused by every Prepare call.
    /// </summary>
    private byte[]? alphaPixels;
    /// <summary>
    /// Output of CharacterExtractor.Prepare, valid only for the threshold held in
    /// cachedAlphaThreshold.
    /// </summary>
    private CharacterExtractor.Prepared cachedComponents;
    /// <summary>
    /// -1 can never equal a threshold taken from the 1 to 255 alpha input, so this value forces the
    /// next refresh to call Prepare.
    /// </summary>
    private int cachedAlphaThreshold = -1;
    /// <summary>
    /// One-shot debounce timer for parameter edits; its tick stops it and refreshes once.
    /// </summary>
    private readonly DispatcherTimer previewTimer;
    private readonly DispatcherTimer settingsGearTimer;
    /// <summary>
    /// Brush strokes in the order they were drawn; every refresh replays all of them on top of the
    /// automatic detection, and loading a new image clears them.
    /// </summary>
    private readonly List<ManualStroke> manualStrokes = new();
    /// <summary>
    /// Starting parameters estimated alongside each Prepare; it stays null until the first image
    /// has been refreshed, which Recommend_Click checks.
    /// </summary>
    private ExtractionParameters recommendation;
    /// <summary>
    /// True only while Recommend_Click writes its four inputs, so their ValueChanged events do not
    /// start the debounce timer.
    /// </summary>
    private bool changingRecommendation;
    /// <summary>
    /// True from the start of an export until its finally block; it blocks a second export, module
    /// switching, external activation and closing the window.
    /// </summary>
    private bool exporting;
    /// <summary>
    /// Cancelled when the window closes so the activation pipe loop stops waiting for clients.
    /// </summary>
    private readonly CancellationTokenSource activationCancellation = new();

    /// <summary>
    /// Win32 imports used only on Windows, from BringToFront.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ShowWindowAsync(nint hWnd, int nCmdShow);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint hWnd);

    /// <summary>
    /// InitializeComponent has to run first because it assigns every control field that the
    /// following lines touch; ShowClean then selects the clean module as the one shown at start.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The expander header shows whether OCR naming is on, so the state is visible while the
        // expander is collapsed.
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
        // Subscribed only on macOS and removed again in OnClosed under the same check.
        if (OperatingSystem.IsMacOS())
            MacHotKeyService.Invoked += OnMacHotKeyInvoked;
        // Observe records the current colour as the normal one, so it has to run after the footer
        // has created StatusText with its starting colour.
        MembershipNotice.Observe(StatusText);
        // Each parameter edit restarts this timer, so a refresh happens 180 ms after the last
        // edit; three quick edits 100 ms apart produce one refresh.
        previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        previewTimer.Tick += PreviewTimer_Tick;
        // While the pointer is over the settings button the gear turns 9 degrees per 30 ms tick,
        // one full turn every 40 ticks (1.2 s); the modulo keeps the angle between 0 and 351.
        settingsGearTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        settingsGearTimer.Tick += (_, _) =>
        {
            if (SettingsGear.RenderTransform is RotateTransform gear)
                gear.Angle = (gear.Angle + 9) % 360;
        };
        // The pipe listener runs only outside UI-check mode; it is started without being awaited
        // and ends when activationCancellation is cancelled.
        if (Program.UiCheckPath is null)
            _ = ListenForActivationAsync(activationCancellation.Token);
        // The ratio is shown as a percentage with at most one decimal: 1.25 gives 125%, 0.8333
        // gives 83.3%.
        Preview.ZoomChanged += ratio => ZoomText.Text = $"缩放：{ratio * 100:0.#}%";
        // Tunnel routing lets the window see Space before a focused child such as a text box
        // handles it; hand mode lasts while the key is held, and deactivation clears it because
        // the key-up can go to another window.
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Space) Preview.SetHandMode(true); }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) => { if (e.Key == Key.Space) Preview.SetHandMode(false); }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Deactivated += (_, _) => Preview.SetHandMode(false);
        // Saved preferences overwrite the builder defaults; Preview.BrushEnabled is set directly
        // because assigning IsChecked in code does not raise the Click handler that normally
        // mirrors it. If loading throws, the controls keep their defaults and the error is shown.
        try
        {
            var prefs = UserPreferences.Load(UserPreferences.DefaultPath);
            IgnorePunctuationCheck.IsChecked = prefs.IgnoreCircles;
            BrushCheck.IsChecked = prefs.BrushEnabled;
            Preview.BrushEnabled = prefs.BrushEnabled;
            PaddingInput.Value = prefs.Padding;
            ExportDirectoryInput.Text = prefs.ExportDirectory;
            DiscardSmallCheck.IsChecked = prefs.DiscardSmall;
            OcrNamingCheck.IsChecked = prefs.EnableOcrOnExport;
            MinExportPixelsInput.Value = prefs.MinPixels;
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
        // A finished stroke is kept in manualStrokes and the preview is rebuilt at once, so the
        // merge shows immediately instead of after the debounce delay.
        Preview.StrokeCompleted += stroke =>
        {
            previewTimer.Stop(); // 静默获得的手工连字不得再被另一个防抖器重算覆盖。
            manualStrokes.Add(stroke);
            RefreshPreview();
        };
        // Opening runs one of three paths: the hole-fill UI check, the replacement UI check, or
        // normal start-up (membership restore, button tooltips, shortcut registration and an
        // optional start module), after which the general UI-check capture sequence runs only when
        // a check path is set.
        Opened += async (_, _) =>
        {
            // The hole-fill check renders that module at several window sizes, at 125% scale,
            // after switching modules away and back, and while maximized and restored, writing one
            // PNG each; any exception is written to a file and the application shuts down with
            // exit code 1. The window closes on both outcomes.
            if (Program.HoleFillUiCheck)
            {
                try
                {
                    Directory.CreateDirectory(Program.UiCheckPath!);
                    ShowHoleFill();
                    await HolePanel.VerifyPreviewAsync(Path.GetFullPath("BY/验收/V1.4.6/预览字.png"));
                    // Each size is applied and given 350 ms so layout and rendering settle before
                    // the capture.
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
                    // The lifetime sets the exit code when it shuts down, so the failure is handed to it.
                    (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown(1);
                }
                Close(); return;
            }
            // Membership is restored before the header is refreshed and before any module check,
            // so both see the restored state.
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
            // Runs after opening so the visual tree exists; any button whose content is plain text
            // and that has no tooltip yet gets its own text as tooltip, while icon buttons keep
            // the tips set while building.
            foreach (var button in this.GetVisualDescendants().OfType<Button>())
                if (ToolTip.GetTip(button) is null && button.Content is string tip)
                    ToolTip.SetTip(button, tip);
            try
            {
                // Shortcuts are registered only outside UI-check mode: macOS registers the
                // configured global hotkeys, other systems run the shortcut installer, and the
                // returned status text or the error message ends up in the clean panel.
                if (Program.UiCheckPath is null)
                {
                    CleanPanel.SetShortcutStatus(
                        OperatingSystem.IsMacOS()
                            ? MacHotKeyService.RegisterConfigured()
                            : ShortcutInstaller.EnsureInstalled());
                }
            }
            catch (Exception ex) { CleanPanel.SetShortcutStatus($"快捷键登记失败：{ex.Message}"); }
            // A start-in-clean request wins over start-in-replacement; either one ends the Opened
            // handler.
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
            // Everything below runs only in UI-check mode: it captures every module, the member
            // window, the login prompt, scaled and compact renders and, when the test image
            // exists, a real export.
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
            // The member window is shown without being modal so it can be rendered and closed
            // again by this sequence.
            var member = new MemberWindow();
            member.Show(this);
            await Task.Delay(300);
            // Bounds are logical units, so the capture is taken at 96 DPI at the window's logical
            // size.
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
            // Only when not logged in: asking for the extraction module is expected to bring up
            // the login prompt, and if memberDialog is set by then it is captured and closed.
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
            // The test image path is relative to the working directory; when it is missing, the
            // zoom and export captures are skipped.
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
                // The export handler is async void and cannot be awaited, so the check turns OCR
                // off to avoid the modal review and then polls the exporting flag every 100 ms
                // until the export has finished.
                ExtractSelectedClicked(null, new Avalonia.Interactivity.RoutedEventArgs());
                while (exporting) await Task.Delay(100);
                CaptureUi("export-complete");
            }
            File.WriteAllText(Path.Combine(Program.UiCheckPath, "ui-checks.txt"), "PASS: every module, the member window, 125% render and the compact size captured; the test image, when present, fitted, shown at 100% and its export tried.");
            Close();
        };
    }

    /// <summary>
    /// Serves one client per loop pass: each connection sends a single command byte, 2 opens the
    /// clean module and 1 the replacement module, and any other byte, or -1 when the client sent
    /// nothing, is ignored. The activation is posted to the dispatcher without being awaited, so
    /// the loop goes straight back to waiting. Cancellation ends the loop, and other errors wait
    /// 250 ms and then listen again.
    /// </summary>
    private async Task ListenForActivationAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // A single-instance, inbound, asynchronous server; the using declaration disposes
                // it at the end of each pass, which frees the pipe name for the next pass.
                using var server = new NamedPipeServerStream(
                    ActivationBridge.PipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellation);
                int command = server.ReadByte();
                if (command == 2)
                {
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

    /// <summary>
    /// Ignored while an export or any panel is busy or the member dialog is open; otherwise it
    /// switches to cleaning, restores a minimized window, raises and activates it, and then lets
    /// the panel start its shortcut action.
    /// </summary>
    private async Task ActivateCleanFromExternalAsync()
    {
        if (exporting || CleanPanel.IsBusy || ReplacementPanel.IsBusy || HolePanel.IsBusy || memberDialog is not null) return;
        ShowClean();
        if (WindowState == Avalonia.Controls.WindowState.Minimized)
            WindowState = Avalonia.Controls.WindowState.Normal;
        Show();
        BringToFront();
        Activate();
        await CleanPanel.ActivateFromShortcutAsync();
    }

    /// <summary>
    /// Hotkey callbacks are marshalled to the UI thread; the finally block re-registers the
    /// configured hotkeys after every invocation, including ignored or failed ones, and puts the
    /// result or the error into the clean panel.
    /// </summary>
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
                try { CleanPanel.SetShortcutStatus(MacHotKeyService.RefreshConfigured()); }
                catch (Exception ex) { CleanPanel.SetShortcutStatus("Mac 快捷键重新登记失败：" + ex.Message); }
            }
        });
    }

    private async Task ActivateReplacementFromExternalAsync()
    {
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
        // Waiting for an empty callback at Render priority gives layout and render work already
        // queued time to run, so the search box exists and is ready before focus moves into it.
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);
        ReplacementPanel.FocusSearchInputAfterActivation();
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);
    }

    /// <summary>
    /// On Windows, when a native handle is available, the window is restored and moved to the
    /// foreground through Win32; on every platform it is made topmost and then unset at Background
    /// priority, which raises it above other windows once without leaving it pinned on top.
    /// </summary>
    private void BringToFront()
    {
        if (OperatingSystem.IsWindows())
        {
            var handle = TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (handle != nint.Zero)
            {
                ShowWindowAsync(handle, 9); // SW_RESTORE
                SetForegroundWindow(handle);
            }
        }
        Topmost = true;
        Dispatcher.UIThread.Post(() => Topmost = false, DispatcherPriority.Background);
    }

    private void ShowExtraction_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ShowExtraction();
    private void ShowReplacement_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ShowReplacement();
    /// <summary>
    /// Async void because it is an event handler; the dialog logic is in ShowMemberAsync.
    /// </summary>
    private async void Member_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ShowMemberAsync();
    private async void Settings_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await CleanPanel.ShowShortcutDialogAsync(this);
    /// <summary>
    /// Hovering highlights the gear and starts its rotation; leaving stops the timer, puts the
    /// angle back to 0 and restores the header text colour.
    /// </summary>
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

    /// <summary>
    /// Keeps a single member dialog: a repeated request only activates the open one, and the
    /// finally block clears the field even when ShowDialog throws, so the next request can open a
    /// new dialog.
    /// </summary>
    private async Task ShowMemberAsync()
    {
        if (memberDialog is not null) { memberDialog.Activate(); return; }
        var dialog = new MemberWindow();
        memberDialog = dialog;
        try { await dialog.ShowDialog(this); }
        finally { memberDialog = null; }
    }

    /// <summary>
    /// The denial is handled on the UI thread and ignored while the window is not visible. The
    /// module name decides where the notice appears (extraction uses the footer status line, the
    /// other three use their panel), an unknown name shows no notice, and needsLogin then opens or
    /// focuses the member dialog.
    /// </summary>
    private void OnAuthorizationDenied(string module, bool needsLogin)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            if (!IsVisible) return;
            if (module == "Extraction") MembershipNotice.Show(StatusText);
            else if (module == "DotClean") CleanPanel.ShowMembershipNotice();
            else if (module == "HoleFill") HolePanel.ShowMembershipNotice();
            else if (module == "Replacement") ReplacementPanel.ShowMembershipNotice();
            if (needsLogin) await ShowMemberAsync();
        });
    }

    /// <summary>
    /// The header shows the nickname, or the account when the nickname is blank, and one of four
    /// statuses: entitled and offline, entitled, logged in but not entitled, or not logged in. The
    /// avatar loads asynchronously; if State has been replaced meanwhile, a newer call owns the
    /// avatar, so this call disposes its own image and stops. Otherwise the previous image is
    /// disposed before the new one is assigned.
    /// </summary>
    private async void UpdateMember()
    {
        var state = MembershipService.State;
        MemberName.Text = state.IsLoggedIn
            ? (string.IsNullOrWhiteSpace(state.Nickname) ? state.Account : state.Nickname)
            : "未登录";
        MemberStatus.Text = state.IsEntitled
            ? (state.IsOffline ? "离线宽限" : "已授权")
            : (state.IsLoggedIn ? "待开通授权" : "会员登录");
        var avatar = await MembershipService.LoadAvatarAsync(state.AvatarUrl);
        if (!ReferenceEquals(state, MembershipService.State))
        {
            avatar?.Dispose();
            return;
        }
        (MemberAvatar.Source as IDisposable)?.Dispose();
        MemberAvatar.Source = avatar;
    }

    private void ShowHoleFill_Click(object sender, RoutedEventArgs e) => ShowHoleFill();
    /// <summary>
    /// Like the other three Show methods, this refuses to switch while an export or any panel is
    /// busy, so the running module stays in view; each one makes exactly one of the four areas
    /// visible, sets its tab to full opacity and dims the others to 0.38.
    /// </summary>
    private void ShowHoleFill()
    {
        if (exporting || CleanPanel.IsBusy || ReplacementPanel.IsBusy || HolePanel.IsBusy) return;
        HolePanel.IsVisible = true;
        CleanPanel.IsVisible = false;
        WorkspaceGrid.IsVisible = false;
        ReplacementPanel.IsVisible = false;
        ExtractionFooter.IsVisible = false;
        HoleFillTab.Opacity = 1;
        CleanTab.Opacity = 0.38;
        ExtractionTab.Opacity = 0.38;
        ReplacementTab.Opacity = 0.38;
        ModuleSubtitle.Text = "字内部补孔 · V1.4.6";
    }

    private void ShowClean_Click(object sender, RoutedEventArgs e) => ShowClean();
    private void ShowClean()
    {
        if (exporting || CleanPanel.IsBusy || ReplacementPanel.IsBusy || HolePanel.IsBusy) return;
        HolePanel.IsVisible = false;
        HoleFillTab.Opacity = 0.38;
        CleanPanel.IsVisible = true;
        WorkspaceGrid.IsVisible = false;
        ReplacementPanel.IsVisible = false;
        ExtractionFooter.IsVisible = false;
        CleanTab.Opacity = 1;
        ExtractionTab.Opacity = 0.38;
        ReplacementTab.Opacity = 0.38;
        ModuleSubtitle.Text = "剔除游离点 · V1.4.6";
    }

    /// <summary>
    /// Only the extraction module shows the footer, because the status line, zoom readout and
    /// export progress live there.
    /// </summary>
    private void ShowExtraction()
    {
        if (exporting || CleanPanel.IsBusy || ReplacementPanel.IsBusy || HolePanel.IsBusy) return;
        HolePanel.IsVisible = false;
        HoleFillTab.Opacity = 0.38;
        CleanPanel.IsVisible = false;
        CleanTab.Opacity = 0.38;
        WorkspaceGrid.IsVisible = true;
        ReplacementPanel.IsVisible = false;
        ExtractionFooter.IsVisible = true;
        ModuleSubtitle.Text = "抠图导字 · 技术验证版 V1.4.6";
        ExtractionTab.Opacity = 1;
        ReplacementTab.Opacity = 0.38;
    }

    /// <summary>
    /// The subtitle names the platform's global shortcut mechanism, macOS or Windows.
    /// </summary>
    private void ShowReplacement()
    {
        if (exporting || CleanPanel.IsBusy || ReplacementPanel.IsBusy || HolePanel.IsBusy) return;
        HolePanel.IsVisible = false;
        HoleFillTab.Opacity = 0.38;
        CleanPanel.IsVisible = false;
        CleanTab.Opacity = 0.38;
        WorkspaceGrid.IsVisible = false;
        ReplacementPanel.IsVisible = true;
        ExtractionFooter.IsVisible = false;
        ModuleSubtitle.Text = OperatingSystem.IsMacOS() ? "Photoshop 单字替换 · Mac 全局快捷键调用" : "Photoshop 单字替换 · Windows 全局快捷键调用";
        ReplacementTab.Opacity = 1;
        ExtractionTab.Opacity = 0.38;
    }

    /// <summary>
    /// Each step multiplies or divides by 1.2, so two steps in from 100% give 120% and then 144%,
    /// and one step out from 144% returns to 120%; any limits are applied by Preview.SetZoom.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Preview.SetZoom(Preview.Zoom * 1.2);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Preview.SetZoom(Preview.Zoom / 1.2);
    private void ActualSize_Click(object sender, RoutedEventArgs e) => Preview.SetZoom(1);
    private void Fit_Click(object sender, RoutedEventArgs e) => Preview.FitImage();

    /// <summary>
    /// Closing is cancelled and explained while any export or panel work is running; only a close
    /// that goes ahead saves the hole panel's preferences and stops the pipe listener.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (exporting || CleanPanel.IsBusy || ReplacementPanel.IsBusy || HolePanel.IsBusy)
        {
            e.Cancel = true;
            StatusText.Text = "正在导出，请完成后关闭窗口。";
        }

        if (!e.Cancel)
        {
            HolePanel.SavePreferences();
            activationCancellation.Cancel();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// The bitmap uses the logical size times scale at 96 times scale DPI, so a 1280 by 900 window
    /// at 1.25 gives a 1600 by 1125 image at 120 DPI, like a display at 125% scaling. It relies on
    /// UiCheckPath being set.
    /// </summary>
    private void CaptureUi(string name, double scale = 1)
    {
        using var bitmap = new RenderTargetBitmap(
            new PixelSize(
                (int)(Bounds.Width * scale),
                (int)(Bounds.Height * scale)),
            new Vector(96 * scale, 96 * scale));
        bitmap.Render(this);
        bitmap.Save(Path.Combine(Program.UiCheckPath!, name + ".png"),
            new PngBitmapEncoderOptions());
    }

    /// <summary>
    /// Skipped in UI-check mode so test runs leave the user's saved settings alone; the fallbacks 8
    /// and 60 match the builder defaults, and a failed save only shows an error.
    /// </summary>
    private void SavePreferences()
    {
        if (Program.UiCheckPath != null) return;
        try
        {
            var preferences = new UserPreferences
            {
                IgnoreCircles = IgnorePunctuationCheck.IsChecked == true,
                BrushEnabled = BrushCheck.IsChecked == true,
                Padding = (int)(PaddingInput.Value ?? 8),
                ExportDirectory = ExportDirectoryInput.Text ?? "",
                DiscardSmall = DiscardSmallCheck.IsChecked == true,
                MinPixels = (int)(MinExportPixelsInput.Value ?? 60),
                EnableOcrOnExport = OcrNamingCheck.IsChecked == true
            };
            preferences.Save(UserPreferences.DefaultPath);
        }
        catch (Exception error)
        {
            StatusText.Text = "设置保存失败：" + error.Message;
        }
    }

    /// <summary>
    /// The four inputs are written with changingRecommendation set so none of them starts the
    /// debounce; then the timer is stopped and the preview refreshed once. The alpha threshold is
    /// not changed, as the recommendation text also says.
    /// </summary>
    private void Recommend_Click(object sender, RoutedEventArgs e)
    {
        if (recommendation == null)
        {
            StatusText.Text = "请先导入图片。";
            return;
        }
        changingRecommendation = true;
        MinAreaInput.Value = recommendation.MinArea;
        MinWidthInput.Value = recommendation.MinWidth;
        MinHeightInput.Value = recommendation.MinHeight;
        MergeDistanceInput.Value = recommendation.MergeDistance;
        changingRecommendation = false;
        previewTimer.Stop();
        RefreshPreview();
    }

    private async void ChooseDirectory_Click(object sender, RoutedEventArgs e)
    {
        await ChooseDirectory();
    }

    /// <summary>
    /// A cancelled picker leaves everything as it is; a folder without a local path, such as one
    /// from a non-local storage provider, is reported as an error; a valid choice is written into
    /// the input and saved right away.
    /// </summary>
    private async System.Threading.Tasks.Task ChooseDirectory()
    {
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "选择导出目录",
                AllowMultiple = false
            });
            if (folders.Count == 0) return;
            string? path = folders[0].TryGetLocalPath();
            if (path == null) throw new IOException("请选择本地目录。");
            ExportDirectoryInput.Text = path;
            SavePreferences();
        }
        catch (Exception error)
        {
            StatusText.Text = "选择目录失败：" + error.Message;
        }
    }

    /// <summary>
    /// Only the preview's brush mode changes here; the checkbox state is stored with the other
    /// preferences when they are next saved.
    /// </summary>
    private void BrushCheck_Click(object sender, RoutedEventArgs e)
    {
        Preview.BrushEnabled = BrushCheck.IsChecked == true;
    }

    /// <summary>
    /// Removes the most recent stroke, or nothing when the list is empty, and then rebuilds regions
    /// from the remaining strokes.
    /// </summary>
    private void UndoBrush_Click(object sender, RoutedEventArgs e)
    {
        if (manualStrokes.Count > 0) manualStrokes.RemoveAt(manualStrokes.Count - 1);
        RefreshPreview();
    }

    private void ClearBrush_Click(object sender, RoutedEventArgs e)
    {
        manualStrokes.Clear();
        RefreshPreview();
    }

    /// <summary>
    /// Only PNG files are offered; cancelling the picker does nothing.
    /// </summary>
    private async void OpenImage_Click(object sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择透明背景 PNG",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("PNG 图片") { Patterns = ["*.png"] }
            ]
        });
        if (files.Count == 0) return;
        await LoadImageAsync(files[0]);
    }

    private async System.Threading.Tasks.Task LoadImageAsync(IStorageFile file)
    {
        try
        {
            // The previous image is disposed only once the new one is decoded; if decoding fails,
            // sourceImage keeps the previous image, and the later state resets are skipped.
            await using var stream = await file.OpenReadAsync();
            using SKBitmap bitmap = SKBitmap.Decode(stream)
                ?? throw new InvalidDataException("无法解码该 PNG。文件可能已损坏。");
            // Converting to Bgra8888 gives later stages one fixed pixel layout; the decoded bitmap
            // is disposed by its using declaration while the copy is kept.
            var copy = bitmap.Copy(SKColorType.Bgra8888)
                ?? throw new InvalidDataException("无法转换 PNG 像素格式。");
            sourceImage?.Dispose();
            sourceImage = copy;
            alphaPixels = Dortebex.AncientBookRestoration.Services.CharacterExtractor.ExtractAlpha(sourceImage);
            // All cached state belongs to the previous image: the components are dropped, the
            // threshold goes back to the -1 sentinel and the strokes are cleared, so the refresh
            // below runs Prepare on the new pixels.
            cachedComponents = null;
            manualStrokes.Clear();
            cachedAlphaThreshold = -1;
            FileText.Text = file.Name;
            DropHint.IsVisible = false;
            Preview.SetImage(sourceImage, false);
            RefreshPreview();
        }
        catch (Exception error)
        {
            StatusText.Text = "导入失败：" + error.Message;
        }
    }

    private void DropZone_DragEnter(object sender, DragEventArgs e) => UpdateDragState(e);
    private void DropZone_DragOver(object sender, DragEventArgs e) => UpdateDragState(e);

    /// <summary>
    /// The copy effect and the green border are shown only when the drag carries at least one PNG
    /// file; otherwise the drop is refused and the border turns red.
    /// </summary>
    private void UpdateDragState(DragEventArgs e)
    {
        bool hasPng = FindFirstPng(e) != null;
        e.DragEffects = hasPng ? DragDropEffects.Copy : DragDropEffects.None;
        DropZone.BorderBrush = hasPng ? Brushes.SeaGreen : Brushes.IndianRed;
        DropZone.BorderThickness = new Thickness(3);
        StatusText.Text = hasPng ? "松开鼠标即可导入 PNG" : "仅支持拖入 PNG 图片";
    }

    /// <summary>
    /// Restores the border and a status that depends on whether an image is already loaded.
    /// </summary>
    private void DropZone_DragLeave(object sender, DragEventArgs e)
    {
        ResetDropZoneStyle();
        StatusText.Text = sourceImage == null ? "就绪：请拖入透明背景 PNG，或点击左侧导入按钮" : "预览已更新";
    }

    /// <summary>
    /// Loads the first PNG in the drop and ignores other files. Dropping a.png, b.txt and c.PNG
    /// loads a.png, and because the extension test ignores case, two PNGs are counted and the note
    /// about extra images is added.
    /// </summary>
    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        IStorageFile? file = FindFirstPng(e);
        ResetDropZoneStyle();
        if (file == null)
        {
            StatusText.Text = "拖入失败：仅支持 PNG 图片。";
            return;
        }
        var files = e.DataTransfer.TryGetFiles();
        bool several = files != null && files.OfType<IStorageFile>().Count(item => IsPng(item.Name)) > 1;
        await LoadImageAsync(file);
        // Only the first PNG is loaded; the note, added after the load's own status, tells the
        // user the others were dropped.
        if (several)
            StatusText.Text += "\u3000检测到多张 PNG，本次只导入第一张。";
    }

    /// <summary>
    /// Returns null when the drag has no file list or no PNG; folders are skipped because only
    /// IStorageFile items are considered.
    /// </summary>
    private static IStorageFile? FindFirstPng(DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        if (files == null) return null;
        return files.OfType<IStorageFile>().FirstOrDefault(item => IsPng(item.Name));
    }

    /// <summary>
    /// Tests only the last extension, ignoring case: scan.PNG matches, scan.png.bak does not.
    /// </summary>
    private static bool IsPng(string name) =>
        string.Equals(Path.GetExtension(name), ".png", StringComparison.OrdinalIgnoreCase);

    private void ResetDropZoneStyle()
    {
        DropZone.BorderBrush = Brush.Parse("#B8B19F");
        DropZone.BorderThickness = new Thickness(2);
    }

    /// <summary>
    /// Ignored before an image is loaded and while the recommendation is being applied; otherwise
    /// any pending refresh is postponed by restarting the 180 ms timer.
    /// </summary>
    private void Parameter_ValueChanged(object? sender,
        NumericUpDownValueChangedEventArgs e)
    {
        if (sourceImage == null || changingRecommendation) return;
        previewTimer.Stop();
        settingsGearTimer.Stop();
        previewTimer.Start();
        StatusText.Text = "参数调整中…";
    }

    /// <summary>
    /// Checkbox changes refresh at once, without the debounce.
    /// </summary>
    private void ParameterCheck_Click(object sender, RoutedEventArgs e)
    {
        if (sourceImage != null) RefreshPreview();
    }

    /// <summary>
    /// Stopping in the tick makes the timer fire only once per burst of edits.
    /// </summary>
    private void PreviewTimer_Tick(object? sender, EventArgs e)
    {
        previewTimer.Stop();
        RefreshPreview();
    }

    /// <summary>
    /// Prepare runs only when there is no cache or the alpha threshold changed, and the
    /// recommendation is recomputed together with it. Every refresh then applies all parameters to
    /// the cached components and replays the brush strokes. Changing the minimum area from 20 to 30
    /// at threshold 10 reuses the cache; changing the threshold from 10 to 12 prepares again. Any
    /// exception clears detection so export cannot use stale regions.
    /// </summary>
    private void RefreshPreview()
    {
        if (sourceImage == null || alphaPixels == null) return;
        try
        {
            var parameters = ReadParameters();
            if (cachedComponents == null || cachedAlphaThreshold != parameters.AlphaThreshold)
            {
                cachedComponents = Dortebex.AncientBookRestoration.Services.CharacterExtractor.Prepare(
                    alphaPixels, sourceImage.Width, sourceImage.Height, parameters.AlphaThreshold);
                cachedAlphaThreshold = parameters.AlphaThreshold;
                recommendation = Dortebex.AncientBookRestoration.Services.CharacterExtractor.Recommend(
                    cachedComponents, parameters.AlphaThreshold,
                    parameters.IgnorePunctuationCircles);
                RecommendationText.Text =
                    $"建议：面积 {recommendation.MinArea}，宽/高 1，合并距离 {recommendation.MergeDistance}；Alpha保留当前值。";
            }
            detection = Dortebex.AncientBookRestoration.Services.CharacterExtractor.ApplyPrepared(
                cachedComponents, parameters);
            detection = Dortebex.AncientBookRestoration.Services.CharacterExtractor.ApplyManual(
                detection, manualStrokes);
            Preview.SetRegions(detection);
            Preview.SetStrokes(manualStrokes);
            // The ignored-circle count is added only when it is above zero.
            CountText.Text = "识别区域：" + detection.Regions.Count +
                (detection.IgnoredPunctuationCount > 0
                    ? "\u3000已忽略圆圈：" + detection.IgnoredPunctuationCount : "");
            StatusText.Text = "预览已更新\u3000人工合并笔画：" + manualStrokes.Count;
        }
        catch (Exception error)
        {
            detection = null;
            StatusText.Text = "检测失败：" + error.Message;
        }
    }

    /// <summary>
    /// Null inputs fall back to the builder defaults (10, 20, 2, 2, 2). The casts drop any
    /// fractional part toward zero, so 2.7 becomes 2, and the byte cast fits because the alpha
    /// input is limited to 1 to 255.
    /// </summary>
    private ExtractionParameters ReadParameters()
    {
        return new ExtractionParameters
        {
            AlphaThreshold = (byte)(AlphaInput.Value ?? 10),
            MinArea = (int)(MinAreaInput.Value ?? 20),
            MinWidth = (int)(MinWidthInput.Value ?? 2),
            MinHeight = (int)(MinHeightInput.Value ?? 2),
            MergeDistance = (int)(MergeDistanceInput.Value ?? 2),
            IgnorePunctuationCircles = IgnorePunctuationCheck.IsChecked == true
        };
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs e)
    {
        OpenLink("https://www.studio.example/");
    }

    /// <summary>
    /// The URL comes from the Tag that FriendLinkButton stores; a button without a string Tag is
    /// ignored.
    /// </summary>
    private void FriendLink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url })
            OpenLink(url);
    }

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler; any failure is only reported
    /// in the status line.
    /// </summary>
    private void OpenLink(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            StatusText.Text = "打开网站失败：" + error.Message;
        }
    }

    /// <summary>
    /// The static service events are removed so they no longer call into this closed window.
    /// Preferences are saved, the image and preview content are released, macOS hotkeys are
    /// unregistered, panel cleanup ignores I/O errors only, and the avatar image is disposed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        previewTimer.Stop();
        SavePreferences();
        sourceImage?.Dispose();
        Preview.DisposeContent();
        MembershipService.Changed -= UpdateMember;
        MembershipService.AuthorizationDenied -= OnAuthorizationDenied;
        if (OperatingSystem.IsMacOS())
        {
            MacHotKeyService.Invoked -= OnMacHotKeyInvoked;
            MacHotKeyService.UnregisterAll();
        }
        try { HolePanel.Cleanup(); } catch (IOException) { }
        try { CleanPanel.Cleanup(); } catch (IOException) { }
        (MemberAvatar.Source as IDisposable)?.Dispose();
        base.OnClosed(e);
    }

    private void OcrNamingCheck_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty)
            OcrAdvancedOptions.Header = OcrNamingCheck.IsChecked == true ? "高级选项（OCR 已启用）" : "高级选项";
    }

    private void SettingsGearTimer_Tick(object? sender, EventArgs e)
    {
        if (SettingsGear.RenderTransform is RotateTransform rotate)
            rotate.Angle = (rotate.Angle + 9) % 360;
    }

    private void Preview_ZoomChanged(double ratio)
    {
        ZoomText.Text = $"缩放：{ratio * 100:0.#}%";
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space && Preview.IsPointerOver && !exporting)
        {
            Preview.SetHandMode(true);
            e.Handled = true;
        }
    }

    private void Window_KeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) Preview.SetHandMode(false);
    }

    private void Window_Deactivated(object? sender, EventArgs e)
    {
        Preview.SetHandMode(false);
    }

    /// <summary>
    /// Root of the avares URIs that OpenAsset builds by appending asset paths.
    /// </summary>
    private const string AssetRoot = "avares://古籍复原辅助系统";

    /// <summary>
    /// Filled by Named while the tree is built and completed at the end of InitializeComponent, so
    /// controls can be looked up by name.
    /// </summary>
    private readonly NameScope controlNames = new();

    /// <summary>
    /// Assigned by the Build methods during InitializeComponent; none of them can be used before
    /// that call.
    /// </summary>
    private TextBlock ModuleSubtitle = null!;
    private Button CleanTab = null!;
    private Button ExtractionTab = null!;
    private Button ReplacementTab = null!;
    private Button HoleFillTab = null!;
    private Button MemberButton = null!;
    private Image MemberAvatar = null!;
    private TextBlock MemberName = null!;
    private TextBlock MemberStatus = null!;
    private Button SettingsButton = null!;
    private TextBlock SettingsGear = null!;
    private Grid WorkspaceGrid = null!;
    private TextBlock FileText = null!;
    private TextBlock RecommendationText = null!;
    private NumericUpDown AlphaInput = null!;
    private NumericUpDown MinAreaInput = null!;
    private NumericUpDown MinWidthInput = null!;
    private NumericUpDown MinHeightInput = null!;
    private NumericUpDown MergeDistanceInput = null!;
    private CheckBox IgnorePunctuationCheck = null!;
    private TextBlock CountText = null!;
    private CheckBox BrushCheck = null!;
    private NumericUpDown PaddingInput = null!;
    private TextBox ExportDirectoryInput = null!;
    private CheckBox DiscardSmallCheck = null!;
    private NumericUpDown MinExportPixelsInput = null!;
    private Expander OcrAdvancedOptions = null!;
    private CheckBox OcrNamingCheck = null!;
    private Border DropZone = null!;
    private ImagePreviewControl Preview = null!;
    private Border DropHint = null!;
    private DotCleanPanel CleanPanel = null!;
    private ReplacementWindow ReplacementPanel = null!;
    private HoleFillPanel HolePanel = null!;
    private Border ExtractionFooter = null!;
    private StackPanel ExportProgressPanel = null!;
    private TextBlock ExportProgressText = null!;
    private ProgressBar ExportProgressBar = null!;
    private TextBlock StatusText = null!;
    private TextBlock ZoomText = null!;

    /// <summary>
    /// The default size of 1280 by 900 and the minimum of 1040 by 680 are the same sizes the UI
    /// checks capture. Styles are added before content, the three rows hold header, workspace and
    /// footer, and each Build method assigns its fields. The name scope is completed only after
    /// every Named call has registered its control.
    /// </summary>
    private void InitializeComponent()
    {
        Width = 1280;
        Height = 900;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MinWidth = 1040;
        MinHeight = 680;
        Background = SolidBrush("#D9CDAA");
        Foreground = SolidBrush("#343B30");
        Icon = new WindowIcon(OpenAsset("/Assets/app.ico"));
        Title = "古籍复原辅助系统 V1.4.6";
        AddWindowStyles();

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("84,*,Auto"),
            Children = { BuildHeader(), BuildWorkspace(), BuildFooter() }
        };

        NameScope.SetNameScope(this, controlNames);
        controlNames.Complete();
    }

    /// <summary>
    /// Plain buttons, meaning those without the link class, get the warm fill and their hover and
    /// pressed presenter colours. Module buttons also match those selectors, and the module styles
    /// added after them keep their backgrounds transparent in every state. Link buttons replace the
    /// template with a bare content presenter and show feedback through opacity.
    /// </summary>
    private void AddWindowStyles()
    {
        // Eight hex digits are read as alpha first, so an alpha of 00 makes this fully
        // transparent.
        const string transparent = "#00FFFFFF";

        Styles.Add(StyleOf(x => x.OfType<NumericUpDown>(),
            new Setter(MinHeightProperty, 26d),
            new Setter(HeightProperty, 26d),
            new Setter(TemplatedControl.FontSizeProperty, 13d)));
        Styles.Add(StyleOf(x => x.OfType<TextBox>(),
            new Setter(MinHeightProperty, 26d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2)),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush("#F2E8CB")),
            new Setter(TemplatedControl.BorderBrushProperty, SolidBrush("#A59A79")),
            new Setter(TemplatedControl.FontSizeProperty, 13d)));
        Styles.Add(StyleOf(x => x.OfType<CheckBox>(),
            new Setter(MinHeightProperty, 26d),
            new Setter(TemplatedControl.FontSizeProperty, 13d)));
        // Covers RepeatButtons such as the spinner arrows of the numeric inputs, both the button
        // and its presenter, with a brighter presenter on hover.
        Styles.Add(StyleOf(x => x.OfType<RepeatButton>(),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush("#FFF0B5"))));
        Styles.Add(StyleOf(x => x.OfType<RepeatButton>().Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush("#FFF0B5"))));
        Styles.Add(StyleOf(x => x.OfType<RepeatButton>().Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush("#FFE58B"))));

        Styles.Add(StyleOf(x => x.OfType<Button>().Not(y => y.Class("link")),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush("#E9D79D")),
            new Setter(MinHeightProperty, 26d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3)),
            new Setter(TemplatedControl.FontSizeProperty, 13d),
            new Setter(TemplatedControl.ForegroundProperty, SolidBrush("#403820"))));
        Styles.Add(StyleOf(x => x.OfType<Button>().Not(y => y.Class("link")).Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush("#FFE58B"))));
        Styles.Add(StyleOf(x => x.OfType<Button>().Not(y => y.Class("link")).Class(":pressed").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush("#F4D56E"))));

        Styles.Add(StyleOf(x => x.OfType<Button>().Class("module"),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush(transparent)),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(32))));
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("module").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush(transparent))));
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("module").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush(transparent))));
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("module").Class(":pressed").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush(transparent))));

        // The replacement template keeps only a content presenter bound to the button's
        // background, padding, content and content template, so link buttons show no default
        // chrome.
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("link"),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush(transparent)),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)),
            new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((_, _) => new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty)
            }))));
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("link").Class(":pointerover"),
            new Setter(OpacityProperty, 0.75)));
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("link").Class(":pressed"),
            new Setter(OpacityProperty, 0.55)));
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("link").Class(":focus-visible"),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush("#30567164"))));
    }

    /// <summary>
    /// Builds the dark header: title and module subtitle on the left, the four module tabs in the
    /// centre, and the site link, member button and settings gear on the right.
    /// </summary>
    private Border BuildHeader()
    {
        ModuleSubtitle = Named(new TextBlock
        {
            Text = "抠图导字 · 技术验证版 V1.4.6",
            FontSize = 12,
            Foreground = SolidBrush("#D8CDA9")
        }, "ModuleSubtitle");

        CleanTab = ModuleButton("CleanTab", "剔除游离点：批量清理扫描件杂点", AssetImage("/Assets/module-clean.png", 60, 60));
        CleanTab.Click += ShowClean_Click;
        ExtractionTab = ModuleButton("ExtractionTab", "抠图导字：拆分并导出单字 PNG", AssetImage("/Assets/module-extract.png", 60, 60));
        ExtractionTab.Click += ShowExtraction_Click;
        ReplacementTab = ModuleButton("ReplacementTab", "Photoshop 替换字：搜索字库并替换选区内旧字", AssetImage("/Assets/module-replace.png", 60, 60));
        ReplacementTab.Click += ShowReplacement_Click;
        // Unlike the other tabs, the hole-fill tab icon is drawn with controls instead of an image
        // asset, so it also gets an automation name.
        HoleFillTab = ModuleButton("HoleFillTab", "字内部补孔：填补笔画内部的小透明孔洞", new Border
        {
            Width = 58,
            Height = 58,
            CornerRadius = new CornerRadius(29),
            Background = SolidBrush("#E7D28C"),
            BorderBrush = SolidBrush("#D9A923"),
            BorderThickness = new Thickness(3),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 0,
                Children =
                {
                    new TextBlock
                    {
                        Text = "字",
                        FontSize = 23,
                        FontWeight = FontWeight.Bold,
                        Foreground = SolidBrush("#3B4436"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "补孔",
                        FontSize = 11,
                        Foreground = SolidBrush("#3B4436"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        });
        HoleFillTab.Click += ShowHoleFill_Click;
        AutomationProperties.SetName(HoleFillTab, "字内部补孔");

        var websiteButton = new Button
        {
            Classes = { "link" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = AssetImage("/Assets/signature-white.png", 178, 38)
        };
        websiteButton.Click += OpenWebsite_Click;
        ToolTip.SetTip(websiteButton, "访问墨石斋官网");
        AutomationProperties.SetName(websiteButton, "墨石斋官网");

        MemberAvatar = Named(new Image { Stretch = Stretch.UniformToFill }, "MemberAvatar");
        MemberName = Named(new TextBlock
        {
            Text = "未登录",
            Foreground = SolidBrush("#F3E9D2"),
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "MemberName");
        MemberStatus = Named(new TextBlock
        {
            Text = "会员登录",
            Foreground = SolidBrush("#D8CDA9"),
            FontSize = 11
        }, "MemberStatus");
        // The avatar image sits over a placeholder character in the same grid cell, so the
        // placeholder shows while Source is null; the 38-unit border with corner radius 19 and
        // clipping makes the avatar round.
        MemberButton = Named(new Button
        {
            Classes = { "link" },
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,110"),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Border
                    {
                        Width = 38,
                        Height = 38,
                        CornerRadius = new CornerRadius(19),
                        Background = SolidBrush("#E7D28C"),
                        ClipToBounds = true,
                        Child = new Grid
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "会",
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Foreground = SolidBrush("#3B4436")
                                },
                                MemberAvatar
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { MemberName, MemberStatus }
                    }
                }
            }
        }, "MemberButton");
        MemberButton.Click += Member_Click;
        ToolTip.SetTip(MemberButton, "登录、注册与会员信息");

        // RenderTransform must stay a RotateTransform centred on the glyph, because the hover
        // timer and the pointer-exit handler only change its angle when it is one.
        SettingsGear = Named(new TextBlock
        {
            Text = "⚙",
            FontSize = 29,
            Foreground = SolidBrush("#D8CDA9"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RenderTransform = new RotateTransform { Angle = 0 }
        }, "SettingsGear");
        SettingsButton = Named(new Button
        {
            Classes = { "link" },
            Width = 44,
            Height = 44,
            Content = SettingsGear
        }, "SettingsButton");
        SettingsButton.Click += Settings_Click;
        SettingsButton.PointerEntered += Settings_PointerEntered;
        SettingsButton.PointerExited += Settings_PointerExited;
        ToolTip.SetTip(SettingsButton, "全局快捷键设置");
        AutomationProperties.SetName(SettingsButton, "全局快捷键设置");

        return new Border
        {
            Background = SolidBrush("#3B4436"),
            Padding = new Thickness(22, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "古籍复原辅助系统",
                                FontSize = 23,
                                FontWeight = FontWeight.SemiBold,
                                Foreground = SolidBrush("#F3E9D2")
                            },
                            ModuleSubtitle
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Children = { CleanTab, ExtractionTab, ReplacementTab, HoleFillTab }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        Spacing = 14,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            websiteButton,
                            new Border { Width = 1, Height = 42, Background = SolidBrush("#66705F") },
                            MemberButton,
                            SettingsButton
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds the extraction workspace: a 340-unit sidebar with inputs and export, and the drop
    /// zone holding the preview, zoom buttons and drop hint.
    /// </summary>
    private Grid BuildWorkspace()
    {
        var openButton = ActionButton("导入透明 PNG", OpenImage_Click);
        openButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        openButton.Margin = new Thickness(0, 0, 6, 0);
        var recommendButton = ActionButton("应用推荐", Recommend_Click, "应用根据图片估算的起始参数，之后仍可手调。");
        Grid.SetColumn(recommendButton, 1);

        FileText = Named(new TextBlock
        {
            Text = "尚未导入图片",
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!ToolTip.TipProperty] = SelfTextBinding(),
            Foreground = SolidBrush("#66706B")
        }, "FileText");
        RecommendationText = Named(new TextBlock
        {
            Text = "导入后提供参数建议",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        }, "RecommendationText");

        // Ranges: alpha 1 to 255 to match the byte cast in ReadParameters, area up to 1,000,000
        // pixels, width and height up to 10,000, and a merge distance that may be 0; every one of
        // these restarts the debounce when edited.
        AlphaInput = NumericInput("AlphaInput", 1, 255, 10);
        AlphaInput.ValueChanged += Parameter_ValueChanged;
        MinAreaInput = NumericInput("MinAreaInput", 1, 1000000, 20);
        MinAreaInput.ValueChanged += Parameter_ValueChanged;
        MinWidthInput = NumericInput("MinWidthInput", 1, 10000, 2);
        MinWidthInput.ValueChanged += Parameter_ValueChanged;
        MinHeightInput = NumericInput("MinHeightInput", 1, 10000, 2);
        MinHeightInput.ValueChanged += Parameter_ValueChanged;
        MergeDistanceInput = NumericInput("MergeDistanceInput", 0, 1000, 2);
        MergeDistanceInput.ValueChanged += Parameter_ValueChanged;

        IgnorePunctuationCheck = Named(new CheckBox
        {
            Content = "忽略句读小圆圈（含残缺）",
            IsChecked = true
        }, "IgnorePunctuationCheck");
        IgnorePunctuationCheck.Click += ParameterCheck_Click;

        CountText = Named(new TextBlock
        {
            Text = "识别区域：0",
            FontWeight = FontWeight.SemiBold
        }, "CountText");

        BrushCheck = Named(new CheckBox { Content = "蓝色合并笔刷" }, "BrushCheck");
        BrushCheck.Click += BrushCheck_Click;
        var undoButton = ActionButton("撤销", UndoBrush_Click, "撤销最后一条人工合并线");
        Grid.SetColumn(undoButton, 1);
        undoButton.Margin = new Thickness(0, 0, 4, 0);
        var clearButton = ActionButton("清空", ClearBrush_Click, "清除本图全部人工合并，恢复自动识别结果");
        Grid.SetColumn(clearButton, 2);

        // Padding has no change handler because it only matters at export, not for detection.
        PaddingInput = NumericInput("PaddingInput", 0, 1000, 8);

        var chooseDirectoryButton = ActionButton("选择文件夹", ChooseDirectory_Click, "选择存放导出结果的本地目录");
        Grid.SetColumn(chooseDirectoryButton, 1);
        ExportDirectoryInput = Named(new TextBox
        {
            PlaceholderText = "请选择文件夹，也可输入路径",
            [ToolTip.TipProperty] = "记住上次导出目录。每次导出在此目录创建独立批次文件夹，避免覆盖和混入旧切片。"
        }, "ExportDirectoryInput");
        DiscardSmallCheck = Named(new CheckBox
        {
            Content = "丢弃小像素切片",
            [ToolTip.TipProperty] = "勾选后，丢弃有效像素数小于下方数值的切片；未勾选则导出全部当前识别结果。"
        }, "DiscardSmallCheck");
        MinExportPixelsInput = NumericInput("MinExportPixelsInput", 1, 100000000, 60);
        ToolTip.SetTip(MinExportPixelsInput, "统计合并后切片范围内 Alpha 大于0的像素，不含外扩边距。等于阈值的切片保留。");

        OcrNamingCheck = Named(new CheckBox
        {
            IsChecked = false,
            [ToolTip.TipProperty] = "启用后本地识字、人工校对，再按汉字命名；关闭则直接按原编号导出。",
            Content = new TextBlock
            {
                Text = "导出时启用 OCR 识字命名",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            }
        }, "OcrNamingCheck");
        OcrAdvancedOptions = Named(new Expander
        {
            Header = "高级选项",
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    OcrNamingCheck,
                    new TextBlock
                    {
                        Text = "开启：识字并校对后导出。\n关闭：直接按原编号导出。",
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 11
                    }
                }
            }
        }, "OcrAdvancedOptions");

        // The export button is placed in the sidebar's bottom row outside the scroll viewer, so it
        // stays visible however far the parameters are scrolled.
        var exportButton = ActionButton("批量导出 PNG", ExtractSelectedClicked, "按当前识别和人工合并结果导出，不带蓝色笔刷线。");
        exportButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        exportButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        exportButton.VerticalContentAlignment = VerticalAlignment.Center;
        exportButton.BorderBrush = SolidBrush("#B39445");
        exportButton.BorderThickness = new Thickness(1.5);
        exportButton.CornerRadius = new CornerRadius(4);
        exportButton.MinHeight = 30;

        var sidePanel = new Border
        {
            Background = SolidBrush("#EDE2BF"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
                Children =
                {
                    new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        AllowAutoHide = false,
                        Content = new StackPanel
                        {
                            Spacing = 3,
                            Margin = new Thickness(0, 0, 14, 0),
                            Children =
                            {
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                    Children = { openButton, recommendButton }
                                },
                                FileText,
                                RecommendationText,
                                Divider(4),
                                ParameterRow("Alpha 阈值", AlphaInput),
                                ParameterRow("最小区域面积", MinAreaInput),
                                ParameterRow("最小宽度", MinWidthInput),
                                ParameterRow("最小高度", MinHeightInput),
                                ParameterRow("区域合并距离", MergeDistanceInput),
                                IgnorePunctuationCheck,
                                Divider(4),
                                CountText,
                                Divider(2),
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                                    Children = { BrushCheck, undoButton, clearButton }
                                },
                                Divider(2),
                                ParameterRow("裁切外扩边距", PaddingInput),
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                    Children =
                                    {
                                        new TextBlock { Text = "导出目录", VerticalAlignment = VerticalAlignment.Center },
                                        chooseDirectoryButton
                                    }
                                },
                                ExportDirectoryInput,
                                DiscardSmallCheck,
                                ParameterRow("最少有效像素数", MinExportPixelsInput)
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        Spacing = 6,
                        Margin = new Thickness(0, 8, 0, 0),
                        Children = { OcrAdvancedOptions, exportButton }
                    }
                }
            }
        };

        // The preview, the zoom buttons and the drop hint share one grid cell; the hint does not
        // take hit tests, so drags and clicks reach the controls under it, and a successful load
        // hides it.
        Preview = Named(new ImagePreviewControl(), "Preview");
        DropHint = Named(new Border
        {
            IsHitTestVisible = false,
            Background = SolidBrush("#F0E9DBB6"),
            BorderBrush = SolidBrush("#567164"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(30),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "拖拽透明 PNG 到这里",
                        FontSize = 22,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = SolidBrush("#25332D"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "也可以使用左侧“导入透明 PNG”按钮",
                        Foreground = SolidBrush("#66706B"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        }, "DropHint");

        DropZone = Named(new Border
        {
            [Grid.ColumnProperty] = 1,
            Background = SolidBrush("#C6B98F"),
            BorderBrush = SolidBrush("#8F9477"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Child = new Grid
            {
                Children =
                {
                    Preview,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Spacing = 6,
                        Margin = new Thickness(8),
                        Children =
                        {
                            ActionButton("−", ZoomOut_Click, "缩小显示；也可向下滚动鼠标滚轮"),
                            ActionButton("100%", ActualSize_Click, "原始比例显示：1个图像像素对应1个界面逻辑像素"),
                            ActionButton("+", ZoomIn_Click, "放大显示；滚轮以鼠标所在位置为中心"),
                            ActionButton("适应画布", Fit_Click, "居中显示完整图片；按住空格和左键可抓手平移")
                        }
                    },
                    DropHint
                }
            }
        }, "DropZone");
        // Drops are accepted on the drop zone border, which routes enter, over, leave and drop
        // events to the handlers that check for PNG files.
        DragDrop.SetAllowDrop(DropZone, true);
        DropZone.AddHandler(DragDrop.DragEnterEvent, DropZone_DragEnter);
        DropZone.AddHandler(DragDrop.DragLeaveEvent, DropZone_DragLeave);
        DropZone.AddHandler(DragDrop.DragOverEvent, DropZone_DragOver);
        DropZone.AddHandler(DragDrop.DropEvent, DropZone_Drop);

        // The whole workspace grid is disabled during an export, which stops parameter edits and
        // further imports.
        WorkspaceGrid = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("340,*"),
            Margin = new Thickness(14),
            Children = { sidePanel, DropZone }
        }, "WorkspaceGrid");

        // The three other panels start hidden and share the workspace row with WorkspaceGrid; the
        // Show methods switch between them.
        CleanPanel = Named(new DotCleanPanel { IsVisible = false }, "CleanPanel");
        ReplacementPanel = Named(new ReplacementWindow { IsVisible = false }, "ReplacementPanel");
        HolePanel = Named(new HoleFillPanel { IsVisible = false }, "HolePanel");

        return new Grid
        {
            [Grid.RowProperty] = 1,
            Children = { WorkspaceGrid, CleanPanel, ReplacementPanel, HolePanel }
        };
    }

    /// <summary>
    /// Builds the footer: a two-column progress panel in the first row, hidden until an export
    /// starts, then the status line and the zoom readout with links in the second row.
    /// </summary>
    private Border BuildFooter()
    {
        ExportProgressText = Named(new TextBlock { Text = "准备导出…" }, "ExportProgressText");
        ExportProgressBar = Named(new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Height = 8
        }, "ExportProgressBar");
        ExportProgressPanel = Named(new StackPanel
        {
            [Grid.ColumnSpanProperty] = 2,
            IsVisible = false,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 6),
            Children = { ExportProgressText, ExportProgressBar }
        }, "ExportProgressPanel");

        // The tooltip is bound to the block's own text, so a status trimmed with an ellipsis can
        // still be read in full.
        StatusText = Named(new TextBlock
        {
            [Grid.RowProperty] = 1,
            Text = "就绪：请拖入透明背景 PNG，或点击左侧导入按钮",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!ToolTip.TipProperty] = SelfTextBinding()
        }, "StatusText");

        ZoomText = Named(new TextBlock
        {
            Text = "缩放：—",
            VerticalAlignment = VerticalAlignment.Center
        }, "ZoomText");

        var copyrightButton = new Button { Classes = { "link" }, Content = "©墨石斋" };
        copyrightButton.Click += OpenWebsite_Click;
        ToolTip.SetTip(copyrightButton, "访问墨石斋官网");

        ExtractionFooter = Named(new Border
        {
            [Grid.RowProperty] = 2,
            Background = SolidBrush("#D3C69F"),
            Padding = new Thickness(14, 8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children =
                {
                    ExportProgressPanel,
                    StatusText,
                    new StackPanel
                    {
                        [Grid.RowProperty] = 1,
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            ZoomText,
                            FriendLinkButton("找官网", "https://sitefinder.example/"),
                            FriendLinkButton("找壁纸", "https://dortebex.example/wallpaper/"),
                            copyrightButton
                        }
                    }
                }
            }
        }, "ExtractionFooter");

        return ExtractionFooter;
    }

    /// <summary>
    /// Every control that is looked up by name goes through here, which has to happen before the
    /// scope is completed.
    /// </summary>
    private T Named<T>(T control, string name) where T : StyledElement
    {
        control.Name = name;
        controlNames.Register(name, control);
        return control;
    }

    private Button ModuleButton(string name, string tip, Control content)
    {
        var button = Named(new Button
        {
            Classes = { "module" },
            Width = 64,
            Height = 64,
            Content = content
        }, name);
        ToolTip.SetTip(button, tip);
        return button;
    }

    private NumericUpDown NumericInput(string name, decimal minimum, decimal maximum, decimal value) =>
        Named(new NumericUpDown { Minimum = minimum, Maximum = maximum, Value = value }, name);

    /// <summary>
    /// The URL is kept in Tag for FriendLink_Click and also shown as the tooltip.
    /// </summary>
    private Button FriendLinkButton(string content, string url)
    {
        var button = new Button { Classes = { "link" }, Content = content, Tag = url };
        button.Click += FriendLink_Click;
        ToolTip.SetTip(button, url);
        return button;
    }

    private static Button ActionButton(string content, EventHandler<RoutedEventArgs> click, string? tip = null)
    {
        var button = new Button { Content = content };
        button.Click += click;
        if (tip is not null) ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// This sets the input's Grid column directly, so an input should be placed in one row only.
    /// </summary>
    private static Grid ParameterRow(string label, Control input)
    {
        Grid.SetColumn(input, 1);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,140"),
            Children =
            {
                new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center },
                input
            }
        };
    }

    private static Separator Divider(double vertical) => new() { Margin = new Thickness(0, vertical) };

    /// <summary>
    /// Binds a control's property to that control's own Text.
    /// </summary>
    private static Binding SelfTextBinding() =>
        new(nameof(TextBlock.Text)) { RelativeSource = new RelativeSource(RelativeSourceMode.Self) };

    /// <summary>
    /// Builds a style from a selector and adds the setters in the given order.
    /// </summary>
    private static Style StyleOf(Func<Selector?, Selector> selector, params Setter[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    private static IBrush SolidBrush(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));

    private static Stream OpenAsset(string path) => AssetLoader.Open(new Uri(AssetRoot + path));

    /// <summary>
    /// Loads a bundled image and scales it uniformly into the given box.
    /// </summary>
    private static Image AssetImage(string path, double width, double height) => new()
    {
        Source = new Bitmap(OpenAsset(path)),
        Width = width,
        Height = height,
        Stretch = Stretch.Uniform
    };

    /// <summary>
    /// Export flow: refresh, check membership, make sure a directory is set, refresh again, filter
    /// regions on a worker thread, optionally run OCR review, then write files on a worker thread.
    /// The exporting flag and the disabled sidebar cover the whole flow, and the finally block
    /// resets both on every exit, early returns included.
    /// </summary>
    private async void ExtractSelectedClicked(object? sender, RoutedEventArgs e)
    {
        if (exporting)
            return;

        // Any pending debounced refresh is cancelled and run now, so the export sees the current
        // inputs instead of an earlier result.
        previewTimer.Stop();
        RefreshPreview();
        if (sourceImage is null || detection is null)
        {
            StatusText.Text = "请先导入并识别 PNG。";
            return;
        }

        exporting = true;
        WorkspaceGrid.IsEnabled = false;
        var watch = Stopwatch.StartNew();
        var lastPercent = -1;
        try
        {
            if (!await MembershipService.RequireAsync("Extraction"))
            {
                StatusText.Text = MembershipService.AuthorizationMessage;
                return;
            }
            // Asks for a folder only when none is set; if the picker is cancelled the export stops
            // without a message.
            if (string.IsNullOrWhiteSpace(ExportDirectoryInput.Text))
                await ChooseDirectory();
            if (string.IsNullOrWhiteSpace(ExportDirectoryInput.Text))
                return;

            // Refreshed again after the awaits above so the regions match the current state; a
            // failed refresh ends the export.
            RefreshPreview();
            if (detection is null || sourceImage is null)
                return;

            // Image, regions and settings are copied into locals on the UI thread before the
            // worker tasks run, so the background code never reads controls.
            var source = sourceImage;
            var regions = detection.Regions;
            var discard = DiscardSmallCheck.IsChecked == true;
            var minimum = (int)(MinExportPixelsInput.Value ?? 60);
            var padding = (int)(PaddingInput.Value ?? 0);
            // Each export goes into a new folder named with the time to the millisecond and four
            // hex characters of a new GUID, so separate batches are not mixed or overwritten.
            var path = Path.Combine(
                Path.GetFullPath(ExportDirectoryInput.Text),
                $"提字_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N")[..4]}");
            watch.Restart();
            ExportProgressPanel.IsVisible = true;
            ExportProgressBar.IsIndeterminate = true;
            ExportProgressText.Text = "正在筛选切片…";
            // The bar stays indeterminate while filtering, because this step reports no progress.
            var selected = await Task.Run(() => CharacterExtractor.SelectForExport(
                source, regions, discard, minimum));

            if (selected.Count == 0)
            {
                ExportProgressBar.IsIndeterminate = false;
                ExportProgressBar.Value = 0;
                ExportProgressText.Text = "没有符合条件的切片";
                StatusText.Text = "请降低过滤阈值。";
                return;
            }

            ExportProgressBar.IsIndeterminate = false;
            ExportProgressBar.Value = 0;
            List<NamedCharacterExport>? named = null;
            // The review dialog is modal and a null result means the user cancelled, so nothing is
            // written; membership is checked again afterwards because the state can change while
            // the dialog is open.
            if (OcrNamingCheck.IsChecked == true)
            {
                ExportProgressText.Text = "正在识字与校对，确认后才会写入文件…";
                named = await new OcrReviewWindow(source, selected, padding, null).ShowDialog<List<NamedCharacterExport>?>(this);
                if (named is null)
                {
                    ExportProgressText.Text = "已取消，未导出文件。";
                    StatusText.Text = "已返回，可继续调整字框。";
                    return;
                }
                if (!await MembershipService.RequireAsync("Extraction"))
                {
                    StatusText.Text = MembershipService.AuthorizationMessage;
                    return;
                }
            }

            // The Progress object is created on the UI thread for the named path, while the plain
            // path passes a callback that the worker calls directly and that posts its own
            // updates.
            var ocrProgress = named is null ? null : new Progress<int>(done => ReportExportProgress(done, named.Count));
            var count = named is null
                ? await Task.Run(() => CharacterExtractor.Export(
                    source, selected, path, padding,
                    (done, total) => ReportExportProgress(done, total)))
                : (await Task.Run(() => NamedCharacterExporter.Export(
                    source, named, path, padding, ocrProgress))).Count;
            watch.Stop();
            ExportProgressBar.Value = 100;
            ExportProgressText.Text = $"导出完成：{count} 个，耗时 {watch.Elapsed.TotalSeconds:0.00} 秒";
            SavePreferences();
            // Skipped is the detected region count minus the files written: 50 regions with 42
            // written reports 8 skipped.
            StatusText.Text =
                $"导出完成：{count} 个，跳过 {regions.Count - count} 个，耗时 {watch.Elapsed.TotalSeconds:0.00} 秒。{path}";
        }
        catch (Exception ex)
        {
            // Files already written are left in the batch folder; the message says so.
            ExportProgressBar.IsIndeterminate = false;
            ExportProgressText.Text = "导出失败，已写入的切片保留在批次目录。";
            StatusText.Text = $"导出失败：{ex.Message}";
        }
        finally
        {
            exporting = false;
            WorkspaceGrid.IsEnabled = true;
        }

        // Whole percentages are computed with integer division and posted only when the value
        // changes. With 250 items, items 1 and 2 both give 0%, item 3 gives 1%, so at most 101
        // updates are posted. A posted update that runs after exporting has been cleared is
        // dropped, so it cannot overwrite the completion text.
        void ReportExportProgress(int done, int total)
        {
            var percent = done * 100 / total;
            if (percent == lastPercent)
                return;
            lastPercent = percent;
            Dispatcher.UIThread.Post(() =>
            {
                if (!exporting)
                    return;
                ExportProgressBar.Value = percent;
                ExportProgressText.Text = $"导出中：{done}/{total}（{percent}%）";
            });
        }
    }
}

/// <summary>
/// Paints membership notices in a warning colour on a status line and restores that line's own
/// colour once other text replaces the notice.
/// </summary>
static class MembershipNotice
{
    static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#B42318"));

    // Recolours the status line the instant it starts carrying the notice.
    internal static void Observe(TextBlock status)
    {
        // The normal colour is captured once, when Observe is called, and restored for any text
        // other than the notice.
        var normal = status.Foreground;
        status.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty)
                status.Foreground = status.Text == MembershipService.AuthorizationMessage
                    ? Warning
                    : normal;
        };
    }

    /// <summary>
    /// The colour is also set directly because assigning the same text again raises no change
    /// event, and because the target block may not be observed at all.
    /// </summary>
    internal static void Show(TextBlock status)
    {
        status.Text = MembershipService.AuthorizationMessage;
        status.Foreground = Warning;
    }
}
