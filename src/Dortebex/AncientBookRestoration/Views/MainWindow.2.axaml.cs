using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Dortebex.AncientBookRestoration.Controls;
using Dortebex.AncientBookRestoration.Models;
using Dortebex.AncientBookRestoration.Services;
using SkiaSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Dortebex.AncientBookRestoration.Views;

public partial class MainWindow : Window
{
    private async void UpdateMember()
    {
        // The state object is captured once so the identity check after the await can tell whether
        // a newer state replaced it.
        var state = MembershipService.State;
        MemberName.Text = state.IsLoggedIn
            ? (string.IsNullOrWhiteSpace(state.Nickname) ? state.Account : state.Nickname)
            : "未登录";
        MemberStatus.Text = state.IsEntitled
            ? (state.IsOffline ? "离线宽限" : "已授权")
            : (state.IsLoggedIn ? "待开通授权" : "会员登录");
        var avatar = await MembershipService.LoadAvatarAsync(state.AvatarUrl);
        // The avatar load is awaited, so the membership state may have changed meanwhile; a stale
        // avatar is disposed instead of shown so it cannot overwrite the newer state's picture.
        if (!ReferenceEquals(state, MembershipService.State))
        {
            avatar?.Dispose();
            return;
        }
        (MemberAvatar.Source as IDisposable)?.Dispose();
        MemberAvatar.Source = avatar;
    }

    private void ShowHoleFill_Click(object sender, RoutedEventArgs e) => ShowHoleFill();
    private void ShowHoleFill()
    {
        // Switching modules is blocked while an export or any panel is busy, so a running job
        // keeps its panel visible.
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
    /// Each step multiplies or divides by 1.2, so zooming in then out returns to the same ratio.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => Preview.SetZoom(Preview.Zoom * 1.2);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => Preview.SetZoom(Preview.Zoom / 1.2);
    private void ActualSize_Click(object sender, RoutedEventArgs e) => Preview.SetZoom(1);
    private void Fit_Click(object sender, RoutedEventArgs e) => Preview.FitImage();

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Closing is refused while any export or panel job is running, so work in progress is
        // never torn down mid-write.
        if (exporting || CleanPanel.IsBusy || ReplacementPanel.IsBusy || HolePanel.IsBusy)
        {
            e.Cancel = true;
            StatusText.Text = "正在导出，请完成后关闭窗口。";
        }

        // Preferences are saved and activation is cancelled only when closing actually proceeds; a
        // cancelled close must leave the hole panel and activation running.
        if (!e.Cancel)
        {
            HolePanel.SavePreferences();
            activationCancellation.Cancel();
        }
        base.OnClosing(e);
    }

    private void CaptureUi(string name, double scale = 1)
    {
        // Pixel size and DPI are both scaled, so a scale of 2 gives an image twice the window size
        // at 192 DPI with the same layout.
        using var bitmap = new RenderTargetBitmap(
            new PixelSize(
                (int)(Bounds.Width * scale),
                (int)(Bounds.Height * scale)),
            new Vector(96 * scale, 96 * scale));
        bitmap.Render(this);
        // Only valid when a UI check path is set; the null-forgiving operator assumes the caller
        // checked it.
        bitmap.Save(Path.Combine(Program.UiCheckPath!, name + ".png"),
            new PngBitmapEncoderOptions());
    }

    private void SavePreferences()
    {
        // Preferences are not written during a UI check run, so captures never overwrite the
        // user's settings.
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

    private void Recommend_Click(object sender, RoutedEventArgs e)
    {
        if (recommendation == null)
        {
            StatusText.Text = "请先导入图片。";
            return;
        }
        // The flag suppresses Parameter_ValueChanged while four inputs are set, so no debounced
        // refresh is queued per input; one refresh runs at the end instead.
        changingRecommendation = true;
        MinAreaInput.Value = recommendation.MinArea;
        MinWidthInput.Value = recommendation.MinWidth;
        MinHeightInput.Value = recommendation.MinHeight;
        MergeDistanceInput.Value = recommendation.MergeDistance;
        changingRecommendation = false;
        // A pending debounced refresh is stopped because the immediate refresh below already
        // covers it.
        previewTimer.Stop();
        RefreshPreview();
    }

    private async void ChooseDirectory_Click(object sender, RoutedEventArgs e)
    {
        await ChooseDirectory();
    }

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
            // A picked folder with no local path cannot take exported files, so it is reported as
            // an error instead of stored.
            if (path == null) throw new IOException("请选择本地目录。");
            ExportDirectoryInput.Text = path;
            SavePreferences();
        }
        catch (Exception error)
        {
            StatusText.Text = "选择目录失败：" + error.Message;
        }
    }

    private void BrushCheck_Click(object sender, RoutedEventArgs e)
    {
        Preview.BrushEnabled = BrushCheck.IsChecked == true;
    }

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
            // The previous image is disposed before decoding; if decoding fails, yuantu still
            // refers to the disposed bitmap, and the later state resets are skipped.
            yuantu?.Dispose();
            await using var stream = await file.OpenReadAsync();
            using SKBitmap bitmap = SKBitmap.Decode(stream)
                ?? throw new InvalidDataException("无法解码该 PNG。文件可能已损坏。");
            // Pixels are copied to Bgra8888 so alpha extraction sees one fixed layout whatever
            // format the PNG decoded to.
            yuantu = bitmap.Copy(SKColorType.Bgra8888)
                ?? throw new InvalidDataException("无法转换 PNG 像素格式。");
            alphaPixels = Dortebex.AncientBookRestoration.Services.CharacterExtractor.ExtractAlpha(yuantu);
            // Cached components and the threshold sentinel of -1 are reset so the next refresh
            // always rebuilds components for the new image.
            cachedComponents = null;
            manualStrokes.Clear();
            cachedAlphaThreshold = -1;
            FileText.Text = file.Name;
            DropHint.IsVisible = false;
            Preview.SetImage(yuantu, false);
            RefreshPreview();
        }
        catch (Exception error)
        {
            StatusText.Text = "导入失败：" + error.Message;
        }
    }

    private void DropZone_DragEnter(object sender, DragEventArgs e) => UpdateDragState(e);
    private void DropZone_DragOver(object sender, DragEventArgs e) => UpdateDragState(e);

    private void UpdateDragState(DragEventArgs e)
    {
        bool has_png = FindFirstPng(e) != null;
        e.DragEffects = has_png ? DragDropEffects.Copy : DragDropEffects.None;
        DropZone.BorderBrush = has_png ? Brushes.SeaGreen : Brushes.IndianRed;
        DropZone.BorderThickness = new Thickness(3);
        StatusText.Text = has_png ? "松开鼠标即可导入 PNG" : "仅支持拖入 PNG 图片";
    }

    private void DropZone_DragLeave(object sender, DragEventArgs e)
    {
        ResetDropZoneStyle();
        StatusText.Text = yuantu == null ? "就绪：请拖入透明背景 PNG，或点击左侧导入按钮" : "预览已更新";
    }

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
        // Only the first PNG is loaded; the note tells the user the others were dropped.
        if (files != null && files.OfType<IStorageFile>().Count(item => IsPng(item.Name)) > 1)
            StatusText.Text = "检测到多张 PNG，本次只导入第一张。";
        await LoadImageAsync(file);
    }

    private static IStorageFile? FindFirstPng(DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        if (files == null) return null;
        return files.OfType<IStorageFile>().FirstOrDefault(item => IsPng(item.Name));
    }

    private static bool IsPng(string name) =>
        string.Equals(Path.GetExtension(name), ".png", StringComparison.OrdinalIgnoreCase);

    private void ResetDropZoneStyle()
    {
        DropZone.BorderBrush = Brush.Parse("#B8B19F");
        DropZone.BorderThickness = new Thickness(2);
    }

    private void Parameter_ValueChanged(object? sender,
        NumericUpDownValueChangedEventArgs e)
    {
        if (yuantu == null || changingRecommendation) return;
        // Restarting the timer debounces rapid edits: the preview refreshes only after input has
        // paused for one timer interval.
        previewTimer.Stop();
        settingsGearTimer.Stop();
        previewTimer.Start();
        StatusText.Text = "参数调整中…";
    }

    private void ParameterCheck_Click(object sender, RoutedEventArgs e)
    {
        if (yuantu != null) RefreshPreview();
    }

    private void PreviewTimer_Tick(object? sender, EventArgs e)
    {
        previewTimer.Stop();
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        if (yuantu == null || alphaPixels == null) return;
        try
        {
            var parameters = ReadParameters();
            // Component preparation is the expensive step and depends only on the alpha threshold;
            // other parameters reuse the cache and only rerun ApplyPrepared.
            if (cachedComponents == null || cachedAlphaThreshold != parameters.AlphaThreshold)
            {
                cachedComponents = Dortebex.AncientBookRestoration.Services.CharacterExtractor.Prepare(
                    alphaPixels, yuantu.Width, yuantu.Height, parameters.AlphaThreshold);
                cachedAlphaThreshold = parameters.AlphaThreshold;
                // The recommendation is recomputed only with the components, so it always matches
                // the current image and alpha threshold.
                recommendation = Dortebex.AncientBookRestoration.Services.CharacterExtractor.Recommend(
                    cachedComponents, parameters.AlphaThreshold,
                    parameters.IgnorePunctuationCircles);
                RecommendationText.Text =
                    $"建议：面积 {recommendation.MinArea}，宽/高 1，合并距离 {recommendation.MergeDistance}；Alpha保留当前值。";
            }
            jianceJG = Dortebex.AncientBookRestoration.Services.CharacterExtractor.ApplyPrepared(
                cachedComponents, parameters);
            // Manual strokes are applied after the automatic pass so hand-drawn merges act on the
            // filtered regions.
            jianceJG = Dortebex.AncientBookRestoration.Services.CharacterExtractor.ApplyManual(
                jianceJG, manualStrokes);
            Preview.SetRegions(jianceJG);
            Preview.SetStrokes(manualStrokes);
            CountText.Text = "识别区域：" + jianceJG.Regions.Count +
                (jianceJG.IgnoredPunctuationCount > 0
                    ? "\u3000已忽略圆圈：" + jianceJG.IgnoredPunctuationCount : "");
            StatusText.Text = "预览已更新\u3000人工合并笔画：" + manualStrokes.Count;
        }
        catch (Exception error)
        {
            // On failure the result is cleared so nothing downstream uses regions from an earlier
            // parameter set.
            jianceJG = null;
            StatusText.Text = "检测失败：" + error.Message;
        }
    }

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

    private void FriendLink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url })
            OpenLink(url);
    }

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

    protected override void OnClosed(EventArgs e)
    {
        previewTimer.Stop();
        SavePreferences();
        yuantu?.Dispose();
        Preview.DisposeContent();
        // Static service events are unsubscribed so the closed window is not kept alive or called
        // after disposal.
        MembershipService.Changed -= UpdateMember;
        MembershipService.AuthorizationDenied -= OnAuthorizationDenied;
        if (OperatingSystem.IsMacOS())
        {
            MacHotKeyService.Invoked -= OnMacHotKeyInvoked;
            MacHotKeyService.UnregisterAll();
        }
        // Temporary-file cleanup errors are ignored at shutdown so one failing panel does not stop
        // the remaining disposal.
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
        // Hand mode starts only with the pointer over the preview and no export running; marking
        // the key handled keeps the space from reaching focused controls.
        if (e.Key == Key.Space && Preview.IsPointerOver && !exporting)
        {
            Preview.SetHandMode(true);
            e.Handled = true;
        }
    }

    private void Window_KeyUp(object? sender, KeyEventArgs e)
    {
        // Key-up always leaves hand mode, even if the key-down was not accepted, so the preview
        // never stays stuck in it.
        if (e.Key == Key.Space) Preview.SetHandMode(false);
    }

    private void Window_Deactivated(object? sender, EventArgs e)
    {
        // Hand mode is reset on deactivation because the space key-up may go to another window and
        // never arrive here.
        Preview.SetHandMode(false);
    }
}
