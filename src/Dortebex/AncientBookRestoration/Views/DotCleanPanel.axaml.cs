/*
 * Collects images to clean, or takes one layer from Photoshop, then runs DotCleanImageProcessor
 * with options read from the panel's controls. Disk images from the file picker, the folder picker
 * or drag-and-drop go into the files list. Batch mode writes each result as a uniquely named PNG,
 * either to one output folder or to an OK subfolder beside each input. ActivateFromShortcutAsync
 * sets psToken and psInput, and Run_Click then processes that exported layer and sends the result
 * back through the same bridge. IsBusy and the disabled controls keep a read and a run from
 * overlapping; a separate dialog edits the global hotkeys for each operating system.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DotClean.Core;
using Dortebex.AncientBookRestoration.Services;
using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Views;

public partial class DotCleanPanel : UserControl
{
    /// <summary>
    /// True while a Photoshop read or a run is in progress. Drag-over, drop, the Photoshop read and
    /// Run_Click all check it and refuse new work while it is set.
    /// </summary>
    public bool IsBusy { get; private set; }
    /// <summary>
    /// One bridge instance is used for the export script, the import script and for bringing
    /// Photoshop to the front.
    /// </summary>
    private readonly PhotoshopBridge bridge = new();
    private readonly ObservableCollection<string> files = [];
    /// <summary>
    /// The text after "OK|" from the export script, passed back to the import script so the result
    /// returns to the same document. While it is non-null the list holds only the exported file;
    /// AddPath and Clear_Click reset it.
    /// </summary>
    private string? psToken;
    /// <summary>
    /// Temp PNG exported from Photoshop and owned by this panel. It is deleted when a newer export
    /// replaces it, after a successful import, or by Cleanup.
    /// </summary>
    private string? psInput;

    public DotCleanPanel()
    {
        InitializeComponent();
        MembershipNotice.Observe(Status);
        FilesList.ItemsSource = files;
        // If loading fails, the controls keep their XAML values and the error is shown in Status
        // instead of stopping construction.
        try
        {
            var s = DotCleanPreferences.Load();
            Area.Value = s.Area;
            Distance.Value = s.Distance;
            Tolerance.Value = s.Tolerance;
            ColorRatio.Value = s.ColorRatio;
            BackgroundInput.Text = s.Background;
            Red.IsChecked = s.Red;
            Yellow.IsChecked = s.Yellow;
            Blue.IsChecked = s.Blue;
            Transparent.IsChecked = s.Transparent;
            Recursive.IsChecked = s.Recursive;
            OriginalOk.IsChecked = s.OriginalOk;
            Output.Text = s.Output;
            Suffix.Text = s.Suffix;
        }
        catch (Exception ex) { Status.Text = "设置读取失败：" + ex.Message; }
    }
    internal void SetShortcutStatus(string text) => Status.Text = text;

    /// <summary>
    /// Removes only a pending Photoshop export; batch outputs and result temp files are not touched
    /// here.
    /// </summary>
    internal void Cleanup()
    {
        if (psInput != null && File.Exists(psInput)) File.Delete(psInput);
    }

    /// <summary>
    /// Builds the dialog in code. It closes only when Save returns without throwing; otherwise the
    /// exception message appears in the red text and the dialog stays open. Save's returned text is
    /// shown in Status.
    /// </summary>
    internal async Task ShowShortcutDialogAsync(Window owner)
    {
        if (OperatingSystem.IsMacOS())
        {
            var current = MacHotKeyService.Current;
            var cleanInput = new TextBox { Text = current.CleanKey };
            var replaceInput = new TextBox { Text = current.ReplaceKey };
            var macError = new TextBlock { Foreground = Avalonia.Media.Brushes.IndianRed, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            var macHint = new TextBlock
            {
                Text = "Mac 键位：CTRL = Control ⌃，ALT = Option ⌥，CMD = Command ⌘。\n" +
                       "程序必须保持运行，快捷键才能生效；留空可关闭。当前 M1 实测可用：CMD+ALT+M、CMD+ALT+J。远程控制软件可能改变修饰键映射，请以 Mac 实体键盘为准。",
                FontSize = 12, Foreground = Avalonia.Media.Brush.Parse("#77766F"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            var macSave = new Button { Content = "保存", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            var macPanel = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 9 };
            macPanel.Children.Add(new TextBlock { Text = "剔除游离点" });
            macPanel.Children.Add(cleanInput);
            macPanel.Children.Add(new TextBlock { Text = "Photoshop 换字" });
            macPanel.Children.Add(replaceInput);
            macPanel.Children.Add(macError);
            macPanel.Children.Add(macHint);
            macPanel.Children.Add(macSave);
            var macDialog = new Window
            {
                Title = "Mac 全局快捷键", Width = 500, SizeToContent = SizeToContent.Height,
                Content = macPanel, WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            macSave.Click += (_, _) =>
            {
                try
                {
                    SetShortcutStatus(MacHotKeyService.Save(cleanInput.Text ?? "", replaceInput.Text ?? ""));
                    macDialog.Close();
                }
                catch (Exception ex) { macError.Text = ex.Message; }
            };
            await macDialog.ShowDialog(owner);
            return;
        }
        var windowsCleanInput = new TextBox();
        var windowsReplaceInput = new TextBox();
        // If reading the stored keys throws, the fields fall back to ALT+R and CTRL+ALT+R, so the
        // dialog still opens.
        try
        {
            windowsCleanInput.Text = ShortcutInstaller.CleanKey;
            windowsReplaceInput.Text = ShortcutInstaller.ReplaceKey;
        }
        catch (Exception)
        {
            windowsCleanInput.Text = "ALT+R";
            windowsReplaceInput.Text = "CTRL+ALT+R";
        }
        var error = new TextBlock { Foreground = Avalonia.Media.Brushes.IndianRed, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var hint = new TextBlock
        {
            Text = "Windows 可使用 CTRL、ALT、SHIFT 加字母、数字或 F1-F11；留空可关闭。程序会创建开始菜单快捷方式，关闭程序后仍可由快捷键启动。升级后请先运行新版一次；若提示占用，请更换组合。",
            FontSize = 12, Foreground = Avalonia.Media.Brush.Parse("#77766F"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        var save = new Button { Content = "保存", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 9 };
        panel.Children.Add(new TextBlock { Text = "剔除游离点" });
        panel.Children.Add(windowsCleanInput);
        panel.Children.Add(new TextBlock { Text = "Photoshop 换字" });
        panel.Children.Add(windowsReplaceInput);
        panel.Children.Add(error); panel.Children.Add(hint); panel.Children.Add(save);
        var dialog = new Window
        {
            Title = "Windows 全局快捷键", Width = 500, SizeToContent = SizeToContent.Height,
            Content = panel, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        save.Click += (_, _) =>
        {
            try
            {
                SetShortcutStatus(ShortcutInstaller.Save(windowsCleanInput.Text ?? "", windowsReplaceInput.Text ?? ""));
                dialog.Close();
            }
            catch (Exception ex) { error.Text = ex.Message; }
        };
        await dialog.ShowDialog(owner);
    }

    internal void ShowMembershipNotice() => MembershipNotice.Show(Status);

    /// <summary>
    /// Only the lower-cased extension is checked, so "scan.PNG" is accepted; file contents are not
    /// examined.
    /// </summary>
    private static bool Supported(string path) =>
        new[] { ".png", ".jpg", ".jpeg", ".bmp", ".webp" }.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Adds one file or walks a folder. The first add after a Photoshop read drops the token and
    /// clears the list, so an exported layer and disk files are never processed together. Files are
    /// stored as full paths, duplicates are ignored, and unsupported or missing paths add nothing.
    /// </summary>
    private void AddPath(string path)
    {
        if (psToken != null) { psToken = null; files.Clear(); }
        if (File.Exists(path) && Supported(path))
        {
            var absolute = Path.GetFullPath(path);
            if (!files.Contains(absolute)) files.Add(absolute);
        }
        else if (Directory.Exists(path))
        {
            // Recursion follows the Recursive checkbox at the moment the folder is added.
            // Inaccessible folders are ignored, and entries marked as reparse points are skipped.
            var options = new EnumerationOptions { RecurseSubdirectories = Recursive.IsChecked == true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var file in Directory.EnumerateFiles(path, "*", options))
            {
                // Skips any file whose path below the added folder has a segment named OK in any
                // case, which is where OriginalOk mode writes results. Adding folder book keeps
                // book/page.jpg but skips book/OK/page_dortebex.png.
                var relative = Path.GetRelativePath(path, file);
                if (!relative.Split(Path.DirectorySeparatorChar).Any(p => p.Equals("OK", StringComparison.OrdinalIgnoreCase))) AddPath(file);
            }
        }
        // Runs for every path, including each file reached by the recursive call, so the count
        // stays current during a folder walk.
        Status.Text = $"待处理：{files.Count} 张";
    }

    private async void AddImages_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Picks without a local path are ignored; AddPath still filters by extension.
            var result = await (TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true, Title = "添加待处理图片", FileTypeFilter = [new FilePickerFileType("图片") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp"] }] }));
            foreach (var file in result) if (file.TryGetLocalPath() is { } path) AddPath(path);
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    private async void AddFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var result = await (TopLevel.GetTopLevel(this)!.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = true }));
            foreach (var folder in result) if (folder.TryGetLocalPath() is { } path) AddPath(path);
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    private async void ChooseOutput_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var folders = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions());
            // Choosing a folder turns off OriginalOk so the results go to the chosen folder.
            if (folders.Count > 0) { Output.Text = folders[0].TryGetLocalPath(); OriginalOk.IsChecked = false; }
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    private void Clear_Click(object? sender, RoutedEventArgs e) { files.Clear(); psToken = null; Status.Text = "列表已清空"; }
    /// <summary>
    /// Offers a copy only when the panel is idle and the drag carries files.
    /// </summary>
    private void Files_DragOver(object? sender, DragEventArgs e) { e.DragEffects = !IsBusy && e.DataTransfer.TryGetFiles() is not null ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }
    private void Files_Drop(object? sender, DragEventArgs e)
    {
        if (IsBusy) return;
        try { foreach (var item in e.DataTransfer.TryGetFiles() ?? []) if (item.TryGetLocalPath() is { } path) AddPath(path); }
        catch (Exception ex) { Status.Text = ex.Message; }
        e.Handled = true;
    }

    /// <summary>
    /// The button uses the same path as the global shortcut.
    /// </summary>
    private async void ReadPhotoshop_Click(object? sender, RoutedEventArgs e) => await ActivateFromShortcutAsync();

    /// <summary>
    /// Exports the current Photoshop layer to a new temp PNG. Output starting with "OK|" is
    /// accepted and its remainder becomes psToken; any other output is thrown and shown in Status.
    /// </summary>
    internal async Task ActivateFromShortcutAsync()
    {
        if (IsBusy) return;
        IsBusy = true; FileActions.IsEnabled = false; RunButton.IsEnabled = false;
        string? export = null;
        try
        {
            if (!await MembershipService.RequireAsync("DotClean")) { Status.Text = MembershipService.AuthorizationMessage; return; }
            // A GUID name keeps repeated reads from reusing a file.
            export = Path.Combine(Path.GetTempPath(), "seltetix-clean-" + Guid.NewGuid().ToString("N") + ".png");
            var script = PhotoshopBridge.CleanScript("export", "", export, "剔除游离点");
            var output = await bridge.ExecuteAsync("Photoshop.Application", script);
            if (!output.StartsWith("OK|")) throw new InvalidOperationException(output);
            // The previous export is deleted only after the new export has succeeded.
            if (psInput != null && File.Exists(psInput)) File.Delete(psInput);
            psInput = export; psToken = output[3..];
            files.Clear(); files.Add(export);
            // Transparency is turned on for every Photoshop read.
            Transparent.IsChecked = true;
            Status.Text = "已读取 PS 图层，请确认参数后点击一键剔除；结果将回传原文档。";
            // Clearing the local hands the file over to psInput, so the finally block does not
            // delete the image now in the list.
            export = null;
        }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { if (export != null && File.Exists(export)) File.Delete(export); IsBusy = false; FileActions.IsEnabled = true; RunButton.IsEnabled = true; }
    }

    /// <summary>
    /// Validates input, saves preferences, builds ProcessingOptions, then takes either the
    /// Photoshop round trip or the batch loop.
    /// </summary>
    private async void Run_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusy || files.Count == 0) { Status.Text = "请先添加图片。"; return; }
        IsBusy = true; RunButton.IsEnabled = false; SettingsPanel.IsEnabled = false; FileActions.IsEnabled = false;
        try
        {
            if (!await MembershipService.RequireAsync("DotClean")) throw new InvalidOperationException(MembershipService.AuthorizationMessage);
            // A value that is not a colour makes SKColor.Parse throw; the outer catch shows the
            // message and nothing is processed.
            var color = SKColor.Parse(BackgroundInput.Text ?? "");
            var suffix = Suffix.Text ?? "";
            // The suffix becomes part of each output file name, so it must be a valid file-name
            // fragment.
            if (suffix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidOperationException("文件名后缀包含无效字符。");
            // An output folder is required only for batch runs that do not write into OK
            // subfolders.
            if (psToken == null && OriginalOk.IsChecked != true && string.IsNullOrWhiteSpace(Output.Text)) throw new InvalidOperationException("请选择输出目录。");

            // The fallbacks apply when a numeric box is empty. Preferences are saved before
            // processing, so they persist even if later steps fail.
            var preferences = new DotCleanPreferences
            {
                Area = (int)(Area.Value ?? 110), Distance = (int)(Distance.Value ?? 8),
                Tolerance = (int)(Tolerance.Value ?? 20), ColorRatio = (int)(ColorRatio.Value ?? 35),
                Background = BackgroundInput.Text ?? "#FFFFFF", Red = Red.IsChecked == true, Yellow = Yellow.IsChecked == true,
                Blue = Blue.IsChecked == true, Transparent = Transparent.IsChecked == true,
                Recursive = Recursive.IsChecked == true, OriginalOk = OriginalOk.IsChecked == true,
                Output = Output.Text ?? "", Suffix = suffix
            };
            preferences.Save();
            // The background is always opaque because alpha is fixed at 255.
            var options = new ProcessingOptions(preferences.Area, new DotCleanColor(color.Red, color.Green, color.Blue, 255), preferences.Tolerance,
                preferences.Red, preferences.Yellow, preferences.Blue, preferences.ColorRatio, preferences.Distance, preferences.Transparent);

            if (psToken != null && psInput != null)
            {
                var output = Path.Combine(Path.GetTempPath(), "seltetix-clean-result-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    Progress.IsIndeterminate = true;
                    // Runs on the thread pool to keep the UI responsive. Removed areas always
                    // become transparent here, whatever the checkbox says.
                    var result = await Task.Run(() => DotCleanImageProcessor.Process(psInput, output, options with { FillRemovedWithTransparency = true }));
                    // Membership is checked again before anything is written back into Photoshop.
                    if (!await MembershipService.RequireAsync("DotClean")) throw new InvalidOperationException(MembershipService.AuthorizationMessage);
                    var script = PhotoshopBridge.CleanScript("import", psToken, output, "剔除游离点");
                    var state = await bridge.ExecuteAsync("Photoshop.Application", script);
                    if (!state.StartsWith("OK|")) throw new InvalidOperationException(state);
                    Status.Text = state[3..];
                    Log.Text = $"剔除 {result.RemovedRegions} 区域 / {result.RemovedPixels} 像素。";
                    // Reached only after a successful import. On failure, psToken and psInput stay
                    // set, so the user can press Run again.
                    psToken = null; files.Clear();
                    File.Delete(psInput); psInput = null;
                    await ReturnToPhotoshopAsync();
                }
                finally { if (File.Exists(output)) File.Delete(output); }
                return;
            }

            // A copy is taken so the loop works on a fixed set of paths.
            var list = files.ToArray();
            int ok = 0, failed = 0;
            Log.Text = "";
            var time = Stopwatch.StartNew();
            for (int index = 0; index < list.Length; index++)
            {
                var input = list[index];
                Status.Text = $"正在处理 {index + 1}/{list.Length}：{Path.GetFileName(input)}";
                Progress.IsIndeterminate = true;
                try
                {
                    // The first item was already covered by the check before the loop. A failed
                    // check on a later item counts as a failure for that item, and the loop
                    // continues.
                    if (index > 0 && !await MembershipService.RequireAsync("DotClean")) throw new InvalidOperationException(MembershipService.AuthorizationMessage);
                    // With OriginalOk, D:\book\p1.jpg is written into D:\book\OK; otherwise every
                    // result goes into the single output folder.
                    var dir = preferences.OriginalOk ? Path.Combine(Path.GetDirectoryName(input)!, "OK") : Path.GetFullPath(preferences.Output);
                    var message = await Task.Run(() => ProcessUnique(input, dir, suffix, options));
                    Log.Text += "✓ " + message + "\n"; ok++;
                }
                catch (Exception ex) { Log.Text += $"失败 {Path.GetFileName(input)}：{ex.Message}\n"; failed++; }
                Progress.IsIndeterminate = false;
                // With three files the bar moves to 33.3, 66.7 and then 100.
                Progress.Value = (index + 1) * 100.0 / list.Length;
            }
            Status.Text = $"完成：成功 {ok}，失败 {failed}，耗时 {time.Elapsed.TotalSeconds:0.0} 秒";
        }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { IsBusy = false; RunButton.IsEnabled = true; SettingsPanel.IsEnabled = true; FileActions.IsEnabled = true; Progress.IsIndeterminate = false; }
    }

    /// <summary>
    /// Brings Photoshop forward after an import; outside macOS the host window is also minimized.
    /// </summary>
    private async Task ReturnToPhotoshopAsync()
    {
        await bridge.ActivateAsync("Photoshop.Application");
        if (!OperatingSystem.IsMacOS() && TopLevel.GetTopLevel(this) is Window window) window.WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Writes the result to a hidden temp PNG inside the target folder, then moves it to the first
    /// free name. It returns the final path with the region and pixel counts. Output is always
    /// .png, whatever the input format.
    /// </summary>
    internal static string ProcessUnique(string input, string directory, string suffix, ProcessingOptions options)
    {
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, ".seltetix-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            var result = DotCleanImageProcessor.Process(input, temporary, options);
            var name = Path.GetFileNameWithoutExtension(input) + suffix;
            // Tries name, name_1, name_2, … in order until a free name is found. For input
            // page.jpg with suffix _dortebex this gives page_dortebex.png, then page_dortebex_1.png,
            // and so on. An existing file is never overwritten.
            for (int index = 0; ; index++)
            {
                var output = Path.Combine(directory, name + (index == 0 ? "" : "_" + index) + ".png");
                if (File.Exists(output)) continue;
                // If another file takes the name between the check and the move, the filter
                // retries with the next index; other IO errors propagate.
                try { File.Move(temporary, output, false); return $"{output}（剔除 {result.RemovedRegions} 区域 / {result.RemovedPixels} 像素）"; }
                catch (IOException) when (File.Exists(output)) { }
            }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
