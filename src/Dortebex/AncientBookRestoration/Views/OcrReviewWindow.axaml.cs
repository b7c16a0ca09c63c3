using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dortebex.AncientBookRestoration.Models;
using Dortebex.AncientBookRestoration.Services;
using SkiaSharp;

namespace Dortebex.AncientBookRestoration.Views;

public partial class OcrReviewWindow : Window
{
    /// <summary>
    /// Per-region review state. It lives for the whole window, so edits survive paging and
    /// filtering; the cards only mirror it.
    /// </summary>
    private sealed class ReviewEntry
    {
        public required DetectedRegion Region;
        public int Number;
        public bool Included = true;
        public string Name = "";
        public string Pinyin = "";
        public OcrSuggestion Suggestion = new("", 0f, "", "尚未识别");
    }
    private readonly SKBitmap yuantu;
    private readonly int padding;
    private readonly List<ReviewEntry> tiaomu;
    private readonly List<Bitmap> suolue = [];
    private readonly CancellationTokenSource quxiao = new();
    private bool working = true;
    private bool ready;
    private int yema;
    private int PageSize = 12;
    private const int CardWidth = 180;
    private const int CardHeight = 100;
    private const int CardGap = 4;
    private readonly DispatcherTimer buju = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private int? cuowuBH;
    private readonly Dictionary<int, TextBox> dangye = new();
    private readonly Dictionary<int, TextBox> dangyePinyin = new();
    private bool cuowuPinyin;

    private void XianSCuowu(string text) {
        NoticePanel.IsVisible = true;
        NoticeText.Text = text;
    }

    /// <summary>
    /// Parameterless form with an empty region list. It owns the 1×1 bitmap it creates and disposes
    /// it on close, while the other constructor leaves disposal of the source bitmap to the caller.
    /// </summary>
    public OcrReviewWindow()
        : this(new SKBitmap(1, 1), [], 0, [])
    {
        Closed += (_, _) => yuantu.Dispose();
    }

    public OcrReviewWindow(SKBitmap source, IReadOnlyList<DetectedRegion> regions, int border,
        IReadOnlyList<OcrSuggestion>? previewSuggestions = null)
    {
        yuantu = source;
        padding = border;
        // Number is 1-based and is the key for the page text box maps, for error location and for
        // export numbering.
        tiaomu = regions.Select((x, isoo) => new ReviewEntry { Region = x, Number = isoo + 1 }).ToList();
        InitializeComponent();
        // Debounces resizing: each size change restarts the timer, so the page is rebuilt once,
        // 150 ms after the last change.
        ReviewScroll.SizeChanged += (_, _) =>
        {
            buju.Stop();
            buju.Start();
        };
        buju.Tick += (_, _) =>
        {
            buju.Stop();
            // Passes the located error so a resize keeps the flagged item on the visible page.
            if (!working) XianSYemian(cuowuBH);
        };
        ready = true;
        FilterBox.IsEnabled = false;
        // While recognition runs, closing only requests cancellation. The window then closes
        // itself from the Opened handler once the background task stops.
        Closing += (_, e) =>
        {
            if (!working)
                return;
            e.Cancel = true;
            Quxiao();
        };
        Closed += (_, _) =>
        {
            buju.Stop();
            ShiFSuolue();
            quxiao.Dispose();
        };
        Opened += async (_, _) =>
        {
            // Preview mode shows supplied results without running recognition, and export stays
            // disabled.
            if (previewSuggestions is not null)
            {
                TianCJieguo(previewSuggestions);
                ProgressText.Text = "界面验收预览（没有执行导出）";
                ConfirmButton.IsEnabled = false;
                return;
            }
            try
            {
                var progress = new Progress<int>(done =>
                {
                    // Progress reports can arrive after completion or cancellation; ignoring them
                    // keeps the finished text from being overwritten.
                    if (!working || quxiao.IsCancellationRequested) return;
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Value = done * 100d / tiaomu.Count;
                    ProgressText.Text = $"正在本地识别：{done}/{tiaomu.Count}，完成后请检查字名。";
                });
                var jieguo = await Task.Run(() =>
                {
                    quxiao.Token.ThrowIfCancellationRequested();
                    using var local = new LocalOcrService();
                    return local.ShiBie(yuantu, regions, padding, progress, quxiao.Token);
                });
                // A cancel requested after the task returned still discards the results.
                quxiao.Token.ThrowIfCancellationRequested();
                TianCJieguo(jieguo);
            }
            catch (OperationCanceledException)
            {
                working = false;
                Close();
            }
            catch (Exception error)
            {
                working = false;
                // A failure that surfaces after cancellation is treated as a cancel, not reported.
                if (quxiao.IsCancellationRequested)
                {
                    Close();
                    return;
                }
                ProgressText.Text = "本地识别未完成，可手填字名或留空按编号导出。";
                XianSCuowu("请使用完整测试包。" + error.Message);
                ProgressBar.IsIndeterminate = false;
                FilterBox.IsEnabled = true;
                ConfirmButton.IsEnabled = true;
                // On failure every entry keeps its empty default name, so the user can fill names
                // or export by number.
                XianSYemian();
            }
        };
    }

    private void TianCJieguo(IReadOnlyList<OcrSuggestion> jieguo)
    {
        // Results are matched to regions by index, so the counts must be equal.
        if (jieguo.Count != tiaomu.Count)
            throw new InvalidOperationException("识别结果数量与字框不一致。");
        for (var suoyin = 0; suoyin < tiaomu.Count; suoyin++)
        {
            tiaomu[suoyin].Suggestion = jieguo[suoyin];
            tiaomu[suoyin].Name = jieguo[suoyin].SuggestedName;
            tiaomu[suoyin].Pinyin = PinyinService.GetPinyin(tiaomu[suoyin].Name);
        }
        working = false;
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Value = 100;
        ProgressText.Text = $"本地识别完成：{tiaomu.Count} 个区域。请检查后确认导出。";
        FilterBox.IsEnabled = true;
        ConfirmButton.IsEnabled = true;
        XianSYemian();
    }

    private void ShiFSuolue()
    {
        // Cards are removed before their bitmaps are disposed, because the images still reference
        // them.
        Cards.Children.Clear();
        dangye.Clear();
        dangyePinyin.Clear();
        foreach (var suolue in suolue)
            suolue.Dispose();
        suolue.Clear();
    }

    private void XianSYemian(int? dingwei = null)
    {
        // ready blocks the SelectionChanged raised while XAML sets FilterBox's initial index
        // inside InitializeComponent. working blocks rendering before results exist.
        if (!ready || working)
            return;
        // Fits whole cards to the viewport. For example, a 1000×600 view gives 5 columns
        // (1000/184) and 5 rows (600/104), so 25 per page.
        var lie = Math.Max(1, (int)(ReviewScroll.Bounds.Width / (CardWidth + CardGap)));
        var hang = Math.Max(1, (int)(ReviewScroll.Bounds.Height / (CardHeight + CardGap)));
        var meiYe = lie * hang;
        if (meiYe != PageSize)
        {
            // Rescales the page so its first item stays roughly in view. Page 3 at 12 per page
            // starts at item 36; at 20 per page that becomes page 1, which holds items 20 to 39.
            yema = yema * PageSize / meiYe;
            PageSize = meiYe;
        }
        var liebie = FilterBox.SelectedIndex;
        // Filter 1 keeps entries with a warning or an empty name, filter 2 keeps ticked entries,
        // and anything else shows all.
        var ke = tiaomu.Where(x => liebie == 1 ? x.Suggestion.Warning.Length > 0 || x.Name.Length == 0 :
            liebie == 2 ? x.Included : true).ToList();
        if (dingwei is not null)
        {
            // The target is searched in the filtered list. If it is filtered out, the page is left
            // unchanged.
            var quanju = ke.FindIndex(x => x.Number == dingwei.Value);
            if (quanju >= 0) yema = quanju / PageSize;
        }
        // Ceiling division. An empty list still yields one page, so the clamp range stays valid.
        var zongYe = Math.Max(1, (ke.Count + PageSize - 1) / PageSize);
        yema = Math.Clamp(yema, 0, zongYe - 1);
        ShiFSuolue();
        foreach (var xiang in ke.Skip(yema * PageSize).Take(PageSize))
        {
            using var crop = CharacterExtractor.CreateCrop(yuantu, xiang.Region, padding);
            using var canvas = new SKBitmap(CardWidth, 180, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var g = new SKCanvas(canvas))
            {
                g.Clear(SKColors.White);
                // Scales the crop to fit 170 px, centred in the 180 px canvas with a 5 px margin.
                var bili = Math.Min(170f / crop.Width, 170f / crop.Height);
                var kuan = crop.Width * bili;
                var gao = crop.Height * bili;
                using var cropImage = SKImage.FromBitmap(crop);
                g.DrawImage(cropImage, new SKRect((180 - kuan) / 2, (180 - gao) / 2,
                    (180 + kuan) / 2, (180 + gao) / 2), new SKSamplingOptions(SKFilterMode.Linear));
            }
            using var image = SKImage.FromBitmap(canvas);
            using var data = image.Encode(SKEncodedImageFormat.Png, CardHeight);
            using var stream = data.AsStream();
            var bitmap = new Bitmap(stream);
            suolue.Add(bitmap);
            var check = new CheckBox { Content = $"#{xiang.Number}", IsChecked = xiang.Included, FontSize = 11,
                MinHeight = 24, Height = 24, Padding = new Avalonia.Thickness(0) };
            check.Click += (_, _) =>
            {
                xiang.Included = check.IsChecked == true;
                GaiDJilu();
            };
            var mingcheng = new TextBox { Name = "OcrName_" + xiang.Number, Text = xiang.Name, PlaceholderText = "字",
                MaxLength = 8, FontSize = 17, MinHeight = 28, Height = 28, Padding = new Avalonia.Thickness(4, 1) };
            var pinyin = new TextBox { Name = "OcrPinyin_" + xiang.Number, Text = xiang.Pinyin,
                PlaceholderText = "拼音", MaxLength = 12, FontSize = 13, MinHeight = 28, Height = 28,
                Padding = new Avalonia.Thickness(4, 1) };
            dangye[xiang.Number] = mingcheng;
            dangyePinyin[xiang.Number] = pinyin;
            // Only the failing box of the located entry is outlined: pinyin or name, depending on
            // which check failed.
            if (cuowuBH == xiang.Number)
            {
                var cuowu = cuowuPinyin ? pinyin : mingcheng;
                cuowu.BorderBrush = Avalonia.Media.Brush.Parse("#C63B32");
                cuowu.BorderThickness = new Avalonia.Thickness(2);
            }
            ToolTip.SetTip(mingcheng, "修改导出字名；改字后自动刷新拼音；留空按编号导出");
            ToolTip.SetTip(pinyin, "无声调小写拼音，多音字可手动修改；留空只用汉字命名");
            // Handlers are attached after Text is set, so building a card does not count as an
            // edit.
            mingcheng.PropertyChanged += (_, e) =>
            {
                if (e.Property != TextBox.TextProperty) return;
                xiang.Name = mingcheng.Text ?? "";
                // Editing the name regenerates pinyin and overwrites any manual pinyin. Setting
                // pinyin.Text below also fires the pinyin handler.
                xiang.Pinyin = PinyinService.GetPinyin(xiang.Name.Trim());
                pinyin.Text = xiang.Pinyin;
                GaiDJilu();
            };
            pinyin.PropertyChanged += (_, e) =>
            {
                if (e.Property != TextBox.TextProperty) return;
                xiang.Pinyin = pinyin.Text ?? "";
                GaiDJilu();
            };
            var zhuan = new StackPanel { Spacing = 2 };
            var biao = new Grid { ColumnDefinitions = new ColumnDefinitions("42,*"), ColumnSpacing = 4 };
            biao.Children.Add(mingcheng);
            Grid.SetColumn(pinyin, 1);
            biao.Children.Add(pinyin);
            zhuan.Children.Add(biao);
            zhuan.Children.Add(new TextBlock { Text = $"原：{(xiang.Suggestion.Text.Length == 0 ? "未识别" : xiang.Suggestion.Text)}  {xiang.Suggestion.Score:0.000}",
                FontSize = 11, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                [ToolTip.TipProperty] = $"原识别：{xiang.Suggestion.Text}；模型分数：{xiang.Suggestion.Score:0.000}（不代表正确率）" });
            var xing = new Grid { ColumnDefinitions = new ColumnDefinitions("50,*"), ColumnSpacing = 6,
                Height = 50 };
            var preview = new Image { Source = bitmap, Width = 50, Height = 50 };
            ToolTip.SetTip(preview, new Image { Source = bitmap, Width = 180, Height = 180 });
            xing.Children.Add(preview);
            Grid.SetColumn(zhuan, 1);
            xing.Children.Add(zhuan);
            var field = new StackPanel { Spacing = 0 };
            field.Children.Add(check);
            field.Children.Add(xing);
            field.Children.Add(new TextBlock { Text = xiang.Suggestion.Warning.Length == 0 ? "" :
                xiang.Suggestion.Warning, FontSize = 10, Height = 14,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                Foreground = Avalonia.Media.Brush.Parse(xiang.Suggestion.Warning.Length == 0 ? "#666656" : "#A34F22"),
                [ToolTip.TipProperty] = xiang.Suggestion.Warning });
            Cards.Children.Add(new Border
            {
                Width = CardWidth, Height = CardHeight, Padding = new Avalonia.Thickness(4),
                Margin = new Avalonia.Thickness(0, 0, CardGap, CardGap),
                Background = Avalonia.Media.Brush.Parse(cuowuBH == xiang.Number ? "#FFF0EF" : "#FFFDF5"),
                BorderBrush = Avalonia.Media.Brush.Parse(cuowuBH == xiang.Number ? "#C63B32" : "#D8C99E"),
                BorderThickness = new Avalonia.Thickness(cuowuBH == xiang.Number ? 2 : 1),
                Child = field
            });
        }
        PageText.Text = $"{yema + 1}/{zongYe} · 每页 {PageSize} 字";
        PreviousButton.IsEnabled = yema > 0;
        NextButton.IsEnabled = yema + 1 < zongYe;
        GengXTongji();
        // Each rebuilt page starts at the top.
        ReviewScroll.Offset = new Avalonia.Vector();
        if (dingwei is not null)
        {
            // Focus is posted at Loaded priority so the new text boxes exist and are laid out
            // first.
            Dispatcher.UIThread.Post(() =>
            {
                if ((cuowuPinyin ? dangyePinyin : dangye).TryGetValue(dingwei.Value, out var box))
                {
                    box.Focus();
                    box.SelectAll();
                }
            }, DispatcherPriority.Loaded);
        }
    }

    private void GengXTongji()
    {
        // Counts cover all entries, not just the current page or filter.
        SummaryText.Text = $"共 {tiaomu.Count} 项，勾选 {tiaomu.Count(x => x.Included)} 项，留空字名 {tiaomu.Count(x => x.Included && string.IsNullOrWhiteSpace(x.Name))} 项，无拼音 {tiaomu.Count(x => x.Included && !string.IsNullOrWhiteSpace(x.Name) && string.IsNullOrWhiteSpace(x.Pinyin))} 项";
    }

    /// <summary>
    /// Any edit clears "reviewed", forcing a fresh confirmation, and drops the error location and
    /// notice.
    /// </summary>
    private void GaiDJilu()
    {
        ReviewedCheck.IsChecked = false;
        GengXTongji();
        cuowuBH = null;
        cuowuPinyin = false;
        NoticePanel.IsVisible = false;
        NoticeText.Text = "";
    }

    private void Filter_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Filtering changes the item list, so the old page index would not be meaningful.
        yema = 0;
        XianSYemian();
    }

    private void Previous_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        yema--;
        XianSYemian();
    }

    private void Next_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        yema++;
        XianSYemian();
    }

    private void Quxiao()
    {
        quxiao.Cancel();
        CancelButton.IsEnabled = false;
        ProgressText.Text = "正在停止识别，当前字处理结束后返回…";
    }

    private void Cancel_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // During recognition the button cancels rather than closing.
        if (working)
        {
            Quxiao();
            return;
        }
        Close();
    }

    private void Confirm_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (working)
            return;
        if (ReviewedCheck.IsChecked != true)
        {
            XianSCuowu("尚未导出：请先核对字形与字名，再勾选上方“我已核对”。");
            return;
        }
        var confirmedEntries = new List<NamedCharacterExport>();
        // Stops at the first invalid ticked entry, so only one error is located at a time.
        foreach (var xiang in tiaomu.Where(x => x.Included))
        {
            string trimmed;
            try { trimmed = CharacterNaming.JianCMingcheng(xiang.Name); }
            catch (ArgumentException error) { DingWCuowu(xiang.Number, false, "字名", error.Message); return; }
            try
            {
                var pinyin = CharacterNaming.JianCPinyin(xiang.Pinyin);
                // Pinyin without a name is reported against the pinyin box.
                if (trimmed.Length == 0 && pinyin.Length != 0)
                    throw new ArgumentException("字名留空时不能单独填写拼音；请填写汉字，或同时清空拼音按编号导出。");
                confirmedEntries.Add(new NamedCharacterExport(xiang.Region, trimmed, xiang.Number,
                    xiang.Suggestion.Text, xiang.Suggestion.Score, xiang.Suggestion.Warning, pinyin));
            }
            catch (ArgumentException error) { DingWCuowu(xiang.Number, true, "拼音", error.Message); return; }
        }
        if (confirmedEntries.Count == 0)
        {
            XianSCuowu("尚未导出：请至少勾选一个导出项。");
            return;
        }
        // The confirmed list becomes the dialog result. Unticked entries are left out.
        Close(confirmedEntries);
    }

    private void DingWCuowu(int bianhao, bool shiPinyin, string leixing, string shuoming)
    {
        cuowuBH = bianhao;
        cuowuPinyin = shiPinyin;
        XianSCuowu($"尚未导出：第 #{bianhao} 项{leixing}不符合要求，已定位红框。{shuoming}");
        // Switching to "all" ensures the entry is in the list. If the index actually changes,
        // Filter_Changed renders once first, then the call below relocates to the entry.
        FilterBox.SelectedIndex = 0;
        XianSYemian(bianhao);
    }
}
