/*
 * Loads a folder of PNG character images, searches it, pages through thumbnail candidates and
 * sends the chosen image to a Photoshop layer through PhotoshopBridge. Scan fills library, Filter
 * narrows it to matches and returns to the first page, and ShowPage builds disposable previews for
 * one page of 120. A replacement needs a target token from CaptureTargetAsync, and Replace_Click
 * clears it afterward, so each capture serves one replacement. Long operations go through RunBusy,
 * which disables WorkArea and drops any call that arrives while another one is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Dortebex.AncientBookRestoration.Services;

namespace Dortebex.AncientBookRestoration.Views;

public partial class ReplacementWindow : UserControl
{
    /// <summary>
    /// Wraps one library entry with a thumbnail decoded to 96 pixels wide; if reading or decoding
    /// fails, Thumbnail stays null and Error holds a message, and UpdateButton then refuses this
    /// entry.
    /// </summary>
    public sealed class CandidatePreview
    {
        public LibraryCharacter Character { get; }
        public string Label => Character.Label;
        public Bitmap? Thumbnail { get; }
        public string Error { get; } = "";
        public CandidatePreview(LibraryCharacter character)
        {
            Character = character;
            // The using declaration closes the file as soon as decoding returns, before the
            // constructor finishes.
            try { using var stream = File.OpenRead(character.Path); Thumbnail = Bitmap.DecodeToWidth(stream, 96, BitmapInterpolationMode.HighQuality); }
            catch (Exception) { Error = "PNG 损坏或无法读取"; }
        }
    }
    private readonly PhotoshopBridge bridge = new();
    /// <summary>
    /// library holds the full scan, matches holds the current search result, and previews holds
    /// only the visible page.
    /// </summary>
    private List<LibraryCharacter> library = [];
    private List<LibraryCharacter> matches = [];
    private List<CandidatePreview> previews = [];
    /// <summary>
    /// Holds the 700-pixel-wide preview of the selected candidate; Candidate_Changed disposes it
    /// before decoding the next one.
    /// </summary>
    private Bitmap? largeBitmap;
    /// <summary>
    /// The id returned by a Photoshop capture; null means there is no target, which keeps
    /// ReplaceButton disabled.
    /// </summary>
    private string? targetToken;
    /// <summary>
    /// autoLoadAttempted stops the Loaded handler from scanning once any scan has started.
    /// </summary>
    private bool busy, autoLoadAttempted;
    private int page;
    private const int PageSize = 120;
    /// <summary>
    /// The chosen library directory is stored as plain text beside the user preferences file and
    /// read back in the constructor.
    /// </summary>
    private static string SettingsPath => Path.Combine(Path.GetDirectoryName(UserPreferences.DefaultPath)!, "library-directory.txt");

    internal void ShowMembershipNotice() => MembershipNotice.Show(StatusText);
    public ReplacementWindow()
    {
        InitializeComponent();
        MembershipNotice.Observe(StatusText);
        // Tunnel routing lets this control see Enter before a focused child such as the search box
        // or the list handles it.
        AddHandler(KeyDownEvent, Replace_KeyDown, RoutingStrategies.Tunnel);
        ApplicationInput.ItemsSource = PhotoshopBridge.InstalledApplications();
        ApplicationInput.SelectedIndex = 0;
        try
        {
            if (File.Exists(SettingsPath)) DirectoryInput.Text = File.ReadAllText(SettingsPath);
        }
        catch (Exception ex) { StatusText.Text = $"字库路径读取失败：{ex.Message}"; }
        // When the saved path no longer exists, one path segment is swapped; the result is kept
        // only if that directory exists, and otherwise the old text stays.
        if (!Directory.Exists(DirectoryInput.Text) && !string.IsNullOrWhiteSpace(DirectoryInput.Text))
        {
            var renamed = DirectoryInput.Text.Replace(@"\BF\", @"\BY\").Replace("/BF/", "/BY/");
            if (Directory.Exists(renamed)) DirectoryInput.Text = renamed;
        }
        // Auto-load runs on Loaded, and only when no scan has been attempted, no library is in
        // memory and the directory exists.
        Loaded += async (_, _) =>
        {
            if (autoLoadAttempted || library.Count > 0) return;
            autoLoadAttempted = true;
            if (Directory.Exists(DirectoryInput.Text)) await Scan();
        };
    }

    /// <summary>
    /// Scans the given directory, drives the search box with fixed queries and throws on any match
    /// count that differs from the fixed expectation, then saves a screenshot and a result file
    /// into output.
    /// </summary>
    internal async Task VerifyUiAsync(string output, string directory)
    {
        Directory.CreateDirectory(output);
        DirectoryInput.Text = directory;
        library = await Task.Run(() => CharacterLibrary.Scan(directory));
        Filter();
        if (library.Count != 57) throw new InvalidOperationException("测试字库数量不符。");
        // Setting Text raises Search_Changed, which calls Filter, so matches is rebuilt before the
        // count is checked.
        SearchInput.Text = "SHI";
        await Task.Delay(250);
        if (matches.Count != 5) throw new InvalidOperationException("拼音搜索失败。");
        SearchInput.Text = "識";
        await Task.Delay(250);
        if (matches.Count != 4) throw new InvalidOperationException("同字多候选丢失。");
        SearchInput.Text = "之";
        await Task.Delay(250);
        if (matches.Count != 4) throw new InvalidOperationException("“之”字候选载入失败。");
        Candidates.SelectedIndex = 0;
        TargetText.Text = "Photoshop 21.2.4\n古籍测试文档.psd\n图层：透明文字图层";
        StatusText.Text = "界面验证：57 个 PNG；“之”找到 4 个候选。";
        await Task.Delay(300);
        SaveScreenshot(Path.Combine(output, "replacement.png"));
        await Task.Delay(300);
        File.WriteAllText(Path.Combine(output, "library-test.txt"), "LIBRARY_OK: 57 files; SHI=5; 識=4; 之=4; previews loaded.");
    }

    private void SaveScreenshot(string path)
    {
        // Bounds are clamped to at least one pixel, so a control with zero size still produces a
        // 1×1 render target.
        var size = new PixelSize((int)Math.Max(1, Bounds.Width), (int)Math.Max(1, Bounds.Height));
        using var bitmap = new RenderTargetBitmap(size, new Avalonia.Vector(96, 96));
        bitmap.Render(this);
        bitmap.Save(path, new PngBitmapEncoderOptions());
    }

    private async void Choose_Click(object? sender, RoutedEventArgs e)
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider ?? throw new InvalidOperationException("文件夹选择器不可用。");
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "选择本地字库", AllowMultiple = false });
        if (folders.Count == 0) return;
        // TryGetLocalPath may return null; Scan then passes an empty string to Path.GetFullPath,
        // which throws, and RunBusy shows the message.
        DirectoryInput.Text = folders[0].TryGetLocalPath();
        await Scan();
    }

    private async void Scan_Click(object? sender, RoutedEventArgs e) => await Scan();

    /// <summary>
    /// Loads on a background thread while Progress reports counts back to the UI, saves the
    /// directory only after the scan returns, then refilters.
    /// </summary>
    private async Task Scan()
    {
        autoLoadAttempted = true;
        await RunBusy(async () =>
        {
            var directory = Path.GetFullPath(DirectoryInput.Text ?? "");
            StatusText.Text = "正在载入 PNG 字库…";
            var progress = new Progress<int>(count => StatusText.Text = $"已发现 {count} 个 PNG…");
            library = await Task.Run(() => CharacterLibrary.Scan(directory, progress));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, directory);
            Filter();
            // Entries whose Character is empty are counted separately as still needing a label.
            StatusText.Text = $"载入 {library.Count} 个 PNG，其中 {library.Count(x => x.Character.Length == 0)} 个待标注；不可访问的子目录自动跳过。";
        });
    }

    private void OpenLibrary_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var directory = Path.GetFullPath(DirectoryInput.Text ?? "");
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("当前字库目录不存在，请重新选择。");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = directory, UseShellExecute = true });
        }
        catch (Exception ex) { StatusText.Text = $"打开字库失败：{ex.Message}"; }
    }

    private void Search_Changed(object? sender, TextChangedEventArgs e) { if (Candidates != null) Filter(); }
    private void Filter()
    {
        // Every search resets to page 0, so the page index never points past the end of the new
        // result list.
        matches = [.. CharacterLibrary.Search(library, SearchInput.Text ?? "")];
        page = 0;
        ShowPage();
    }
    private void Previous_Click(object? sender, RoutedEventArgs e) { if (page > 0) { page--; ShowPage(); } }
    /// <summary>
    /// Advances only when items remain after the current page: with 250 matches, page 2 (items
    /// 240–249) is the last, because 3×120 is not below 250.
    /// </summary>
    private void Next_Click(object? sender, RoutedEventArgs e)
    { if ((page + 1) * PageSize < matches.Count) { page++; ShowPage(); } }
    private void DisposePreviews()
    {
        foreach (var preview in previews) preview.Thumbnail?.Dispose();
        previews.Clear();
    }
    private void ShowPage()
    {
        // ItemsSource is detached before the old thumbnails are disposed, so the list stops
        // showing bitmaps that are about to be freed.
        Candidates.ItemsSource = null;
        DisposePreviews();
        previews = [.. matches.Skip(page * PageSize).Take(PageSize).Select(x => new CandidatePreview(x))];
        Candidates.ItemsSource = previews;
        // Page count is a ceiling division with a minimum of 1: 250 matches give (250+119)/120 = 3
        // pages, and zero matches still show 1/1.
        PageText.Text = $"{matches.Count} 个 · {page + 1}/{Math.Max(1, (matches.Count + PageSize - 1) / PageSize)} 页";
        UpdateButton();
    }
    private void Candidate_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // The Image source is cleared before the bitmap is disposed; a failed decode leaves the
        // preview empty and reports the error.
        LargePreview.Source = null;
        largeBitmap?.Dispose();
        largeBitmap = null;
        if (Candidates.SelectedItem is CandidatePreview item)
        {
            try
            {
                using var stream = File.OpenRead(item.Character.Path);
                largeBitmap = Bitmap.DecodeToWidth(stream, 700, BitmapInterpolationMode.HighQuality);
                LargePreview.Source = largeBitmap;
            }
            catch (Exception ex) { StatusText.Text = $"图片预览失败：{ex.Message}"; }
        }
        UpdateButton();
    }

    private async void ReplaceLibraryImage_Click(object? sender, RoutedEventArgs e)
    {
        // A context menu item passes its candidate through Tag; any other caller falls back to the
        // list selection.
        if ((sender as MenuItem)?.Tag is not CandidatePreview selected) selected = Candidates.SelectedItem as CandidatePreview;
        if (selected == null) { StatusText.Text = "请先选中要替换的字库图片。"; return; }
        try
        {
            var files = await (TopLevel.GetTopLevel(this)?.StorageProvider
                ?? throw new InvalidOperationException("文件选择器不可用。")).OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择新的透明 PNG",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("PNG 图片") { Patterns = ["*.png"] }]
            });
            if (files.Count == 0) return;
            var source = files[0].TryGetLocalPath() ?? throw new InvalidOperationException("所选图片不是本地文件。");
            // Choosing the library file itself is rejected, and the path comparison ignores case.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(selected.Character.Path), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("选择的是当前字库图片，无需替换。");
            // The new file is validated before the user is asked to confirm, and membership is
            // checked after confirmation but before the file is overwritten.
            await Task.Run(() => CharacterLibrary.ValidateReplacement(source));
            var confirmed = await ConfirmAsync("替换字库图片", $"确定用所选 PNG 覆盖字库中的：\n{selected.Character.Label}？\n\n原文件名保持不变。");
            if (!confirmed) return;
            if (!await MembershipService.RequireAsync("Replacement"))
                throw new InvalidOperationException(MembershipService.AuthorizationMessage);
            File.Copy(source, selected.Character.Path, true);
            // Rescanning rebuilds library and previews from disk; selected still refers to the old
            // object, and only its label is used afterward.
            await Scan();
            StatusText.Text = $"字库图片已替换：{selected.Character.Label}";
        }
        catch (Exception ex) { StatusText.Text = $"替换字库图片失败：{ex.Message}"; }
    }

    private async void DeleteLibraryImage_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is not CandidatePreview selected) selected = Candidates.SelectedItem as CandidatePreview;
        if (selected == null) { StatusText.Text = "请先选中要删除的字库图片。"; return; }
        try
        {
            var confirmed = await ConfirmAsync("删除字库图片", $"确定从字库删除：\n{selected.Character.Label}？\n\n此操作会删除原 PNG 文件。");
            if (!confirmed) return;
            if (!await MembershipService.RequireAsync("Replacement"))
                throw new InvalidOperationException(MembershipService.AuthorizationMessage);
            // The file is deleted first, and the rescan then drops it from library.
            File.Delete(selected.Character.Path);
            await Scan();
            StatusText.Text = $"已从字库删除：{selected.Character.Label}";
        }
        catch (Exception ex) { StatusText.Text = $"删除字库图片失败：{ex.Message}"; }
    }

    /// <summary>
    /// Builds a modal confirmation window in code; without an owning Window it returns false, so
    /// callers treat that case as a cancel.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message)
    {
        var parent = TopLevel.GetTopLevel(this) as Window;
        if (parent == null) return false;
        var yes = new Button { Content = "确定", MinWidth = 88 };
        var no = new Button { Content = "取消", MinWidth = 88 };
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 10 };
        buttons.Children.Add(no);
        buttons.Children.Add(yes);
        var content = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 18 };
        content.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        content.Children.Add(buttons);
        var dialog = new Window { Title = title, Width = 430, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, Content = content };
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        // Closing the dialog without either button yields default(bool), which is false.
        return await dialog.ShowDialog<bool>(parent);
    }
    private void Application_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // A new Photoshop selection invalidates the captured target, because the token came from
        // the previous application.
        targetToken = null;
        if (TargetText != null) TargetText.Text = "连接选择已变化，请重新读取目标。";
        if (ReplaceButton != null) UpdateButton();
    }
    /// <summary>
    /// Throws when no installation is selected; callers that run inside RunBusy show this message
    /// as the status.
    /// </summary>
    private string Application => ((ApplicationInput.SelectedItem as PhotoshopInstallation)?.ProgId)
        ?? throw new InvalidOperationException("未发现可用的 Photoshop 注册信息。");
    /// <summary>
    /// Replacement needs three things: no running operation, a captured target, and a selected
    /// candidate whose thumbnail decoded.
    /// </summary>
    private void UpdateButton() => ReplaceButton.IsEnabled = !busy && targetToken != null && Candidates.SelectedItem is CandidatePreview { Thumbnail: not null };

    private async void Capture_Click(object? sender, RoutedEventArgs e) => await CaptureTargetAsync();

    /// <summary>
    /// Loads the library first when none is loaded and the directory exists, then captures the
    /// current Photoshop target; does nothing while busy.
    /// </summary>
    internal async Task ActivateFromShortcutAsync()
    {
        if (busy) return;
        if (library.Count == 0 && Directory.Exists(DirectoryInput.Text)) await Scan();
        await CaptureTargetAsync();
    }

    internal void FocusSearchInputAfterActivation()
    {
        SearchInput.UpdateLayout();
        SearchInput.Focus();
        SearchInput.SelectAll();
    }

    public bool IsBusy => busy;

    private async Task CaptureTargetAsync()
    {
        // The token is cleared before the capture, so a failed capture leaves no old target
        // behind.
        targetToken = null;
        await RunBusy(async () =>
        {
            if (!await MembershipService.RequireAsync("Replacement"))
                throw new InvalidOperationException(MembershipService.AuthorizationMessage);
            // The reply must be "OK|" followed by four fields: field 1 is kept as the token, and
            // fields 3 and 4 are URI-unescaped for display.
            var output = await bridge.ExecuteAsync(Application, PhotoshopBridge.Script("capture", Guid.NewGuid().ToString("N")));
            if (!output.StartsWith("OK|", StringComparison.Ordinal)) throw new InvalidOperationException("Photoshop 返回了无法识别的结果。");
            var parts = output.Split('|');
            if (parts.Length != 5) throw new InvalidOperationException("Photoshop 目标记录不完整。");
            targetToken = parts[1];
            TargetText.Text = $"Photoshop {parts[2]}\n{Uri.UnescapeDataString(parts[3])}\n图层：{Uri.UnescapeDataString(parts[4])}";
            StatusText.Text = "已锁定当前目标，请输入汉字或拼音并选择候选。";
        });
    }

    private async void Replace_Click(object? sender, RoutedEventArgs e)
    {
        if (targetToken == null || Candidates.SelectedItem is not CandidatePreview item) return;
        // The token is copied before RunBusy, so the replacement uses the target that was captured
        // when the click happened.
        var token = targetToken;
        await RunBusy(async () =>
        {
            if (!await MembershipService.RequireAsync("Replacement"))
                throw new InvalidOperationException(MembershipService.AuthorizationMessage);
            StatusText.Text = "正在替换，请等待 Photoshop 完成…";
            // The library image is validated on a background thread before its path is sent to
            // Photoshop.
            await Task.Run(() => CharacterLibrary.ValidateReplacement(item.Character.Path));
            var output = await bridge.ExecuteAsync(
                    Application, PhotoshopBridge.Script("replace", token!, item.Character.Path));
            // On success the text after "OK|" becomes the status; any other reply throws, and
            // RunBusy reports the error.
            StatusText.Text = output.StartsWith("OK|", StringComparison.Ordinal)
                ? output[3..] : throw new InvalidOperationException("返回结果无法识别，请检查 Photoshop。");
            await ReturnToPhotoshopAsync();
        });
        // The target is released whether the replacement succeeded or failed, so every further
        // replacement needs a new capture.
        targetToken = null;
        TargetText.Text = "本次目标已释放；继续替换前，请在 PS 重新选择原字图层并框选下一个字。";
        UpdateButton();
    }
    private async Task ReturnToPhotoshopAsync()
    {
        await bridge.ActivateAsync(Application);
        // After focus is handed to Photoshop, this window is minimized on every platform except
        // macOS.
        if (!OperatingSystem.IsMacOS() && TopLevel.GetTopLevel(this) is Window window)
            window.WindowState = WindowState.Minimized;
    }
    private void Replace_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter triggers a replacement only while the button is enabled, so it shares the
        // preconditions set by UpdateButton.
        if (e.Key != Key.Enter || !ReplaceButton.IsEnabled) return;
        e.Handled = true;
        Replace_Click(sender, new RoutedEventArgs());
    }
    private async Task RunBusy(Func<Task> action)
    {
        // A second call while busy returns at once and its action never runs.
        if (busy) return;
        busy = true;
        WorkArea.IsEnabled = false;
        UpdateButton();
        // Any exception from the action becomes the status text, and finally re-enables the UI
        // even after a failure.
        try { await action(); }
        catch (Exception ex) { StatusText.Text = ex.Message; }
        finally { busy = false; WorkArea.IsEnabled = true; UpdateButton(); }
    }
}
