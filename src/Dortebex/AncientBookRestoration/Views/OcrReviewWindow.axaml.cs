/*
 * Recognizes characters in detected regions of a source image with a local OCR service on a
 * background task, then lets the user review and edit them as paged cards and closes with a list
 * of named exports. The constructor wires the events: Opened runs recognition, or applies preview
 * suggestions, and ApplyResults copies each suggestion into its ReviewEntry and unlocks the UI.
 * ShowPage rebuilds the visible cards from the entries after every resize, filter change, page
 * step or validation error, so edits live in the entries rather than in the controls. The working
 * flag blocks paging, confirming and closing until recognition ends, and Confirm_Click validates
 * the included entries before closing.
 */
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
    /// Per-region state that outlives the cards. Text box handlers write into it, so edits survive
    /// page rebuilds. Number is the 1-based position in the region list and is the key for the box
    /// maps and for locating errors.
    /// </summary>
    private sealed class ReviewEntry
    {
        public required DetectedRegion Region;
        public int Number;
        public bool Included = true;
        public string Name = "";
        public string Pinyin = "";
        /// <summary>
        /// Placeholder that ApplyResults replaces; entries keep it only when recognition fails and
        /// the user fills in names by hand.
        /// </summary>
        public OcrSuggestion Suggestion = new("", 0f, "", "尚未识别");
    }
    private readonly SKBitmap sourceImage;
    private readonly int padding;
    private readonly List<ReviewEntry> entries;
    private readonly List<Bitmap> thumbnails = [];
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Starts true, so ShowPage, Confirm_Click and closing stay blocked until recognition finishes,
    /// fails or is cancelled.
    /// </summary>
    private bool working = true;
    /// <summary>
    /// Set only after InitializeComponent, so ShowPage ignores any call raised while the controls
    /// are still being created.
    /// </summary>
    private bool ready;
    private int page;
    /// <summary>
    /// The starting value only matters the first time ShowPage rescales the page index to the real
    /// grid size.
    /// </summary>
    private int pageSize = 12;
    private const int CardWidth = 180;
    private const int CardHeight = 100;
    private const int CardGap = 4;
    /// <summary>
    /// Debounces resizing: each SizeChanged restarts the 150 ms timer, so the cards are rebuilt
    /// once after the size settles.
    /// </summary>
    private readonly DispatcherTimer layoutTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>
    /// Entry number flagged by LocateError. Its card and box are drawn in red until MarkEdited
    /// clears it on the next edit.
    /// </summary>
    private int? errorNumber;
    /// <summary>
    /// Holds only the current page's boxes, keyed by entry number. ReleaseCards clears them, and
    /// the deferred focus step in ShowPage looks them up.
    /// </summary>
    private readonly Dictionary<int, TextBox> nameBoxes = new();
    private readonly Dictionary<int, TextBox> pinyinBoxes = new();
    private bool errorInPinyin;

    private void ShowNotice(string text) {
        NoticePanel.IsVisible = true;
        NoticeText.Text = text;
    }

    /// <summary>
    /// Builds the window with a 1x1 bitmap and no regions. This constructor owns that bitmap, so it
    /// disposes it on Closed; the other constructor never disposes the source it is given.
    /// </summary>
    public OcrReviewWindow()
        : this(new SKBitmap(1, 1), [], 0, [])
    {
        Closed += (_, _) => sourceImage.Dispose();
    }

    public OcrReviewWindow(SKBitmap source, IReadOnlyList<DetectedRegion> regions, int border,
        IReadOnlyList<OcrSuggestion>? previewSuggestions = null)
    {
        sourceImage = source;
        padding = border;
        entries = regions.Select((x, index) => new ReviewEntry { Region = x, Number = index + 1 }).ToList();
        InitializeComponent();
        ReviewScroll.SizeChanged += (_, _) =>
        {
            layoutTimer.Stop();
            layoutTimer.Start();
        };
        layoutTimer.Tick += (_, _) =>
        {
            layoutTimer.Stop();
            // Passes errorNumber so a flagged entry stays on screen when the grid size changes its
            // page.
            if (!working) ShowPage(errorNumber);
        };
        ready = true;
        FilterBox.IsEnabled = false;
        // While recognition runs, closing is refused and turned into a cancellation request. The
        // Opened handler later clears working and calls Close again, which then goes through.
        Closing += (_, e) =>
        {
            if (!working)
                return;
            e.Cancel = true;
            CancelRecognition();
        };
        Closed += (_, _) =>
        {
            layoutTimer.Stop();
            ReleaseCards();
            cancellation.Dispose();
        };
        Opened += async (_, _) =>
        {
            // Preview mode shows the given suggestions without running OCR and keeps Confirm
            // disabled.
            if (previewSuggestions is not null)
            {
                ApplyResults(previewSuggestions);
                ProgressText.Text = "界面验收预览（没有执行导出）";
                ConfirmButton.IsEnabled = false;
                return;
            }
            try
            {
                // Created on the UI thread, so its callbacks run there. Late reports after
                // completion or cancellation are ignored. Example: done 3 of 12 regions gives a
                // value of 25.
                var progress = new Progress<int>(done =>
                {
                    if (!working || cancellation.IsCancellationRequested) return;
                    ProgressBar.IsIndeterminate = false;
                    ProgressBar.Value = done * 100d / entries.Count;
                    ProgressText.Text = $"正在本地识别：{done}/{entries.Count}，完成后请检查字名。";
                });
                // Runs recognition on the thread pool. The token is checked again afterwards, so a
                // cancellation during the run ends in the cancel branch instead of applying
                // results.
                var results = await Task.Run(() =>
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    using var local = new LocalOcrService();
                    return local.Recognize(sourceImage, regions, padding, progress, cancellation.Token);
                });
                cancellation.Token.ThrowIfCancellationRequested();
                ApplyResults(results);
            }
            catch (OperationCanceledException)
            {
                // working is cleared first so the Closing handler lets this Close through.
                working = false;
                Close();
            }
            catch (Exception error)
            {
                working = false;
                // A failure after cancellation was requested counts as a cancel. Otherwise the
                // window stays usable with placeholder suggestions, so names can be typed by hand
                // or left blank.
                if (cancellation.IsCancellationRequested)
                {
                    Close();
                    return;
                }
                ProgressText.Text = "本地识别未完成，可手填字名或留空按编号导出。";
                ShowNotice("请使用完整测试包。" + error.Message);
                ProgressBar.IsIndeterminate = false;
                FilterBox.IsEnabled = true;
                ConfirmButton.IsEnabled = true;
                ShowPage();
            }
        };
    }

    /// <summary>
    /// Requires one result per region, in the same order. On the recognition path, a count mismatch
    /// lands in the generic catch and switches to manual entry. Pinyin is derived from each
    /// suggested name.
    /// </summary>
    private void ApplyResults(IReadOnlyList<OcrSuggestion> results)
    {
        if (results.Count != entries.Count)
            throw new InvalidOperationException("识别结果数量与字框不一致。");
        for (var index = 0; index < entries.Count; index++)
        {
            entries[index].Suggestion = results[index];
            entries[index].Name = results[index].SuggestedName;
            entries[index].Pinyin = PinyinService.GetPinyin(entries[index].Name);
        }
        working = false;
        ProgressBar.IsIndeterminate = false;
        ProgressBar.Value = 100;
        ProgressText.Text = $"本地识别完成：{entries.Count} 个区域。请检查后确认导出。";
        FilterBox.IsEnabled = true;
        ConfirmButton.IsEnabled = true;
        ShowPage();
    }

    /// <summary>
    /// Cards are cleared before their thumbnails are disposed, so no visible Image still refers to
    /// a disposed bitmap.
    /// </summary>
    private void ReleaseCards()
    {
        Cards.Children.Clear();
        nameBoxes.Clear();
        pinyinBoxes.Clear();
        foreach (var thumbnail in thumbnails)
            thumbnail.Dispose();
        thumbnails.Clear();
    }

    private void ShowPage(int? locateNumber = null)
    {
        if (!ready || working)
            return;
        // The grid is sized from the viewport. Example: width 760 / 184 gives 4 columns, height
        // 420 / 104 gives 4 rows, so 16 cards per page.
        var columns = Math.Max(1, (int)(ReviewScroll.Bounds.Width / (CardWidth + CardGap)));
        var rows = Math.Max(1, (int)(ReviewScroll.Bounds.Height / (CardHeight + CardGap)));
        var perPage = columns * rows;
        if (perPage != pageSize)
        {
            // Keeps roughly the same first card when the page size changes. Example: page 3 at 12
            // per page starts at item 36, and 36 / 16 gives page 2.
            page = page * pageSize / perPage;
            pageSize = perPage;
        }
        var filter = FilterBox.SelectedIndex;
        // Filter 1 shows entries with a warning or a blank name, filter 2 shows only included
        // entries, and any other index shows all.
        var shown = entries.Where(x => filter == 1 ? x.Suggestion.Warning.Length > 0 || x.Name.Length == 0 :
            filter == 2 ? x.Included : true).ToList();
        if (locateNumber is not null)
        {
            // Jumps to the page holding the entry. If the filter hides it, the page stays as it
            // was, which is why LocateError resets the filter first.
            var position = shown.FindIndex(x => x.Number == locateNumber.Value);
            if (position >= 0) page = position / pageSize;
        }
        // Ceiling division with at least one page. Example: 25 shown at 16 per page gives 2 pages.
        // The clamp repairs an index pushed out of range by paging or by a smaller filter result.
        var pageCount = Math.Max(1, (shown.Count + pageSize - 1) / pageSize);
        page = Math.Clamp(page, 0, pageCount - 1);
        ReleaseCards();
        foreach (var entry in shown.Skip(page * pageSize).Take(pageSize))
        {
            // Scales the crop to fit a 170 px box centred on a white 180 px canvas. Example: an
            // 85x34 crop scales by 2 to 170x68, drawn from y 56 to 124. The canvas is PNG-encoded
            // into an Avalonia Bitmap and tracked for disposal.
            using var crop = CharacterExtractor.CreateCrop(sourceImage, entry.Region, padding);
            using var canvas = new SKBitmap(180, 180, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var g = new SKCanvas(canvas))
            {
                g.Clear(SKColors.White);
                var scale = Math.Min(170f / crop.Width, 170f / crop.Height);
                var width = crop.Width * scale;
                var height = crop.Height * scale;
                using var cropImage = SKImage.FromBitmap(crop);
                g.DrawImage(cropImage, new SKRect((180 - width) / 2, (180 - height) / 2,
                    (180 + width) / 2, (180 + height) / 2), new SKSamplingOptions(SKFilterMode.Linear));
            }
            using var image = SKImage.FromBitmap(canvas);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = data.AsStream();
            var bitmap = new Bitmap(stream);
            thumbnails.Add(bitmap);
            var check = new CheckBox { Content = $"#{entry.Number}", IsChecked = entry.Included, FontSize = 11,
                MinHeight = 24, Height = 24, Padding = new Avalonia.Thickness(0) };
            check.Click += (_, _) =>
            {
                entry.Included = check.IsChecked == true;
                MarkEdited();
            };
            // Names embed the entry number, so each box on the page has a distinct name.
            var nameBox = new TextBox { Name = "OcrName_" + entry.Number, Text = entry.Name, PlaceholderText = "字",
                MaxLength = 8, FontSize = 17, MinHeight = 28, Height = 28, Padding = new Avalonia.Thickness(4, 1) };
            var pinyinBox = new TextBox { Name = "OcrPinyin_" + entry.Number, Text = entry.Pinyin,
                PlaceholderText = "拼音", MaxLength = 12, FontSize = 13, MinHeight = 28, Height = 28,
                Padding = new Avalonia.Thickness(4, 1) };
            nameBoxes[entry.Number] = nameBox;
            pinyinBoxes[entry.Number] = pinyinBox;
            // Only the box that failed validation gets the red border, chosen by errorInPinyin.
            if (errorNumber == entry.Number)
            {
                var errorBox = errorInPinyin ? pinyinBox : nameBox;
                errorBox.BorderBrush = Avalonia.Media.Brush.Parse("#C63B32");
                errorBox.BorderThickness = new Avalonia.Thickness(2);
            }
            ToolTip.SetTip(nameBox, "修改导出字名；改字后自动刷新拼音；留空按编号导出");
            ToolTip.SetTip(pinyinBox, "无声调小写拼音，多音字可手动修改；留空只用汉字命名");
            nameBox.PropertyChanged += (_, e) =>
            {
                if (e.Property != TextBox.TextProperty) return;
                entry.Name = nameBox.Text ?? "";
                // Editing the name regenerates pinyin and overwrites any manual pinyin. Setting
                // pinyinBox.Text below also fires the pinyin handler.
                entry.Pinyin = PinyinService.GetPinyin(entry.Name.Trim());
                pinyinBox.Text = entry.Pinyin;
                MarkEdited();
            };
            pinyinBox.PropertyChanged += (_, e) =>
            {
                if (e.Property != TextBox.TextProperty) return;
                entry.Pinyin = pinyinBox.Text ?? "";
                MarkEdited();
            };
            var details = new StackPanel { Spacing = 2 };
            var fields = new Grid { ColumnDefinitions = new ColumnDefinitions("42,*"), ColumnSpacing = 4 };
            fields.Children.Add(nameBox);
            Grid.SetColumn(pinyinBox, 1);
            fields.Children.Add(pinyinBox);
            details.Children.Add(fields);
            // Shows the raw OCR text and its score, or a placeholder when the text is empty.
            details.Children.Add(new TextBlock { Text = $"原：{(entry.Suggestion.Text.Length == 0 ? "未识别" : entry.Suggestion.Text)}  {entry.Suggestion.Score:0.000}",
                FontSize = 11, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                [ToolTip.TipProperty] = $"原识别：{entry.Suggestion.Text}；模型分数：{entry.Suggestion.Score:0.000}（不代表正确率）" });
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("50,*"), ColumnSpacing = 6,
                Height = 50 };
            var preview = new Image { Source = bitmap, Width = 50, Height = 50 };
            ToolTip.SetTip(preview, new Image { Source = bitmap, Width = 180, Height = 180 });
            row.Children.Add(preview);
            Grid.SetColumn(details, 1);
            row.Children.Add(details);
            var field = new StackPanel { Spacing = 0 };
            field.Children.Add(check);
            field.Children.Add(row);
            field.Children.Add(new TextBlock { Text = entry.Suggestion.Warning.Length == 0 ? "" :
                entry.Suggestion.Warning, FontSize = 10, Height = 14,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                Foreground = Avalonia.Media.Brush.Parse(entry.Suggestion.Warning.Length == 0 ? "#666656" : "#A34F22"),
                [ToolTip.TipProperty] = entry.Suggestion.Warning });
            Cards.Children.Add(new Border
            {
                Width = CardWidth, Height = CardHeight, Padding = new Avalonia.Thickness(4),
                Margin = new Avalonia.Thickness(0, 0, CardGap, CardGap),
                Background = Avalonia.Media.Brush.Parse(errorNumber == entry.Number ? "#FFF0EF" : "#FFFDF5"),
                BorderBrush = Avalonia.Media.Brush.Parse(errorNumber == entry.Number ? "#C63B32" : "#D8C99E"),
                BorderThickness = new Avalonia.Thickness(errorNumber == entry.Number ? 2 : 1),
                Child = field
            });
        }
        PageText.Text = $"{page + 1}/{pageCount} · 每页 {pageSize} 字";
        PreviousButton.IsEnabled = page > 0;
        NextButton.IsEnabled = page + 1 < pageCount;
        UpdateSummary();
        // Each rebuild scrolls back to the top.
        ReviewScroll.Offset = new Avalonia.Vector();
        if (locateNumber is not null)
        {
            // Focus is posted at Loaded priority so the newly created box is in the tree before it
            // is focused and its text selected.
            Dispatcher.UIThread.Post(() =>
            {
                if ((errorInPinyin ? pinyinBoxes : nameBoxes).TryGetValue(locateNumber.Value, out var box))
                {
                    box.Focus();
                    box.SelectAll();
                }
            }, DispatcherPriority.Loaded);
        }
    }

    private void UpdateSummary()
    {
        // Counts all entries regardless of the filter. The blank-name and no-pinyin counts cover
        // included entries only.
        SummaryText.Text = $"共 {entries.Count} 项，勾选 {entries.Count(x => x.Included)} 项，留空字名 {entries.Count(x => x.Included && string.IsNullOrWhiteSpace(x.Name))} 项，无拼音 {entries.Count(x => x.Included && !string.IsNullOrWhiteSpace(x.Name) && string.IsNullOrWhiteSpace(x.Pinyin))} 项";
    }

    /// <summary>
    /// Any edit unchecks the reviewed box so the user must confirm again. It also drops the error
    /// mark, which the card loses at its next rebuild.
    /// </summary>
    private void MarkEdited()
    {
        ReviewedCheck.IsChecked = false;
        UpdateSummary();
        errorNumber = null;
        errorInPinyin = false;
        NoticePanel.IsVisible = false;
        NoticeText.Text = "";
    }

    private void Filter_Changed(object? sender, SelectionChangedEventArgs e)
    {
        page = 0;
        ShowPage();
    }

    private void Previous_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        page--;
        ShowPage();
    }

    private void Next_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        page++;
        ShowPage();
    }

    private void CancelRecognition()
    {
        cancellation.Cancel();
        CancelButton.IsEnabled = false;
        ProgressText.Text = "正在停止识别，当前字处理结束后返回…";
    }

    private void Cancel_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (working)
        {
            CancelRecognition();
            return;
        }
        Close();
    }

    /// <summary>
    /// Validates included entries in order and stops at the first failure, flagging either the name
    /// or the pinyin box. A blank name with blank pinyin is allowed and exports by number, but
    /// pinyin without a name is rejected.
    /// </summary>
    private void Confirm_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (working)
            return;
        if (ReviewedCheck.IsChecked != true)
        {
            ShowNotice("尚未导出：请先核对字形与字名，再勾选上方“我已核对”。");
            return;
        }
        var confirmedEntries = new List<NamedCharacterExport>();
        foreach (var entry in entries.Where(x => x.Included))
        {
            string trimmed;
            try { trimmed = CharacterNaming.ValidateName(entry.Name); }
            catch (ArgumentException error) { LocateError(entry.Number, false, "字名", error.Message); return; }
            try
            {
                var pinyin = CharacterNaming.ValidatePinyin(entry.Pinyin);
                if (trimmed.Length == 0 && pinyin.Length != 0)
                    throw new ArgumentException("字名留空时不能单独填写拼音；请填写汉字，或同时清空拼音按编号导出。");
                confirmedEntries.Add(new NamedCharacterExport(entry.Region, trimmed, entry.Number,
                    entry.Suggestion.Text, entry.Suggestion.Score, entry.Suggestion.Warning, pinyin));
            }
            catch (ArgumentException error) { LocateError(entry.Number, true, "拼音", error.Message); return; }
        }
        // An empty selection is refused rather than closing with nothing.
        if (confirmedEntries.Count == 0)
        {
            ShowNotice("尚未导出：请至少勾选一个导出项。");
            return;
        }
        Close(confirmedEntries);
    }

    private void LocateError(int number, bool inPinyin, string label, string detail)
    {
        errorNumber = number;
        errorInPinyin = inPinyin;
        ShowNotice($"尚未导出：第 #{number} 项{label}不符合要求，已定位红框。{detail}");
        // If this changes the filter, Filter_Changed rebuilds once at page 0, and ShowPage(number)
        // then moves to the flagged entry's page.
        FilterBox.SelectedIndex = 0;
        ShowPage(number);
    }
}
