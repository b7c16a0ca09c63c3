/*
 * Drives the membership window. Sign-in, registration, refresh, logout and avatar upload each run
 * through one guard that disables the form, calls the membership service, then redraws from its
 * current state. Every redraw ends in a notice whose style comes from the state flags and from
 * keywords in the message. A successful online login or registration arms an idle timer that
 * closes the window after three seconds without input. Any new notice, a new operation or closing
 * the window disarms it, and the window refuses to close while an operation is in flight.
 */
namespace Dortebex.AncientBookRestoration.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dortebex.AncientBookRestoration.Services;
using Seltetix.MemberClient;
using System.Diagnostics;

public partial class MemberWindow : Window
{
    /// <summary>
    /// Set for the duration of Run. It blocks re-entry and closing, and counts as non-idle for
    /// auto-close.
    /// </summary>
    private bool working;
    /// <summary>
    /// Polls every 100 ms so idle time can be read from the stopwatch, which each input restarts.
    /// </summary>
    private readonly DispatcherTimer autoCloseTimer;
    private readonly Stopwatch idleClock;
    /// <summary>
    /// True only between StartAutoClose and StopAutoClose; activity and ticks are ignored while
    /// false.
    /// </summary>
    private bool autoCloseArmed;

    public MemberWindow()
    {
        autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        idleClock = new Stopwatch();
        InitializeComponent();
        Opened += async (_, _) => await RefreshUi();
        // Cancelling while working keeps the window alive until the awaited service call finishes
        // and Run re-enables the form.
        Closing += (_, e) => e.Cancel = working;
        Closed += (_, _) =>
        {
            StopAutoClose();
            (Avatar.Source as IDisposable)?.Dispose();
        };
        // Tunnel routing with handledEventsToo set lets the window see input before any child
        // handles it, so even handled clicks and keystrokes reset the idle clock.
        AddHandler(InputElement.PointerMovedEvent, new EventHandler<PointerEventArgs>(OnUserActivity), RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(OnUserActivity), RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.PointerReleasedEvent, new EventHandler<PointerReleasedEventArgs>(OnUserActivity), RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.PointerWheelChangedEvent, new EventHandler<PointerWheelEventArgs>(OnUserActivity), RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>(OnUserActivity), RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.KeyUpEvent, new EventHandler<KeyEventArgs>(OnUserActivity), RoutingStrategies.Tunnel, true);
        AddHandler(InputElement.TextInputEvent, new EventHandler<TextInputEventArgs>(OnUserActivity), RoutingStrategies.Tunnel, true);
        autoCloseTimer.Tick += (_, _) =>
        {
            if (!autoCloseArmed)
            {
                return;
            }
            // A busy or background window is never closed; restarting the clock makes it wait a
            // fresh three seconds once it is idle and active again.
            if (working || !IsActive)
            {
                idleClock.Restart();
                return;
            }
            // With 100 ms ticks, the close lands between 3.0 and about 3.1 seconds after the last
            // input.
            if (idleClock.Elapsed >= TimeSpan.FromSeconds(3))
            {
                Close();
            }
        };
    }

    private void OnUserActivity(object? sender, RoutedEventArgs e)
    {
        if (autoCloseArmed)
        {
            idleClock.Restart();
        }
    }

    private void StopAutoClose()
    {
        autoCloseArmed = false;
        autoCloseTimer.Stop();
        idleClock.Reset();
        AutoCloseText.IsVisible = false;
    }

    private void StartAutoClose()
    {
        autoCloseArmed = true;
        AutoCloseText.IsVisible = true;
        idleClock.Restart();
        autoCloseTimer.Start();
    }

    /// <summary>
    /// Precedence is fixed: warning beats success, success beats error, and anything else is plain
    /// information. For example, a state with OperationSucceeded and IsOffline both true gets the
    /// warning style.
    /// </summary>
    private void ShowNotice(string text, SeltetixMemberState? state = null)
    {
        // Every notice disarms auto-close, which is why Run arms it only after RefreshUi has shown
        // its notice.
        StopAutoClose();
        Notice.Text = text;
        // Both keywords must appear, and only this case shows the help text and button.
        bool deviceLimit = text.Contains("设备") && text.Contains("上限");
        bool warning = deviceLimit || state?.IsOffline == true
            || (text.Contains("未开通") || text.Contains("到期") || text.Contains("宽限"))
            || text.Contains("尚未开通");
        bool success = !warning && (state?.OperationSucceeded ?? false);
        // A logged-out state with a non-empty Code counts as an error even without any keyword. A
        // notice without a state can be an error only through keywords.
        bool error = !warning && !success
            && (text.Contains("失败") || text.Contains("错误") || text.Contains("不一致") || text.Contains("拒绝")
                || text.Contains("无法") || text.Contains("失效") || text.Contains("不存在") || text.Contains("不正确")
                || text.Contains("请输入") || state != null && !state.IsLoggedIn && state.Code.Length > 0);
        string panelColor = success ? "#EAF6EE" : warning ? "#FFF4DE" : error ? "#FFF0EF" : "#EDF4FC";
        string borderColor = success ? "#31804A" : warning ? "#BF6A19" : error ? "#C63B32" : "#46749C";
        string textColor = success ? "#205D33" : warning ? "#71300F" : error ? "#9B241C" : "#294E70";
        NoticePanel.Background = Brush.Parse(panelColor);
        NoticePanel.BorderBrush = Brush.Parse(borderColor);
        NoticeTitle.Text = success ? "✓ 操作成功" : warning ? "！请留意" : error ? "× 操作未完成" : "会员提示";
        NoticeTitle.Foreground = Notice.Foreground = NoticeHelp.Foreground = AutoCloseText.Foreground = Brush.Parse(textColor);
        NoticeHelp.IsVisible = deviceLimit;
        NoticeHelpButton.IsVisible = deviceLimit;
    }

    private void Mode_Click(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable; an indeterminate toggle is treated as login mode.
        RegisterFields.IsVisible = RegisterMode.IsChecked.GetValueOrDefault();
        Submit.Content = RegisterFields.IsVisible ? "注册并登录" : "登录";
    }

    private async Task RefreshUi()
    {
        SeltetixMemberState state = MembershipService.State;
        // A blank nickname falls back to the account name.
        DisplayName.Text = state.IsLoggedIn
            ? (string.IsNullOrWhiteSpace(state.Nickname) ? state.Account : state.Nickname)
            : "轻稳堂会员";
        TierText.Text = state.IsEntitled ? "已开通 · 古籍复原辅助系统" : state.IsLoggedIn ? "已登录 · 待开通" : "尚未登录";
        Details.Text = state.IsLoggedIn
            ? $"账号：{state.Account}\n会员等级：{state.MemberLevel}\n有效期：{state.ExpireAt}\n{state.AuthNotice}"
            : "";
        // An empty service message is replaced with a login prompt, so a notice is always shown.
        ShowNotice(string.IsNullOrWhiteSpace(state.Message) ? "请登录轻稳堂会员账号。" : state.Message, state);
        // The shown avatar is disposed only once the new one has replaced it, so no render pass
        // during the load meets a disposed bitmap.
        var shown = Avatar.Source as IDisposable;
        Avatar.Source = await MembershipService.LoadAvatarAsync(state.AvatarUrl);
        shown?.Dispose();
    }

    private async Task Run(Func<Task> action, bool login = false)
    {
        if (working)
        {
            return;
        }
        // Stopped first so the window cannot close itself in the middle of a new operation.
        StopAutoClose();
        working = true;
        Form.IsEnabled = false;
        bool armAutoClose = false;
        try
        {
            await action();
            await RefreshUi();
            // Only the login and register paths pass login, and an offline success still does not
            // arm the timer.
            armAutoClose = login
                && MembershipService.State.OperationSucceeded
                && MembershipService.State.IsLoggedIn
                && !MembershipService.State.IsOffline;
        }
        catch (Exception)
        {
            // When the action throws, RefreshUi is skipped, so the rest of the view keeps the
            // state from before the call.
            ShowNotice("操作失败，请检查网络和输入后重试。");
        }
        finally
        {
            working = false;
            Form.IsEnabled = true;
            // The password boxes are cleared on every outcome.
            Password.Text = "";
            ConfirmPassword.Text = "";
        }
        // Arming comes last, after RefreshUi's ShowNotice has already run its StopAutoClose.
        if (armAutoClose)
        {
            StartAutoClose();
        }
    }

    private async void Submit_Click(object? sender, RoutedEventArgs e)
    {
        // Only the account is trimmed; the password is sent exactly as typed.
        string account = (Account.Text ?? "").Trim();
        string password = Password.Text ?? "";
        if (account.Length == 0 || password.Length == 0)
        {
            ShowNotice("请输入账号和密码。");
            return;
        }
        if (RegisterMode.IsChecked.GetValueOrDefault())
        {
            // A null or empty confirmation never equals the non-empty password, so it is rejected
            // here too.
            if (password != ConfirmPassword.Text)
            {
                ShowNotice("两次输入的密码不一致。");
                return;
            }
            await Run(() => MembershipService.RegisterAsync(account, password, Nickname.Text ?? "", Contact.Text ?? ""), true);
        }
        else
        {
            await Run(() => MembershipService.LoginAsync(account, password), true);
        }
    }

    private void Help_Click(object? sender, RoutedEventArgs e)
    {
        StopAutoClose();
        try
        {
            // UseShellExecute hands the address to the system's default handler. A launch failure
            // becomes a notice instead of an exception.
            Process.Start(new ProcessStartInfo("https://dortebex.com/feedback.html") { UseShellExecute = true });
        }
        catch (Exception)
        {
            ShowNotice("链接打开失败，请访问轻稳堂官网的联系页面。");
        }
    }

    private async void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        // Refresh and logout omit the login flag, so they never arm auto-close.
        await Run(MembershipService.RefreshAsync);
    }

    private async void Logout_Click(object? sender, RoutedEventArgs e)
    {
        await Run(MembershipService.LogoutAsync);
    }

    private async void Avatar_Click(object? sender, RoutedEventArgs e)
    {
        StopAutoClose();
        if (!MembershipService.State.IsLoggedIn)
        {
            ShowNotice("请先登录。");
            return;
        }
        try
        {
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择会员头像",
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("图片") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" } }
                }
            });
            // A cancelled picker returns no files and nothing happens; only the first file is
            // used.
            if (files.Count > 0)
            {
                string? path = files[0].TryGetLocalPath();
                // A file without a local path is skipped silently, because the service call takes
                // a path.
                if (path != null)
                {
                    await Run(() => MembershipService.UpdateAvatarAsync(path));
                }
            }
        }
        catch (Exception)
        {
            // Run handles its own exceptions, so this catch reports failures from the picker
            // itself.
            ShowNotice("头像文件选择失败。");
        }
    }
}
