/*
 * The home page that LoginPage and the user centre navigate to. When it loads it copies the
 * server's get_config values into App's settable statics, loads the profile for the K币 balance
 * and lists the dynamic wallpapers. Two buttons switch the category. Each card's 设为壁纸 and
 * 加入轮播 go through the user page's coin check, and the top buttons open the user centre, the
 * recharge dialog and the update check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using _4KWallpaper.Helpers;
using _4KWallpaper.Services;

namespace _4KWallpaper.Views;

public partial class MainPage : Page
{
    private UserProfile? _profile;

    public MainPage()
    {
        InitializeComponent();
        // The profile is loaded before the list, so each card can tell whether it is the user's own.
        Loaded += async (_, _) => { await LoadConfig(); await LoadProfile(); await LoadWallpapers("dynamic"); };
    }

    /// <summary>
    /// 读取服务器配置写入 App 的默认值；缺少的键保留默认值
    /// </summary>
    private async Task LoadConfig()
    {
        try
        {
            var resp = await ApiService.GetAsync("get_config", null);
            if (resp["code"]?.Value<int>() != 0) return;
            var d = resp["data"];
            App.KcPerActionDyn = d?["kc_per_action_dyn"]?.Value<int>() ?? App.KcPerActionDyn;
            App.KcPerActionStatic = d?["kc_per_action_static"]?.Value<int>() ?? App.KcPerActionStatic;
            App.KcPerMonth = d?["kc_per_month"]?.Value<double>() ?? App.KcPerMonth;
            App.RmbPerKc = d?["rmb_per_kc"]?.Value<double>() ?? App.RmbPerKc;
            // 开关按 1 为开启读取，与登录返回的 is_member 相同
            App.WpDynCompressEnabled = d?["wp_dyn_compress_enabled"]?.Value<int>() is int dyn ? dyn == 1 : App.WpDynCompressEnabled;
            App.WpDynVideoBitrate = d?["wp_dyn_video_bitrate"]?.Value<double>() ?? App.WpDynVideoBitrate;
            App.WpPreviewWidth = d?["wp_preview_width"]?.Value<int>() ?? App.WpPreviewWidth;
            App.WpPreviewBitrate = d?["wp_preview_bitrate"]?.Value<int>() ?? App.WpPreviewBitrate;
            App.WpCoverWidth = d?["wp_cover_width"]?.Value<int>() ?? App.WpCoverWidth;
            App.WpCoverHeight = d?["wp_cover_height"]?.Value<int>() ?? App.WpCoverHeight;
            App.WpCoverQuality = d?["wp_cover_quality"]?.Value<int>() ?? App.WpCoverQuality;
            App.WpStaticCompressEnabled = d?["wp_static_compress_enabled"]?.Value<int>() is int sta ? sta == 1 : App.WpStaticCompressEnabled;
            App.WpImageQuality = d?["wp_image_quality"]?.Value<int>() ?? App.WpImageQuality;
            App.WpDynMaxSize = d?["wp_dyn_max_size"]?.Value<double>() ?? App.WpDynMaxSize;
            App.WpStaticMaxSize = d?["wp_static_max_size"]?.Value<double>() ?? App.WpStaticMaxSize;
        }
        catch (Exception ex) { App.Log($"LoadConfig error: {ex}"); }
    }

    /// <summary>
    /// 加载用户信息并显示K币；失败时保留原值
    /// </summary>
    private async Task LoadProfile()
    {
        try
        {
            var p = await UserService.RefreshProfile();
            if (p != null) { _profile = p; KcText.Text = $"当前K币: {p.Kc}"; }
        }
        catch (Exception ex) { App.Log($"LoadProfile error: {ex}"); }
    }

    /// <summary>
    /// 加载某一类壁纸（dynamic / static）并生成卡片
    /// </summary>
    private async Task LoadWallpapers(string category)
    {
        try
        {
            var r = await ApiService.GetAsync("wallpapers", new Dictionary<string, string> { { "category", category }, { "size", "200" }, { "subcategory", "所有" } });
            WallpaperPanel.Children.Clear();
            if (r["code"]?.Value<int>() != 0) { AddGrayLine("加载失败：" + r["msg"]); return; }
            var list = r["data"]?["list"] as JArray;
            if (list == null || list.Count == 0) { AddGrayLine("暂无壁纸"); return; }
            foreach (var it in list)
            {
                WallpaperPanel.Children.Add(CreateCard(new WallpaperItem
                {
                    Id = it["id"]?.Value<int>() ?? 0,
                    Username = it["username"]?.ToString() ?? "",
                    Title = it["title"]?.ToString() ?? "",
                    Resolution = it["resolution"]?.ToString() ?? "",
                    CoverUrl = it["cover_url"]?.ToString() ?? "",
                    FileUrl = it["file_url"]?.ToString() ?? "",
                    Category = it["category"]?.ToString() ?? "",
                    Subcategory = it["subcategory"]?.ToString()
                }));
            }
        }
        catch (Exception ex)
        {
            WallpaperPanel.Children.Clear();
            AddGrayLine("加载失败：" + ex.Message);
        }
    }

    private void AddGrayLine(string text) =>
        WallpaperPanel.Children.Add(new TextBlock { Text = text, Foreground = Brushes.Gray, FontSize = 14, Margin = new Thickness(8) });

    private Border CreateCard(WallpaperItem item)
    {
        var ext = Path.GetExtension(item.FileUrl).ToLower();
        var type = ext is ".mp4" or ".mov" or ".avi" or ".webm" ? "dyn" : "static";
        // 作者是当前用户时免费
        bool own = _profile != null && item.Username == _profile.Username;

        var border = new Border
        {
            Width = 280,
            Margin = new Thickness(8),
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x2A, 0x33)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };
        var sp = new StackPanel();
        var img = new Image { Height = 120, Stretch = Stretch.UniformToFill };
        // The cover loads after the card is shown; a failed load leaves the image empty.
        _ = LoadCover(img, item.CoverUrl);
        sp.Children.Add(img);

        var info = new StackPanel { Margin = new Thickness(8, 4, 8, 6) };
        info.Children.Add(new TextBlock { Text = item.DisplayInfo, Foreground = Brushes.White, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var setBtn = new Button { Content = "设为壁纸", Style = (Style)FindResource("CyanBtn"), Padding = new Thickness(12, 2, 12, 2), FontSize = 11, Margin = new Thickness(0, 0, 6, 0) };
        setBtn.Click += async (_, _) =>
        {
            if (await UserCenterPage.ConfirmSpendCoin("设为壁纸", own, 0, item.Username, item.FileUrl, item.Id, type))
                await UserCenterPage.SetWallpaper(item.FileUrl, ext);
        };
        var carBtn = new Button { Content = "加入轮播", Style = (Style)FindResource("CyanBtn"), Padding = new Thickness(12, 2, 12, 2), FontSize = 11 };
        carBtn.Click += async (_, _) => await UserCenterPage.ShowCarouselSelectDialogWithCoin(item.Id, own, item.FileUrl, type);
        btnPanel.Children.Add(setBtn);
        btnPanel.Children.Add(carBtn);
        info.Children.Add(btnPanel);
        sp.Children.Add(info);

        border.Child = sp;
        return border;
    }

    private static async Task LoadCover(Image img, string url) => img.Source = await CoverCacheHelper.LoadCoverAsync(url);

    private async void Category_Click(object sender, RoutedEventArgs e) => await LoadWallpapers((string)((Button)sender).Tag);

    private void UserCenter_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new UserCenterPage(0));

    private void Recharge_Click(object sender, RoutedEventArgs e)
    {
        var win = new RechargeWindow();
        win.ShowKcTab();
        win.ShowDialog();
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await UpdateService.CheckAndInstallAsync();
}
