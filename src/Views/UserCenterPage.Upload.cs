/*
 * Builds the upload tab in code and appends it to ContentPanel. The tab has a coin-balance row, a
 * two-column grid with the form on the left and a click-or-drop file area on the right, two
 * full-width progress bars, and an upload-history section with refresh and review-notice buttons.
 * The controls that Publish_Click and the drop-zone members reach are fields; the rest are locals,
 * wired through lambdas that capture them. The fields _profile, _kcText and _uploadType are shared
 * with the page's other members. Every panel is built and attached
 * before the final calls to RebuildCategoryTags, LoadMyUploads and LoadNotifyBadge, so those calls
 * find their target panels already in the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using _4KWallpaper.Services;
using _4KWallpaper.Helpers;

namespace _4KWallpaper.Views;

public partial class UserCenterPage : Page
{
    // 上传页控件（RenderUpload 赋值，Publish_Click 与拖拽区成员使用）
    private TextBox titleTb = null!;
    private List<TextBox> keywordTbs = new();
    private TextBlock statusTb = null!, processProgressTb = null!, uploadProgressTb = null!;
    private ProgressBar processProgressBar = null!, uploadProgressBar = null!;
    private WrapPanel uploadHistoryPanel = null!, catTagPanel = null!;
    private Grid badgeGrid = null!;
    private TextBlock badgeText = null!, dropTitle = null!, dropHint = null!;

    // 动态：FFmpegHelper 识别的视频格式；静态：JPG / PNG / BMP
    private static readonly string[] DynamicExts = { ".mp4", ".mov", ".avi", ".mkv", ".webm" };
    private static readonly string[] StaticExts = { ".jpg", ".jpeg", ".png", ".bmp" };

    /// <summary>
    /// Each call creates new controls and appends them to ContentPanel; nothing here removes
    /// children that are already there.
    /// </summary>
    void RenderUpload()
    {
        var outer = new StackPanel();

        // ========== K币行 ==========
        var kcPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        // The balance text is stored in the _kcText field so the refresh handler can rewrite it
        // later; with no profile loaded it shows 0.
        _kcText = new TextBlock { Text = $"当前K币: {_profile?.Kc ?? 0}", Foreground = BrushExt.ToBrush("#00E5FF"), FontSize = 14 };
        kcPanel.Children.Add(_kcText);
        var btnRefreshKc = new Button { Content = "↻", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = BrushExt.ToBrush("#00E5FF"), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, ToolTip = "刷新K币", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        btnRefreshKc.Click += async (_, _) =>
        {
            // Refresh runs only when a profile exists. If RefreshProfile returns null, both the
            // old profile and the displayed balance stay as they were.
            if (_profile != null)
            {
                var p = await UserService.RefreshProfile();
                // _kcText is always assigned above before this handler can fire, so the
                // null-forgiving operator holds here.
                if (p != null) { _profile = p; _kcText!.Text = $"当前K币: {p.Kc}"; }
            }
        };
        kcPanel.Children.Add(btnRefreshKc);
        outer.Children.Add(kcPanel);

        // ========== 两栏布局 ==========
        var twoCol = new Grid();
        // The left form column is a fixed 320 px wide, and the drop zone's star column takes the
        // rest of the width.
        twoCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        twoCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // --- 左栏：上传类型 + 标题 + 关键词 + 分类 + 上传按钮 + 状态 ---
        var leftPanel = new StackPanel { Margin = new Thickness(0, 0, 15, 0) };

        // 上传类型选择
        var typePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        // Both type buttons share one style, so the chosen type is not shown on the buttons; it is
        // held only in _uploadType.
        var btnDynamic = new Button { Content = "动态壁纸上传", Style = (Style)FindResource("CyanBtn"), Padding = new Thickness(12, 5, 12, 5), FontSize = 12, Margin = new Thickness(0, 0, 6, 0) };
        var btnStatic = new Button { Content = "静态壁纸上传", Style = (Style)FindResource("CyanBtn"), Padding = new Thickness(12, 5, 12, 5), FontSize = 12 };

        typePanel.Children.Add(btnDynamic);
        typePanel.Children.Add(btnStatic);
        leftPanel.Children.Add(typePanel);

        // 标题输入（6字以内）
        titleTb = new TextBox { Style = (Style)FindResource("CyanTextBox"), Text = "壁纸标题", Margin = new Thickness(0, 0, 0, 6), Height = 32, MaxLength = 6 };
        // MaxLength limits only what the user enters, while this handler also cuts text that code
        // assigns. For example, "ABCDEFGH" becomes "ABCDEF". Assigning Text raises TextChanged
        // again, but that second pass sees length 6 and stops.
        titleTb.TextChanged += (_, _) =>
        {
            // 实时截断到6字
            if (titleTb.Text.Length > 6)
            {
                titleTb.Text = titleTb.Text[..6];
                // Replacing Text moves the caret to the start, so it is put back at the end.
                titleTb.SelectionStart = 6;
            }
        };
        leftPanel.Children.Add(titleTb);

        // 关键词（6个输入框）
        var kwLabel = new TextBlock { Text = "关键词（选填，每项一个）:", Foreground = Brushes.White, FontSize = 11, Margin = new Thickness(0, 4, 0, 2) };
        leftPanel.Children.Add(kwLabel);
        // keywordTbs keeps the six boxes in display order, and each box's Tag carries a 1-based
        // label.
        keywordTbs = new List<TextBox>();
        var kwWrapPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < 6; i++)
        {
            // Width 148 lets two boxes share a row: 2 × (148 + 4 margin) = 304, which fits in the
            // 320 px column minus its 15 px right margin (305).
            var kwTb = new TextBox { Style = (Style)FindResource("CyanTextBox"), Margin = new Thickness(0, 0, 4, 4), Height = 28, Width = 148, Tag = $"关键词{i + 1}" };
            keywordTbs.Add(kwTb);
            kwWrapPanel.Children.Add(kwTb);
        }
        leftPanel.Children.Add(kwWrapPanel);

        // 分类候选
        var catLabelPanel = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        catLabelPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        catLabelPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var catLabel = new TextBlock { Text = "分类:", Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        Grid.SetColumn(catLabel, 0);
        // The tag buttons placed in this WrapPanel are added by RebuildCategoryTags, which runs
        // at the end of this method and again on each type switch or tag click.
        catTagPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(catTagPanel, 1);
        catLabelPanel.Children.Add(catLabel);
        catLabelPanel.Children.Add(catTagPanel);
        leftPanel.Children.Add(catLabelPanel);

        // 上传历史记录（加载前即存在，避免 NRE）
        uploadHistoryPanel = new WrapPanel();

        // 开始上传按钮
        var btnUpload = new Button { Content = "开始上传", Style = (Style)FindResource("CyanBtn"), Margin = new Thickness(0, 8, 0, 0), Height = 36 };

        // 状态提示
        statusTb = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };

        leftPanel.Children.Add(btnUpload);
        leftPanel.Children.Add(statusTb);

        Grid.SetColumn(leftPanel, 0);
        twoCol.Children.Add(leftPanel);

        // --- 右栏：拖拽区 ---
        var dropBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x1E, 0x00, 0xE5, 0xFF)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8),
            MinHeight = 280,
            AllowDrop = true,
            Cursor = Cursors.Hand
        };

        // 虚线边框
        dropBorder.BorderBrush = new DrawingBrush
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 8, 8),
            ViewportUnits = BrushMappingMode.Absolute,
            Drawing = new GeometryDrawing
            {
                Pen = new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)), 2) { DashStyle = DashStyles.Dash },
                Geometry = new LineGeometry(new Point(0, 0), new Point(8, 0))
            }
        };

        // Row 0 is a star row that centres the prompt, and row 1 sizes to its content.
        var dropInner = new Grid();
        dropInner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        dropInner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var dropCenter = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var dropIcon = new TextBlock { Text = "📁", FontSize = 48, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
        dropTitle = new TextBlock
        {
            Text = "点击选择文件 或 拖拽文件到此处",
            Foreground = BrushExt.ToBrush("#00E5FF"),
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeights.Bold
        };
        // The hint starts from _uploadType, and UpdateDropZoneUI rewrites it on each type
        // switch. "dynamic" gets the video formats, and any other value gets the image formats.
        dropHint = new TextBlock
        {
            Text = _uploadType == "dynamic" ? "支持: MP4 / MOV / AVI / WebM" : "支持: JPG / PNG / BMP",
            Foreground = Brushes.Gray,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };

        dropCenter.Children.Add(dropIcon);
        dropCenter.Children.Add(dropTitle);
        dropCenter.Children.Add(dropHint);
        Grid.SetRow(dropCenter, 0);
        dropInner.Children.Add(dropCenter);

        // 点击整个拖拽区域选择文件
        var pickFileArea = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand };
        // The click layer spans both rows and is added after dropCenter, so it sits on top. Its
        // Transparent background, unlike a null one, makes the whole area take mouse hits.
        Grid.SetRow(pickFileArea, 0);
        Grid.SetRowSpan(pickFileArea, 2);

        // 防止对话框重复打开
        bool _dialogOpening = false;
        // The flag is set before OpenFileByClick is called and cleared after it returns, so a
        // click that arrives while it is set is ignored.
        pickFileArea.MouseLeftButtonDown += (_, _) =>
        {
            if (_dialogOpening) return;
            _dialogOpening = true;
            OpenFileByClick();
            _dialogOpening = false;
        };
        dropInner.Children.Add(pickFileArea);

        // 拖拽事件
        dropBorder.DragEnter += OnDragEnter;
        // These drag handlers fire only because dropBorder sets AllowDrop to true.
        dropBorder.DragLeave += OnDragLeave;
        dropBorder.Drop += OnDrop;

        dropBorder.Child = dropInner;
        Grid.SetColumn(dropBorder, 1);
        twoCol.Children.Add(dropBorder);

        // 上传类型切换事件
        btnDynamic.Click += (_, _) => { _uploadType = "dynamic"; UpdateDropZoneUI(_uploadType); };
        // Each type button first writes _uploadType and then refreshes the drop zone, so the drop
        // zone always reads the new value.
        btnStatic.Click += (_, _) => { _uploadType = "static"; UpdateDropZoneUI(_uploadType); };
        // Runs once during the build so the drop zone matches the type the page already holds.
        UpdateDropZoneUI(_uploadType);

        // 上传按钮事件
        // All upload logic runs in Publish_Click.
        btnUpload.Click += Publish_Click;

        outer.Children.Add(twoCol);

        // ========== 进度条（全宽） ==========
        // 转码进度条
        var processPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 8, 0, 0) };
        // The processing bar is an orange 0–100 percent bar that stays collapsed until something
        // shows it.
        processProgressBar = new ProgressBar
        {
            Height = 6,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Visibility = Visibility.Collapsed,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xAB, 0x40)),
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
        };
        processProgressTb = new TextBlock { Foreground = BrushExt.ToBrush("#FFAB40"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center };
        processPanel.Children.Add(processProgressBar);
        processPanel.Children.Add(processProgressTb);
        outer.Children.Add(processPanel);

        // 上传进度条
        var uploadPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 8, 0, 0) };
        // The upload bar uses the same 0–100 percent range, coloured cyan, and also starts
        // collapsed.
        uploadProgressBar = new ProgressBar
        {
            Height = 6,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Visibility = Visibility.Collapsed,
            Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
        };
        uploadProgressTb = new TextBlock { Foreground = BrushExt.ToBrush("#00E5FF"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center };
        uploadPanel.Children.Add(uploadProgressBar);
        uploadPanel.Children.Add(uploadProgressTb);
        outer.Children.Add(uploadPanel);
        // A cyan 2 px rule separates the form from the history section.
        var separator = new Border { Height = 2, Background = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)), Margin = new Thickness(0, 20, 0, 15) };
        outer.Children.Add(separator);

        // 我的上传记录
        var historyTitleBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        var historyTitle = new TextBlock { Text = "我的上传记录", Foreground = BrushExt.ToBrush("#00E5FF"), FontSize = 18, FontWeight = FontWeights.Bold };
        historyTitleBar.Children.Add(historyTitle);

        // 刷新按钮
        var btnRefresh = new Button
        {
            Content = "刷新",
            Style = (Style)FindResource("CyanBtn"),
            FontSize = 12,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x3A, 0x45)),
            Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
            ToolTip = "刷新上传记录",
            Cursor = Cursors.Hand
        };
        // Refresh reloads the history into the same panel that LoadMyUploads fills at build time.
        btnRefresh.Click += (_, _) => LoadMyUploads(uploadHistoryPanel);
        historyTitleBar.Children.Add(btnRefresh);

        // 审核通知按钮（带红点）
        var btnNotify = new Button
        {
            Content = "审核通知",
            Style = (Style)FindResource("CyanBtn"),
            FontSize = 12,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(15, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x3A, 0x45)),
            Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
            ToolTip = "查看壁纸审核结果",
            Cursor = Cursors.Hand
        };
        // 红点徽章（Grid overlay）
        badgeGrid = new Grid
        {
            Margin = new Thickness(-8, -6, 0, 0),
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed
        };
        // The badge is a red circle with centred text. It starts collapsed, and LoadNotifyBadge
        // receives both the grid and the text to set them.
        var badgeCircle = new System.Windows.Shapes.Ellipse { Fill = Brushes.Red, Width = 20, Height = 20 };
        badgeText = new TextBlock
        {
            Name = "NotifyBadge",
            Text = "",
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeGrid.Children.Add(badgeCircle);
        badgeGrid.Children.Add(badgeText);
        // The button and badge share one Grid cell. Because the badge is added later, it is drawn
        // over the button's top-right corner.
        var notifyOverlay = new Grid();
        notifyOverlay.Children.Add(btnNotify);
        notifyOverlay.Children.Add(badgeGrid);
        // The popup is modal and refreshes the badge after each load of its list.
        btnNotify.Click += (_, _) => OpenReviewPopup(badgeGrid, badgeText);
        historyTitleBar.Children.Add(notifyOverlay);

        outer.Children.Add(historyTitleBar);
        outer.Children.Add(uploadHistoryPanel);

        // The whole tab is attached here, before the loads below run, so their target panels are
        // already in the visual tree.
        ContentPanel.Children.Add(outer);

        // The first category rebuild happens at build time, before any file is chosen.
        RebuildCategoryTags();
        LoadMyUploads(uploadHistoryPanel);
        LoadNotifyBadge(badgeGrid, badgeText);
    }

    /// <summary>
    /// Takes the file only when its extension fits _uploadType and its size is within the limit for
    /// that type; otherwise a red toast is shown and the previous choice stays.
    /// </summary>
    void SetSelectedFile(string path)
    {
        var isDynamic = _uploadType == "dynamic";
        if (!(isDynamic ? DynamicExts : StaticExts).Contains(Path.GetExtension(path).ToLower()))
        {
            ToastHelper.Show(isDynamic ? "请选择视频文件: MP4 / MOV / AVI / MKV / WebM" : "请选择图片文件: JPG / PNG / BMP", false);
            return;
        }
        // 大小上限（MB）
        var maxMb = isDynamic ? App.WpDynMaxSize : App.WpStaticMaxSize;
        if (new FileInfo(path).Length > maxMb * 1024 * 1024)
        {
            ToastHelper.Show($"文件不能超过 {maxMb} MB", false);
            return;
        }
        selectedFilePath = path;
        UpdateDropTitle();
    }

    /// <summary>
    /// The drop zone's title shows the chosen file's name, or the prompt when nothing is chosen.
    /// </summary>
    void UpdateDropTitle()
    {
        dropTitle.Text = string.IsNullOrEmpty(selectedFilePath) ? "点击选择文件 或 拖拽文件到此处" : Path.GetFileName(selectedFilePath);
    }

    /// <summary>
    /// Sets the drop hint for the type, drops the chosen file and rebuilds the category tags from
    /// that type's list.
    /// </summary>
    void UpdateDropZoneUI(string type)
    {
        dropHint.Text = type == "dynamic" ? "支持: MP4 / MOV / AVI / WebM" : "支持: JPG / PNG / BMP";
        selectedFilePath = "";
        UpdateDropTitle();
        RebuildCategoryTags();
    }

    /// <summary>
    /// ShowDialog blocks until the dialog closes; a chosen file still has to pass SetSelectedFile.
    /// </summary>
    void OpenFileByClick()
    {
        var exts = _uploadType == "dynamic" ? DynamicExts : StaticExts;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = (_uploadType == "dynamic" ? "视频文件" : "图片文件") + "|" + string.Join(";", exts.Select(x => "*" + x))
        };
        if (dlg.ShowDialog() == true)
            SetSelectedFile(dlg.FileName);
    }

    // 拖拽：文件悬停时加亮拖拽区，离开或放下后恢复
    void OnDragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            ((Border)sender).Background = new SolidColorBrush(Color.FromArgb(0x50, 0x00, 0xE5, 0xFF));
    }

    void OnDragLeave(object sender, DragEventArgs e)
    {
        ((Border)sender).Background = new SolidColorBrush(Color.FromArgb(0x1E, 0x00, 0xE5, 0xFF));
    }

    /// <summary>
    /// Only the first of several dropped files is taken.
    /// </summary>
    void OnDrop(object sender, DragEventArgs e)
    {
        OnDragLeave(sender, e);
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            SetSelectedFile(files[0]);
    }

    /// <summary>
    /// One tag per category of the current type; the chosen one is drawn cyan with black text, as
    /// the active tab is, and a click chooses a tag and redraws them all.
    /// </summary>
    void RebuildCategoryTags()
    {
        catTagPanel.Children.Clear();
        foreach (var cat in _uploadType == "dynamic" ? _dynamicCategories : _staticCategories)
        {
            var tag = new Button { Content = cat, Style = (Style)FindResource("CyanBtn"), FontSize = 11, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 4, 4) };
            if (cat == _selectedCategory) { tag.Background = BrushExt.ToBrush("#00E5FF"); tag.Foreground = Brushes.Black; }
            tag.Click += (_, _) => { _selectedCategory = cat; RebuildCategoryTags(); };
            catTagPanel.Children.Add(tag);
        }
    }
}
