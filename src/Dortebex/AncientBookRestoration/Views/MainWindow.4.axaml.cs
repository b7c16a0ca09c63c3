using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Dortebex.AncientBookRestoration.Controls;
using System;
using System.IO;

namespace Dortebex.AncientBookRestoration.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The assembly name as the avares authority. Every asset path below is appended to this, so it
    /// must match the assembly name or every OpenAsset call fails at startup.
    /// </summary>
    private const string AssetRoot = "avares://古籍复原辅助系统";

    /// <summary>
    /// Every control built by Named is registered here before it joins the visual tree. The scope
    /// is attached to the window only after the whole tree exists.
    /// </summary>
    private readonly NameScope controlNames = new();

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
    /// Builds the whole window in code. Must run before anything reads the named fields, which hold
    /// null until then.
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
    /// Styles added later win over earlier ones when they match the same control and property. The
    /// "module" and "link" rules therefore come after the general Button rule they override.
    /// </summary>
    private void AddWindowStyles()
    {
        // An ARGB value with zero alpha. Used to blank backgrounds that the general Button rules
        // would otherwise paint.
        const string transparent = "#00FFFFFF";

        // Fixes the spinner height at 26 so numeric rows line up with text boxes and buttons of
        // the same minimum height.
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
        // Applies to every RepeatButton, including those created inside other controls' templates,
        // not only ones placed in this file.
        Styles.Add(StyleOf(x => x.OfType<RepeatButton>(),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush("#FFF0B5"))));
        // The template presenter carries its own background. Setting only the button background
        // would not recolour the visible face, so both are set.
        Styles.Add(StyleOf(x => x.OfType<RepeatButton>().Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush("#FFF0B5"))));
        Styles.Add(StyleOf(x => x.OfType<RepeatButton>().Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush("#FFE58B"))));

        // Link-styled buttons are excluded so they keep a transparent face. Without the Not clause
        // this fill and padding would leak onto them.
        Styles.Add(StyleOf(x => x.OfType<Button>().Not(y => y.Class("link")),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush("#E9D79D")),
            new Setter(MinHeightProperty, 26d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3)),
            new Setter(TemplatedControl.FontSizeProperty, 13d),
            new Setter(TemplatedControl.ForegroundProperty, SolidBrush("#403820"))));
        // Hover and pressed colours go on the template's ContentPresenter, because that is what
        // the default theme repaints in these states.
        Styles.Add(StyleOf(x => x.OfType<Button>().Not(y => y.Class("link")).Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush("#FFE58B"))));
        Styles.Add(StyleOf(x => x.OfType<Button>().Not(y => y.Class("link")).Class(":pressed").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush("#F4D56E"))));

        // Module buttons still match the general Button rule above, since only "link" is excluded.
        // These later rules reset its fill, padding and hover colours to transparent so only the
        // icon shows.
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("module"),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush(transparent)),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(32))));
        // Hover and pressed presenter colours are blanked separately. Otherwise the general hover
        // and pressed rules would paint a rectangle behind the round icons.
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("module").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush(transparent))));
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("module").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush(transparent))));
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("module").Class(":pressed").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, SolidBrush(transparent))));

        // Link buttons get a bare ContentPresenter template with no border chrome. Background,
        // padding and content are template-bound, so the focus-visible rule below can still show a
        // tint.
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
        // Hover and press feedback is an opacity change rather than a colour change, because the
        // template has no chrome to recolour.
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("link").Class(":pointerover"),
            new Setter(OpacityProperty, 0.75)));
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("link").Class(":pressed"),
            new Setter(OpacityProperty, 0.55)));
        // #30567164 is ARGB with alpha 0x30, a faint tint, so keyboard focus is visible without
        // hiding the content.
        Styles.Add(StyleOf(x => x.OfType<Button>().Class("link").Class(":focus-visible"),
            new Setter(TemplatedControl.BackgroundProperty, SolidBrush("#30567164"))));
    }

    /// <summary>
    /// Header row, 84 units tall: title and subtitle on the left, module tabs centred, and site,
    /// member and settings controls on the right.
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
        // This tab draws its icon from shapes and text instead of an image asset, at 58 plus a
        // 3-wide border to sit within the 64×64 module button.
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
        // The content is a composite of two text blocks, so an explicit accessible name is given.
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

        // The avatar sits above the "会" placeholder in the same grid cell, because later children
        // draw on top. While it has no source, the placeholder shows through.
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
        // The grid's fixed 40/110 columns bound the header width. A long member name is cut with
        // an ellipsis instead of pushing the settings button off.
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
                        // Radius 19 on a 38 square gives a circle. ClipToBounds keeps the
                        // UniformToFill avatar inside it.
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

        // A RotateTransform is installed up front with a centred origin, so any later change to
        // Angle spins the gear about its middle.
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

        // The middle column is star-sized and the side columns Auto, so the tabs stay centred in
        // whatever width remains.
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
    /// Returns the main row: a 340-wide parameter side panel beside the preview. The three module
    /// panels are stacked over it in the same cell.
    /// </summary>
    private Grid BuildWorkspace()
    {
        var openButton = ActionButton("导入透明 PNG", OpenImage_Click);
        openButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        openButton.Margin = new Thickness(0, 0, 6, 0);
        // Grid.SetColumn must be called before the button is added to the two-column grid below.
        var recommendButton = ActionButton("应用推荐", Recommend_Click, "应用根据图片估算的起始参数，之后仍可手调。");
        Grid.SetColumn(recommendButton, 1);

        // The tooltip is bound to the block's own text, so a path cut by the ellipsis can still be
        // read in full.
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

        // Alpha runs 1–255, so a threshold of 0 cannot be entered. Minimum area, width and height
        // start at 1, while merge distance alone allows 0.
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
        // Click rather than a checked-changed event, so only user toggles reach the handler and
        // the initial IsChecked = true does not.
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

        // Padding has no change handler, unlike the detection inputs above, so changing it does
        // not trigger ParameterChanged.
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
        // The upper limit of 100,000,000 covers the pixel count of very large scans. The tooltip
        // states that a slice exactly at the threshold is kept.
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
        // The OCR switch is tucked inside a collapsed expander and starts unchecked, so the
        // default export is plain numbering.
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

        // Sits outside the ScrollViewer in the Auto row, so it stays visible however long the
        // parameter list grows.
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
                        // With horizontal scrolling disabled, content is measured to the panel
                        // width, which lets the wrapping text blocks actually wrap.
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

        Preview = Named(new ImagePreviewControl(), "Preview");
        // Not hit-testable, so pointer input and drag events pass through the hint to the preview
        // and drop zone beneath.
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

        // Drag handlers are attached to the bordered zone, not the preview, so drops anywhere
        // within the padding are also accepted.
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
        // AllowDrop must be set, or the drag events added below never fire.
        DragDrop.SetAllowDrop(DropZone, true);
        DropZone.AddHandler(DragDrop.DragEnterEvent, DropZone_DragEnter);
        DropZone.AddHandler(DragDrop.DragLeaveEvent, DropZone_DragLeave);
        DropZone.AddHandler(DragDrop.DragOverEvent, DropZone_DragOver);
        DropZone.AddHandler(DragDrop.DropEvent, DropZone_Drop);

        // The grid is named so the module switch handlers can hide the extraction view as a whole.
        WorkspaceGrid = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("340,*"),
            Margin = new Thickness(14),
            Children = { sidePanel, DropZone }
        }, "WorkspaceGrid");

        // The three module panels share one grid cell with the workspace and start hidden. Exactly
        // one overlay is meant to be shown at a time by toggling IsVisible.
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
    /// The footer is returned as ExtractionFooter, a named field, so the row can be hidden when
    /// another module is shown.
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
        // Spans both columns in the first Auto row. While it is hidden, that row collapses to zero
        // height.
        ExportProgressPanel = Named(new StackPanel
        {
            [Grid.ColumnSpanProperty] = 2,
            IsVisible = false,
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 6),
            Children = { ExportProgressText, ExportProgressBar }
        }, "ExportProgressPanel");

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

        // Uses the same handler as the header site button, so both open the same target.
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
    /// Sets Name and registers in the shared scope in one step. Reusing a name registers a second
    /// element under it, which the scope rejects.
    /// </summary>
    private T Named<T>(T control, string name) where T : StyledElement
    {
        control.Name = name;
        controlNames.Register(name, control);
        return control;
    }

    /// <summary>
    /// Module tabs are 64×64 with a tooltip as their description. Their content is supplied by the
    /// caller.
    /// </summary>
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

    /// <summary>
    /// Bounds and start value are decimals because NumericUpDown stores decimal values. A start
    /// value outside the bounds is clamped by the control.
    /// </summary>
    private NumericUpDown NumericInput(string name, decimal minimum, decimal maximum, decimal value) =>
        Named(new NumericUpDown { Minimum = minimum, Maximum = maximum, Value = value }, name);

    /// <summary>
    /// The URL travels in Tag, so one shared click handler serves every link and reads the address
    /// from the sender.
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
    /// Mutates the input by setting its column to 1 before wrapping it. The label takes the star
    /// column and the input a fixed 140.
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
    /// Binds to the element's own Text, so the tooltip always shows whatever the block currently
    /// displays.
    /// </summary>
    private static Binding SelfTextBinding() =>
        new(nameof(TextBlock.Text)) { RelativeSource = new RelativeSource(RelativeSourceMode.Self) };

    private static Style StyleOf(Func<Selector?, Selector> selector, params Setter[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    /// <summary>
    /// Color.Parse takes #RRGGBB or #AARRGGBB. An 8-digit value puts alpha first, as in the
    /// translucent colours above.
    /// </summary>
    private static IBrush SolidBrush(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));

    private static Stream OpenAsset(string path) => AssetLoader.Open(new Uri(AssetRoot + path));

    /// <summary>
    /// Uniform stretch keeps the asset's aspect ratio inside the given box instead of distorting
    /// it.
    /// </summary>
    private static Image AssetImage(string path, double width, double height) => new()
    {
        Source = new Bitmap(OpenAsset(path)),
        Width = width,
        Height = height,
        Stretch = Stretch.Uniform
    };
}
