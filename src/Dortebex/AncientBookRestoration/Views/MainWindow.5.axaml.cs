using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Dortebex.AncientBookRestoration.Models;
using Dortebex.AncientBookRestoration.Services;

namespace Dortebex.AncientBookRestoration.Views;

public partial class MainWindow : Window
{
    private async void ExtractSelectedClicked(object? sender, RoutedEventArgs e)
    {
        if (exporting)
            return;

        // Stopping the timer and refreshing at once applies any pending preview change, so the
        // export uses the regions the user currently sees.
        previewTimer.Stop();
        RefreshPreview();
        if (yuantu is null || jianceJG is null)
        {
            StatusText.Text = "请先导入并识别 PNG。";
            return;
        }

        // The flag and the disabled grid block a second export while this one runs. The finally
        // block clears both on every return path, including early returns.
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
            if (string.IsNullOrWhiteSpace(ExportDirectoryInput.Text))
                await ChooseDirectory();
            if (string.IsNullOrWhiteSpace(ExportDirectoryInput.Text))
                return;

            // The directory dialog may have taken a while, so the detection result is refreshed
            // and null-checked again before it is used.
            RefreshPreview();
            if (jianceJG is null || yuantu is null)
                return;

            // Values are copied out of the controls here because the background tasks below must
            // not touch UI elements.
            var source = yuantu;
            var regions = jianceJG.Regions;
            var discard = DiscardSmallCheck.IsChecked == true;
            var minimum = (int)(MinExportPixelsInput.Value ?? 60);
            var padding = (int)(PaddingInput.Value ?? 0);
            var path = Path.Combine(
                Path.GetFullPath(ExportDirectoryInput.Text),
                $"提字_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N")[..4]}");
            watch.Restart();
            ExportProgressPanel.IsVisible = true;
            ExportProgressBar.IsIndeterminate = true;
            ExportProgressText.Text = "正在筛选切片…";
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
                // The review dialog can stay open indefinitely, so membership is checked again
                // before any file is written.
                if (!await MembershipService.RequireAsync("Extraction"))
                {
                    StatusText.Text = MembershipService.AuthorizationMessage;
                    return;
                }
            }

            // The Progress instance is created on the UI thread, so its callback runs there too.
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
            // The skipped count covers every detected region that was not written, whether it was
            // filtered out as too small or dropped for another reason.
            StatusText.Text =
                $"导出完成：{count} 个，跳过 {regions.Count - count} 个，耗时 {watch.Elapsed.TotalSeconds:0.00} 秒。{path}";
        }
        catch (Exception ex)
        {
            ExportProgressBar.IsIndeterminate = false;
            // Files already written are not removed, so a failed batch leaves a partial folder.
            ExportProgressText.Text = "导出失败，已写入的切片保留在批次目录。";
            StatusText.Text = $"导出失败：{ex.Message}";
        }
        finally
        {
            exporting = false;
            WorkspaceGrid.IsEnabled = true;
        }

        void ReportExportProgress(int done, int total)
        {
            var percent = done * 100 / total;
            // Skipping repeated percentages limits UI posts to at most 101 per export, however
            // many slices there are.
            if (percent == lastPercent)
                return;
            lastPercent = percent;
            Dispatcher.UIThread.Post(() =>
            {
                // A post that arrives after the export has ended is dropped, so it cannot
                // overwrite the final completion or failure text.
                if (!exporting)
                    return;
                ExportProgressBar.Value = percent;
                ExportProgressText.Text = $"导出中：{done}/{total}（{percent}%）";
            });
        }
    }
}

static class MembershipNotice
{
    static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#B42318"));

    // Recolours the status line the instant it starts carrying the notice.
    internal static void Observe(TextBlock status)
    {
        // The colour captured at subscription time becomes the fixed "normal" colour. Later
        // external changes to Foreground are reverted on the next text change.
        var normal = status.Foreground;
        status.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty)
                status.Foreground = status.Text == MembershipService.AuthorizationMessage
                    ? Warning
                    : normal;
        };
    }

    internal static void Show(TextBlock status)
    {
        status.Text = MembershipService.AuthorizationMessage;
        status.Foreground = Warning;
    }
}
