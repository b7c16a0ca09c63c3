/*
 * Collects transparent PNGs from files, folders, drag and drop, or a layer exported through the
 * bridge, previews hole filling on the selected image, and lets the user correct the automatic
 * repair before writing results. The selected image lives in previewPath with its decoded original
 * and a processed bitmap, while edits keeps one correction object per input path and completed
 * maps inputs to written outputs. Every long operation is bracketed by SetBusy(true) and
 * SetBusy(false), because SetBusy creates the token source that the work reads through
 * cancellation!. Any parameter change runs InvalidateResult, which drops all previews, corrections
 * and completed outputs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Dortebex.AncientBookRestoration.Services;
using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Views;

public partial class HoleFillPanel : UserControl
{
    /// <summary>
    /// Full paths of queued inputs; AddPath rejects duplicates.
    /// </summary>
    private readonly ObservableCollection<string> files = [];
    private readonly PhotoshopBridge bridge = new();
    /// <summary>
    /// A non-null psToken means the list is in layer mode, holding only the temporary PNG in
    /// psInput. ClearPs deletes that file, and adding any ordinary path leaves layer mode first.
    /// </summary>
    private string? psToken, psInput;
    private string? previewPath;
    /// <summary>
    /// Both bitmaps belong to the panel and are disposed before replacement. processed comes from a
    /// rendered correction, a decoded output or a fresh preview.
    /// </summary>
    private SKBitmap? original, processed;
    /// <summary>
    /// Lets LoadSelected reload an output written by a batch run when the image has no correction
    /// entry yet.
    /// </summary>
    private readonly Dictionary<string, (string Path, HoleFillResult Result)> completed = [];
    private HoleFillResult? repairSummary;
    private bool showingAfter;
    /// <summary>
    /// Keyed by input path. Run writes through an entry instead of recomputing, and any entry
    /// changes the Run button label.
    /// </summary>
    private readonly Dictionary<string, HoleRepairEdits> edits = [];
    /// <summary>
    /// Exists only while busy; SetBusy(false) disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Null when nothing is selected or when the selected image has not been previewed or
    /// processed.
    /// </summary>
    private HoleRepairEdits? CurrentEdits => previewPath is not null && edits.TryGetValue(previewPath, out var value) ? value : null;
    public bool IsBusy { get; private set; }
    public HoleFillPanel()
    {
        InitializeComponent();
        FilesList.ItemsSource = files;
        MembershipNotice.Observe(Status);
        try {
            // During a UI check the stored preferences are ignored, so the check always starts
            // from the defaults.
            var settings = Program.UiCheckPath is null ? HoleFillPreferences.Load() : new();
            Area.Value = settings.MaxArea;
            Alpha.Value = settings.AlphaThreshold;
            RepairGaps.IsChecked = settings.RepairGaps;
            GapRadius.Value = settings.GapRadius;
            Recursive.IsChecked = settings.Recursive;
            OriginalOk.IsChecked = settings.OriginalOk;
            Output.Text = settings.Output;
            Suffix.Text = settings.Suffix;
        }
        catch (Exception ex) { Status.Text = "设置读取失败，使用默认值：" + ex.Message; }
        // 任何参数改动都会使上一预览在视觉上过时；同时释放自身持有的整图位图。
        foreach (var control in new Control[] { Area, Alpha, RepairGaps, GapRadius })
            control.PropertyChanged += (_, e) => {
                // PropertyChanged also fires for focus, layout and other properties, so only value
                // and checked changes invalidate the results.
                if (!IsBusy && (e.Property == NumericUpDown.ValueProperty || e.Property == ToggleButton.IsCheckedProperty)) InvalidateResult();
            };
        Preview.RepairSelectionCompleted += RepairSelectionCompleted;
        // Tunnel routing lets the panel see keys before the focused child control consumes them.
        // Shortcuts apply only while the pointer is over the preview.
        AddHandler(KeyDownEvent, (_, e) => {
            if (IsBusy || !Preview.IsPointerOver) return;
            if (e.Key == Key.Escape) { EditMode.SelectedIndex = 0; Preview.CancelRepairSelection(); e.Handled = true; }
            // Testing Control or Meta covers both the Ctrl and Command keys. Adding Shift turns
            // undo into redo.
            if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0
                && e.Key == Key.Z) {
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) RedoEdit_Click(null, new());
                else UndoEdit_Click(null, new());
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Space holds hand mode only while it is pressed over the preview.
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Space && Preview.IsPointerOver) { Preview.SetHandMode(true); e.Handled = true; } }, RoutingStrategies.Tunnel);
        // Key up releases hand mode even after the pointer has left, so hand mode cannot stay
        // stuck on.
        AddHandler(KeyUpEvent, (_, e) => { if (e.Key == Key.Space) Preview.SetHandMode(false); }, RoutingStrategies.Tunnel);
    }
    internal void ShowMembershipNotice() => MembershipNotice.Show(Status);
    /// <summary>
    /// Builds a fresh snapshot from the controls. An empty NumericUpDown has a null Value, which
    /// falls back to 110, 128 or 1.
    /// </summary>
    private HoleFillPreferences Settings() => new() {
        MaxArea = (int)(Area.Value ?? 110),
        AlphaThreshold = (int)(Alpha.Value ?? 128),
        RepairGaps = RepairGaps.IsChecked == true,
        GapRadius = (int)(GapRadius.Value ?? 1),
        Recursive = Recursive.IsChecked == true,
        OriginalOk = OriginalOk.IsChecked == true,
        Output = Output.Text ?? "",
        Suffix = Suffix.Text ?? ""
    };
    internal void SavePreferences()
    {
        // A UI check run leaves the stored preferences untouched.
        if (Program.UiCheckPath is not null) return;
        try { Settings().Save(); }
        catch (Exception ex) { Status.Text = "补孔设置保存失败：" + ex.Message; }
    }
    /// <summary>
    /// Enables or disables every input control together. The compare and markers controls come back
    /// only when there is something to show. A true call creates the token source for the coming
    /// operation, and a false call releases it.
    /// </summary>
    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        SettingsPanel.IsEnabled = !busy; FileActions.IsEnabled = !busy; FilesList.IsEnabled = !busy;
        RunButton.IsEnabled = !busy; CompareButton.IsEnabled = !busy && processed is not null; CancelButton.IsVisible = busy;
        ShowRepairsCheck.IsEnabled = !busy && repairSummary is not null;
        UpdateEditTools();
        // Busy work shows an indeterminate bar; the batch loop in Run switches it to real
        // percentages.
        Progress.IsIndeterminate = busy;
        if (busy)
            cancellation = new CancellationTokenSource();
        else { cancellation?.Dispose(); cancellation = null; }
    }
    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Only signals the token. The running handler notices it at its checkpoints, and its
        // finally block restores the controls.
        cancellation?.Cancel();
        Status.Text = "正在取消，请稍候…";
    }
    /// <summary>
    /// Clears the results of every image, not only the selected one, because they were all computed
    /// with the old parameters. The original bitmap is kept and shown again.
    /// </summary>
    private void InvalidateResult()
    {
        if (IsBusy) return;
        completed.Clear();
        edits.Clear();
        ClearRepairMarks();
        UpdateEditTools();
        processed?.Dispose();
        processed = null;
        CompareButton.IsEnabled = false;
        if (original is not null) Preview.SetImage(original, true);
        SetComparisonState(false);
    }
    private void ClearRepairMarks()
    {
        repairSummary = null;
        ShowRepairsCheck.IsChecked = false;
        ShowRepairsCheck.IsEnabled = false;
        Preview.ShowRepairs = false;
        Preview.SetRepairs(null, null);
    }
    /// <summary>
    /// The checkbox stays off while busy; the next SetBusy(false) turns it on again because
    /// repairSummary is now set.
    /// </summary>
    private void AttachRepairs(HoleFillResult summary)
    {
        repairSummary = summary;
        ShowRepairsCheck.IsEnabled = !IsBusy;
        Preview.SetRepairs(summary.RepairPixels, summary.RepairBounds);
    }
    private void ShowRepairs_Click(object? sender, RoutedEventArgs e)
    {
        Preview.ShowRepairs = ShowRepairsCheck.IsChecked == true;
        Preview.InvalidateVisual();
    }
    /// <summary>
    /// Releases the bitmaps and preview content of the selected image but keeps edits and
    /// completed, so selecting the image again can restore its result.
    /// </summary>
    private void ClearPreview()
    {
        ClearRepairMarks();
        original?.Dispose();
        original = null;
        processed?.Dispose();
        processed = null;
        previewPath = null;
        CompareButton.IsEnabled = false;
        Preview.DisposeContent();
        EditMode.SelectedIndex = 0;
        UpdateEditTools();
        SetComparisonState(false);
    }
    /// <summary>
    /// Deletes the temporary exported layer and leaves layer mode.
    /// </summary>
    private void ClearPs()
    {
        psToken = null;
        if (psInput is not null && File.Exists(psInput)) File.Delete(psInput);
        psInput = null;
    }
    /// <summary>
    /// Unlike ClearPreview, this also discards every correction.
    /// </summary>
    internal void Cleanup()
    {
        ClearPreview();
        edits.Clear();
        ClearPs();
    }
    /// <summary>
    /// Adds a PNG file, or every PNG under a folder, as a normalized full path. Anything else gets
    /// a status message and is skipped.
    /// </summary>
    private void AddPath(string path)
    {
        // Adding an ordinary path while in layer mode first discards the exported layer, the list
        // and the preview.
        if (psToken is not null) { ClearPs(); files.Clear(); ClearPreview(); }
        if (File.Exists(path))
        {
            if (!Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)) { Status.Text = "仅支持透明 PNG；PSD 请使用读取 PS 图层。"; return; }
            var full = Path.GetFullPath(path);
            if (!files.Contains(full)) files.Add(full);
        }
        else if (Directory.Exists(path))
        {
            // Inaccessible folders are skipped instead of throwing, and reparse points are not
            // followed, which avoids walking through linked folders.
            var options = new EnumerationOptions { RecurseSubdirectories = Recursive.IsChecked == true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            var outputDirectory = string.IsNullOrWhiteSpace(Output.Text) ? null : Path.GetFullPath(Output.Text);
            foreach (var file in Directory.EnumerateFiles(path, "*", options))
            {
                var parts = Path.GetRelativePath(path, file).Split(Path.DirectorySeparatorChar);
                // Skips anything below a folder named 补孔OK or OK. Run creates 补孔OK folders next to
                // inputs when OriginalOk is set, so re-adding a folder does not pick up earlier
                // outputs.
                if (parts.Any(p => p.Equals("补孔OK", StringComparison.OrdinalIgnoreCase) || p.Equals("OK", StringComparison.OrdinalIgnoreCase))) continue;
                // Appending a separator makes the prefix test match whole folders only. With
                // output D:\out, D:\out\a.png is skipped but D:\outside\a.png is kept.
                if (outputDirectory is not null && Path.GetFullPath(file).StartsWith(outputDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                // Each PNG goes through the file branch above, which normalizes the path and
                // removes duplicates.
                if (Path.GetExtension(file).Equals(".png", StringComparison.OrdinalIgnoreCase)) AddPath(file);
            }
        }
        Status.Text = $"待处理：{files.Count} 张";
        // Selecting the first entry raises Selection_Changed, which loads its preview.
        if (FilesList.SelectedIndex < 0 && files.Count > 0) FilesList.SelectedIndex = 0;
    }
    private async void AddImages_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Picked items without a local file path are skipped silently.
            var top = TopLevel.GetTopLevel(this)!;
            var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "添加透明 PNG", AllowMultiple = true, FileTypeFilter = [new FilePickerFileType("透明 PNG") { Patterns = ["*.png"] }] });
            foreach (var file in picked)
            {
                var path = file.TryGetLocalPath();
                if (path is not null) AddPath(path);
            }
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    private async void AddFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var top = TopLevel.GetTopLevel(this)!;
            var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = true });
            foreach (var folder in picked)
            {
                var path = folder.TryGetLocalPath();
                if (path is not null) AddPath(path);
            }
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    private async void ChooseOutput_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var folders = await (TopLevel.GetTopLevel(this)!).StorageProvider.OpenFolderPickerAsync(new());
            // An explicit output folder turns off writing beside the originals, and the choice is
            // saved at once.
            if (folders.Count > 0) { Output.Text = folders[0].TryGetLocalPath(); OriginalOk.IsChecked = false; SavePreferences(); }
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }
    private void Clear_Click(object? sender, RoutedEventArgs e) { files.Clear(); completed.Clear(); edits.Clear(); ClearPs(); ClearPreview(); Status.Text = "列表已清空"; }
    /// <summary>
    /// Offers copy only when idle and the drag carries files.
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
    /// Loads the selected image into the preview. Reselecting the image already shown returns
    /// early, so its bitmaps and state are kept. A decode failure throws, and callers turn the
    /// exception into status text.
    /// </summary>
    private void LoadSelected()
    {
        if (FilesList.SelectedItem is not string path || path == previewPath) return;
        ClearPreview();
        original = SKBitmap.Decode(path) ?? throw new InvalidOperationException("无法读取所选 PNG。");
        previewPath = path;
        Preview.SetImage(original);
        SetComparisonState(false);
        // A stored correction is rendered from the original and shown as the after image.
        if (edits.TryGetValue(path, out var correction))
        {
            correction.ValidateSource(path);
            processed = correction.Render(original);
            AttachRepairs(correction.Summary());
            Preview.SetImage(processed, true);
            SetComparisonState(true);
        }
        else if (completed.TryGetValue(path, out var done) && File.Exists(done.Path))
        {
            processed = SKBitmap.Decode(done.Path);
            CompareButton.IsEnabled = processed is not null;
            if (processed is not null) { edits[path] = new(processed, done.Result, path); AttachRepairs(done.Result); }
        }
        UpdateEditTools();
    }
    private void Selection_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Ignored while busy: LoadSelected disposes the bitmaps that running work may be reading.
        if (IsBusy) return;
        try { LoadSelected(); } catch (Exception ex) { Status.Text = ex.Message; }
    }
    private void Compare_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusy || original is null || processed is null) return;
        // Only swaps the displayed bitmap, so zoom and repair markers stay as they are.
        var showAfter = !showingAfter;
        Preview.SetImage(showAfter ? processed : original, true);
        SetComparisonState(showAfter);
    }
    private void SetComparisonState(bool after)
    {
        showingAfter = after;
        CompareButton.Content = after ? "当前：补孔后 · 点击切换" : "当前：原图 · 点击切换";
        // The compare button is re-evaluated together with its label.
        CompareButton.IsEnabled = !IsBusy && processed is not null;
    }
    private void UpdateEditTools()
    {
        // Returns quietly while the named controls are still null.
        if (EditTools is null || EditMode is null) return;
        var correction = CurrentEdits;
        // Tools need a current correction for an image that is still in the list. After a layer
        // result is sent back the list is cleared, and the tools go off.
        EditTools.IsEnabled = !IsBusy && processed is not null && correction is not null
            && previewPath is not null && files.Contains(previewPath);
        UndoEdit.IsEnabled = correction?.CanUndo == true;
        RedoEdit.IsEnabled = correction?.CanRedo == true;
        // While the tools are disabled the preview gets mode 0, so drags are never read as edits.
        Preview.RepairEditMode = EditTools.IsEnabled ? EditMode.SelectedIndex : 0;
        RunButton.Content = edits.Count > 0 ? "确认并输出修补结果" : "一键填补字内小孔";
    }
    private void EditMode_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (Preview is null || EditMode is null) return;
        // An unfinished selection from the previous mode is dropped.
        Preview.CancelRepairSelection();
        UpdateEditTools();
        // 无论从何种状态切换，绘制前自动切回修补图，并打开修补标记。
        Preview.SetHandMode(false);
        // Entering an edit mode always shows the corrected image with its markers, so the user
        // edits what they can see.
        if (EditMode.SelectedIndex > 0 && processed is not null && CurrentEdits is not null)
        {
            Preview.SetImage(processed, true);
            SetComparisonState(true);
            ShowRepairsCheck.IsChecked = true;
            ShowRepairs_Click(null, new());
        }
        if (EditHint is not null) EditHint.Text = EditMode.SelectedIndex switch {
            1 => "点击取消一处误补，拖框批量取消；只恢复本次修补，不擦原笔画。",
            2 => "按住左键圈住一处漏孔，松开自动追加；仅在圈内找孔，不整块涂满。",
            _ => "先预览，再选择取消误补／追加补漏；空格拖动平移，Esc返回浏览。"
        };
    }
    /// <summary>
    /// Re-renders the whole corrected bitmap from the original after every edit, undo, redo or
    /// reset, then refreshes the markers, the comparison state and the tool states.
    /// </summary>
    private void RefreshCorrected(string message)
    {
        var correction = CurrentEdits;
        if (correction is null || original is null) return;
        processed?.Dispose();
        processed = correction.Render(original);
        Preview.SetImage(processed, true);
        AttachRepairs(correction.Summary());
        SetComparisonState(true);
        ShowRepairsCheck.IsChecked = true;
        ShowRepairs_Click(null, new());
        UpdateEditTools();
        Status.Text = $"{message} 当前修补 {correction.PixelCount} 像素，确认后点击输出。";
    }
    /// <summary>
    /// Applies one selection made on the preview. Mode 1 removes fills at a click or inside a
    /// region, and mode 2 adds fills found inside a lasso.
    /// </summary>
    private async void RepairSelectionCompleted(SKPoint[] points, bool click)
    {
        if (IsBusy || CurrentEdits is not { } correction || original is null) return;
        var mode = EditMode.SelectedIndex;
        if (mode == 0) return;
        // Adding needs a real lasso: at least three points, not a click.
        if (mode == 2 && (click || points.Length < 3))
        {
            Status.Text = "请按住左键圈住漏孔，松开后自动追加。";
            return;
        }
        // The options are read before SetBusy disables the settings.
        var options = Settings().Options();
        // The hit radius is six screen pixels converted to image pixels; at zoom 2 it is 3 image
        // pixels.
        var radius = (float)(6.0 / Preview.Zoom);
        SetBusy(true);
        try
        {
            if (!await MembershipService.RequireAsync("HoleFill")) { Status.Text = MembershipService.AuthorizationMessage; return; }
            if (previewPath is not null) correction.ValidateSource(previewPath);
            // Runs on the thread pool. Only the add path receives the token.
            var changed = await System.Threading.Tasks.Task.Run(() => mode == 1
                ? correction.Remove(points, click, radius)
                : correction.Add(original, points, options, cancellation!.Token));
            // Zero changed pixels still refreshes the view but shows a hint instead of a count.
            RefreshCorrected(changed == 0
                ? "选区内没有可纠正的小孔，可缩小圈选或调整参数重新预览。"
                : mode == 1 ? $"已取消误补 {changed} 像素。" : $"已追加补漏 {changed} 像素。");
        }
        catch (OperationCanceledException) { Status.Text = "局部识别已取消。"; }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// The EditTools check also stops keyboard shortcuts from editing while the tools are off.
    /// </summary>
    private void UndoEdit_Click(object? sender, RoutedEventArgs e)
    { if (!IsBusy && EditTools.IsEnabled && (CurrentEdits?.Undo() ?? false)) RefreshCorrected("已撤销上一步纠正。"); }
    private void RedoEdit_Click(object? sender, RoutedEventArgs e)
    { if (!IsBusy && EditTools.IsEnabled && (CurrentEdits?.Redo() ?? false)) RefreshCorrected("已重做纠正。"); }
    private void ResetEdit_Click(object? sender, RoutedEventArgs e)
    {
        // Resetting goes back to the automatic result and is itself undoable.
        if (!IsBusy && EditTools.IsEnabled && CurrentEdits is { } correction)
        {
            correction.Reset();
            RefreshCorrected("已还原自动结果，可撤销。");
        }
    }
    private void Fit_Click(object? sender, RoutedEventArgs e) => Preview.FitImage();
    private void Actual_Click(object? sender, RoutedEventArgs e) => Preview.SetZoom(1.0);
    /// <summary>
    /// Self-check run only in UI check mode. It drives the panel like a user and throws on the
    /// first mismatch: zoom kept across comparisons, invalidation after a parameter change, marker
    /// count equal to filled pixels, edit, undo and redo round trips, and corrections kept across
    /// image switches.
    /// </summary>
    internal async System.Threading.Tasks.Task VerifyPreviewAsync(string path)
    {
        if (!Program.HoleFillUiCheck) throw new InvalidOperationException("仅用于隔离的 UI 验收。");
        AddPath(path);
        LoadSelected();
        var options = Settings().Options();
        // processed is assigned directly, so showingAfter is still false from LoadSelected.
        processed = await Task.Run(() => StrokeHoleFiller.Fill(original!, options, out _, preview: false));
        CompareButton.IsEnabled = true;
        Preview.SetImage(processed, true);
        UpdateLayout(); // 面板刚显示时尚未布局；先完成布局，免得挂起的适应画布稍后覆盖 1.2 倍缩放。
        Preview.SetZoom(1.2);
        // 只切前后图，不触发完整预览；否则会重算并重置缩放。
        Compare_Click(null, new()); Compare_Click(null, new());
        // Two toggles go to after and back, so the view must be on the original with zoom still
        // 1.2.
        if (showingAfter || Math.Abs(Preview.Zoom - 1.2) > .001) throw new("前后切换缩放丢失。") ;
        // Changing the area raises PropertyChanged, and InvalidateResult must disable the compare
        // button.
        Area.Value = 111;
        if (CompareButton.IsEnabled) throw new("参数改变后旧预览未失效。");
        // 恢复默认参数，让后续的修补标记核验走真实的“预览修补”路径，而不是人工染色。
        Area.Value = 110;
        options = Settings().Options();
        var repaired = await Task.Run(() => (Output: StrokeHoleFiller.Fill(original!, options, out var summary, preview: true), Summary: summary));
        processed = repaired.Output;
        Preview.SetImage(processed, true);
        CompareButton.IsEnabled = true;
        AttachRepairs(repaired.Summary);
        SetComparisonState(true);
        ShowRepairsCheck.IsChecked = true;
        ShowRepairs_Click(null, new());
        if (repaired.Summary.RepairPixels?.Length != repaired.Summary.FilledPixels || !Preview.ShowRepairs)
            throw new("修补标记不匹配。");
        Compare_Click(null, new()); Compare_Click(null, new());
        if (!Preview.ShowRepairs || !showingAfter || Math.Abs(Preview.Zoom - 1.2) > .001)
            throw new("标记切换丢失。");
        // InvalidateResult cleared edits, so a fresh entry is made for the new preview.
        edits[previewPath!] = new(processed, repaired.Summary, previewPath!);
        UpdateEditTools();
        var pixels = repaired.Summary.RepairPixels!;
        if (pixels.Length > 0)
        {
            // Repair pixels are row-major indices. With width 100, index 250 is the pixel centre
            // (50.5, 2.5).
            var point = new SKPoint(pixels[0] % original!.Width + .5f, pixels[0] / original.Width + .5f);
            var before = CurrentEdits!.PixelCount;
            CurrentEdits.Remove([point], true, 2f);
            RefreshCorrected("取消误补检查");
            if (CurrentEdits.PixelCount >= before) throw new("取消误补未生效。");
            UndoEdit_Click(null, new());
            if (CurrentEdits.PixelCount != before) throw new("撤销未还原。");
            RedoEdit_Click(null, new());
            // Redo then undo leaves the count at before, with a redo available.
            UndoEdit_Click(null, new());
        }
        // 切换图片后编辑控件会跟随当前图片变化；纠正必须随其图片保存。
        var scratch = Path.Combine(Program.UiCheckPath!, "切图核验.png");
        // The copy has the same content at another path and no correction, which gives a second
        // list entry.
        File.Copy(path, scratch, true);
        AddPath(scratch);
        var correction = CurrentEdits!;
        var beforeSwitch = correction.PixelCount;
        // The correction object is held directly, so its count can be compared after switching
        // back.
        if (pixels.Length > 0) correction.Remove([new SKPoint(pixels[0] % original!.Width + .5f, pixels[0] / original.Width + .5f)], true, 2f);
        var afterRemove = correction.PixelCount;
        // Selecting the unprocessed copy must leave the tools disabled.
        FilesList.SelectedIndex = 1;
        if (EditTools.IsEnabled) throw new("未预览图片不应启用纠正。");
        FilesList.SelectedIndex = 0;
        // Switching back renders from the stored correction, which must still hold the removal.
        if (CurrentEdits?.PixelCount != afterRemove) throw new("切图丢失纠正。");
        if (pixels.Length > 0)
        {
            UndoEdit_Click(null, new());
            if (CurrentEdits!.PixelCount != beforeSwitch) throw new("切图丢失撤销。");
        }
        // The copy leaves the list. Toggling the mode then runs EditMode_Changed and ends in
        // browse mode.
        files.Remove(scratch);
        EditMode.SelectedIndex = 1;
        EditMode.SelectedIndex = 0;
        Status.Text = "预览：可点击／框选取消误补，圈选追加漏孔；纠正后确认输出。";
    }
    /// <summary>
    /// Loading happens before going busy, so a load error is reported without touching the token
    /// source.
    /// </summary>
    private async void Preview_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        try { LoadSelected(); if (original is null) { Status.Text = "请先添加并选中一张透明 PNG。"; return; } }
        catch (Exception ex) { Status.Text = ex.Message; return; }
        SavePreferences();
        var options = Settings().Options();
        SetBusy(true);
        try
        {
            if (!await MembershipService.RequireAsync("HoleFill")) { Status.Text = MembershipService.AuthorizationMessage; return; }
            // The membership check can take time; a cancel during it stops the run before the fill
            // starts.
            cancellation!.Token.ThrowIfCancellationRequested();
            var repaired = await Task.Run(() => (Output: StrokeHoleFiller.Fill(original!, options, out var summary, cancellation!.Token, preview: true), Summary: summary));
            // A result that arrives after cancellation is disposed and never shown.
            if (cancellation!.Token.IsCancellationRequested) { repaired.Output.Dispose(); cancellation.Token.ThrowIfCancellationRequested(); }
            processed?.Dispose();
            processed = repaired.Output;
            // A new preview replaces any earlier correction for this image.
            edits[previewPath!] = new(processed, repaired.Summary, previewPath!);
            Preview.SetImage(processed, true);
            AttachRepairs(repaired.Summary);
            SetComparisonState(true);
            Status.Text = $"预览：填补 {repaired.Summary.FilledRegions} 处 / {repaired.Summary.FilledPixels} 像素（尚未输出）。可切换原图／补孔后对照。";
        }
        catch (OperationCanceledException) { Status.Text = "预览已取消。"; }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// Exports the current layer through the bridge to a new temporary PNG. A reply must start with
    /// OK|, and the rest is kept as the token used later for import.
    /// </summary>
    private async void ReadPhotoshop_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusy) { return; }
        SetBusy(true);
        string? tempInput = null;
        try
        {
            if (!await MembershipService.RequireAsync("HoleFill")) { Status.Text = MembershipService.AuthorizationMessage; return; }
            tempInput = Path.Combine(Path.GetTempPath(), "abr-hole-" + Guid.NewGuid().ToString("N") + ".png");
            var result = await bridge.ExecuteAsync("Photoshop.Application", PhotoshopBridge.CleanScript("export", "", tempInput, "字内部补孔"));
            if (!result.StartsWith("OK|")) throw new InvalidOperationException(result);
            cancellation!.Token.ThrowIfCancellationRequested();
            // The previous list is discarded only after a successful export.
            ClearPs(); files.Clear(); ClearPreview();
            // Clearing tempInput hands the file to psInput, so the finally block does not delete
            // it; ClearPs deletes it later.
            psToken = result[3..]; psInput = tempInput; tempInput = null;
            files.Add(psInput!);
            FilesList.SelectedIndex = 0;
            LoadSelected();
            Status.Text = "已读取 PS 图层（含蒙版效果）。预览确认后一键补孔，将回传新层，原层保留。";
        }
        catch (OperationCanceledException) { Status.Text = "读取已取消。"; }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { if (tempInput is not null && File.Exists(tempInput)) File.Delete(tempInput); SetBusy(false); }
    }
    /// <summary>
    /// In layer mode it writes one result and sends it back through the bridge. Otherwise it
    /// processes a copy of the list into output files, preferring each image's stored correction
    /// over a fresh fill.
    /// </summary>
    private async void Run_Click(object? sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        if (files.Count == 0) { Status.Text = "请先添加 PNG 或读取 PS 图层。"; return; }
        SavePreferences();
        var settings = Settings();
        SetBusy(true);
        try
        {
            if (!await MembershipService.RequireAsync("HoleFill")) { Status.Text = MembershipService.AuthorizationMessage; return; }
            // The suffix is checked once, before any file is written.
            if (settings.Suffix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidOperationException("文件名后缀包含无效字符。");
            if (psToken is not null && psInput is not null)
            {
                var temporary = Path.Combine(Path.GetTempPath(), "abr-hole-result-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    edits.TryGetValue(psInput, out var correction);
                    var result = await Task.Run(() => correction is not null
                        ? correction.Write(psInput, temporary, cancellation!.Token)
                        : StrokeHoleFiller.Process(psInput, temporary, settings.Options(), cancellation!.Token, preview: true));
                    cancellation!.Token.ThrowIfCancellationRequested();
                    // A result with no filled pixels is not imported.
                    if (result.FilledPixels == 0) { Status.Text = "未找到符合参数的小孔，未回传新层。可调大面积或尝试细缝修补。"; return; }
                    // Membership is checked again right before the import.
                    if (!await MembershipService.RequireAsync("HoleFill")) throw new InvalidOperationException(MembershipService.AuthorizationMessage);
                    cancellation!.Token.ThrowIfCancellationRequested();
                    // The import call takes no token, so cancel is disabled once it begins; the
                    // finally block re-enables it.
                    CancelButton.IsEnabled = false;
                    var imported = await bridge.ExecuteAsync("Photoshop.Application", PhotoshopBridge.CleanScript("import", psToken!, temporary, "字内部补孔"));
                    if (!imported.StartsWith("OK|")) throw new InvalidOperationException(imported);
                    Log.Text = $"填补 {result.FilledRegions} 处 / {result.FilledPixels} 像素。\n{imported[3..]}";
                    Status.Text = "补孔完成，已回传 PS；原层隐藏保留，可一次撤销。";
                    processed?.Dispose(); processed = SKBitmap.Decode(temporary);
                    if (processed is not null)
                    {
                        Preview.SetImage(processed, true);
                        AttachRepairs(result);
                        SetComparisonState(true);
                    }
                    files.Clear();
                    ClearPs();
                    await bridge.ActivateAsync("Photoshop.Application");
                    // After a successful import the layer state is cleared and the bridge's target
                    // is activated. The window is minimized except on macOS.
                    if (!OperatingSystem.IsMacOS() && TopLevel.GetTopLevel(this) is Window window) window.WindowState = WindowState.Minimized;
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                return;
            }
            // With OriginalOk, results go into a 补孔OK folder beside each input; otherwise an
            // output folder is required.
            if (!settings.OriginalOk && string.IsNullOrWhiteSpace(settings.Output)) throw new InvalidOperationException("请选择输出目录。");
            var snapshot = files.ToArray();
            var success = 0; var failed = 0;
            Log.Text = "";
            var stopwatch = Stopwatch.StartNew();
            for (var index = 0; index < snapshot.Length; index++)
            {
                cancellation!.Token.ThrowIfCancellationRequested();
                // The first image relies on the check made above; each later image checks again.
                if (index > 0 && !await MembershipService.RequireAsync("HoleFill")) throw new InvalidOperationException(MembershipService.AuthorizationMessage);
                var input = snapshot[index];
                Status.Text = $"正在补孔 {index + 1}/{snapshot.Length}：{Path.GetFileName(input)}";
                try
                {
                    var directory = settings.OriginalOk
                        ? Path.Combine(Path.GetDirectoryName(input)!, "补孔OK")
                        : Path.GetFullPath(settings.Output);
                    edits.TryGetValue(input, out var correction);
                    var result = await Task.Run(() => ProcessUnique(input, directory, settings.Suffix, settings.Options(), cancellation!.Token, correction));
                    // A failing image is logged and the loop continues. A cancellation is rethrown
                    // to end the batch, keeping the outputs already written.
                    completed[input] = result;
                    if (input == previewPath)
                    {
                        processed?.Dispose();
                        processed = SKBitmap.Decode(result.Path);
                        if (processed is not null)
                        {
                            // An existing correction is kept; only an image without one gets a new
                            // entry from the output.
                            if (!edits.ContainsKey(input)) edits[input] = new(processed, result.Result, input);
                            Preview.SetImage(processed, true); AttachRepairs(result.Result); SetComparisonState(true);
                        }
                    }
                    Log.Text += $"✓ {result.Path}（{result.Result.FilledRegions} 处 / {result.Result.FilledPixels} 像素）\n";
                    success++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Log.Text += $"失败 {Path.GetFileName(input)}：{ex.Message}\n"; failed++; }
                Progress.IsIndeterminate = false;
                // With 4 images, finishing the second sets the bar to 50.
                Progress.Value = (index + 1) * 100.0 / snapshot.Length;
            }
            Status.Text = $"补孔完成：成功 {success}，失败 {failed}，耗时 {stopwatch.Elapsed.TotalSeconds:0.0} 秒。";
        }
        catch (OperationCanceledException) { Status.Text = "处理已取消，已完成的结果保留。"; }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { CancelButton.IsEnabled = true; SetBusy(false); }
    }
    /// <summary>
    /// Writes the result to a hidden temporary name inside the target folder first, then moves it
    /// to the first free name. For a.png with suffix _fix the candidates are a_fix.png, then
    /// a_fix_1.png, a_fix_2.png and so on.
    /// </summary>
    public static (string Path, HoleFillResult Result) ProcessUnique(string input, string directory, string suffix, HoleFillOptions options, CancellationToken cancellation = default, HoleRepairEdits? corrections = null)
    {
        Directory.CreateDirectory(directory);
        // A failed repair attempt must leave no half-written PNG behind.
        var held = Path.Combine(directory, $".abr-hole-{Guid.NewGuid():N}.png");
        try
        {
            var result = corrections is not null
                ? corrections.Write(input, held, cancellation)
                : StrokeHoleFiller.Process(input, held, options, cancellation, true);
            var name = Path.GetFileNameWithoutExtension(input) + suffix;
            for (var n = 0; ; n++)
            {
                cancellation.ThrowIfCancellationRequested();
                var output = Path.Combine(directory, name + (n == 0 ? "" : "_" + n) + ".png");
                if (File.Exists(output)) continue;
                // File.Move without overwrite throws when the target already exists. The filter
                // retries the next name only in that case; other I/O errors propagate.
                try { File.Move(held, output); return (output, result); }
                catch (IOException) when (File.Exists(output)) { continue; }
            }
        }
        finally { if (File.Exists(held)) File.Delete(held); }
    }
}
