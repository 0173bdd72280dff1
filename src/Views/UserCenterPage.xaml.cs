/*
 * Loads a saved slideshow interval from a text file beside the executable, then fetches the user's
 * profile once the page has loaded, and only afterwards highlights and renders the requested tab.
 * Tab buttons carry their index in Tag, and SelectTab repaints all four buttons, clears the
 * content panel and calls the matching renderer. Refresh reloads the profile and updates the coin
 * label. Back and home both navigate to a new main page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using _4KWallpaper.Services;
using _4KWallpaper.Helpers;

namespace _4KWallpaper.Views;

public partial class UserCenterPage : Page
{
    private int _tabIndex;
    private string _username = "";
    private UserProfile? _profile;
    private TextBlock? _kcText;
    private string _uploadType = "dynamic";
    private string _selectedCategory = "风景";
    private List<string> _dynamicCategories = new List<string> { "风景", "动漫", "汽车", "AI" };
    private List<string> _staticCategories = new List<string> { "风景", "动漫", "汽车", "AI" };

    public UserCenterPage(int tabIndex)
    {
        InitializeComponent(); _tabIndex = tabIndex;
        // 加载幻灯片设置
        var speedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "slideshow_speed.txt");
        // Keeps the default of 30 when the file is missing, does not parse as an integer, or holds
        // zero or less; for example, "15\n" trims to 15 and is used.
        if (File.Exists(speedPath) && int.TryParse(File.ReadAllText(speedPath).Trim(), out var spd) && spd > 0)
            _slideshowInterval = spd;
        // Awaiting the profile before SelectTab means the tab renderers run after _profile is
        // filled.
        Loaded += async (_, _) => { await LoadProfile(); SelectTab(_tabIndex); };
    }

    /// <summary>
    /// 从服务器加载用户信息和K币
    /// </summary>
    private async Task LoadProfile()
    {
        var profile = await UserService.RefreshProfile();
        // Only code 0 replaces _profile, so any other response keeps the previous profile, or null
        // on first load. Missing fields fall back to 0 or an empty string.
        if (profile != null)
        {
            _profile = profile;
            _username = _profile.Username;
        }
    }

    /// <summary>
    /// 刷新按钮点击事件 - 重新从服务器获取用户信息和K币
    /// </summary>
    private async Task RefreshInfo_Click()
    {
        await LoadProfile();
        
        // Returns without a toast when no profile has loaded or the coin label has not been
        // created.
        if (_profile == null || _kcText == null) return;
        
        _kcText.Text = $"当前K币: {_profile.Kc}";
        
        ToastHelper.Show("已刷新", true);
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        var btn = (Button)sender;
        // Tag must be a string holding a tab number; any other Tag throws here.
        SelectTab(int.Parse((string)btn.Tag));
    }

    private void SelectTab(int idx)
    {
        _tabIndex = idx;
        // The active tab gets a cyan background with black text, and the others get dark teal with
        // cyan text. Index 2 matches no button and no renderer, so all tabs show as inactive and
        // the panel stays empty.
        TabUpload.Background = idx == 0 ? new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)) : new SolidColorBrush(Color.FromRgb(0x1a, 0x3a, 0x45));
        TabUpload.Foreground = idx == 0 ? Brushes.Black : new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
        TabExchange.Background = idx == 1 ? new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)) : new SolidColorBrush(Color.FromRgb(0x1a, 0x3a, 0x45));
        TabExchange.Foreground = idx == 1 ? Brushes.Black : new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
        TabSingle.Background = idx == 3 ? new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)) : new SolidColorBrush(Color.FromRgb(0x1a, 0x3a, 0x45));
        TabSingle.Foreground = idx == 3 ? Brushes.Black : new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
        TabCarousel.Background = idx == 4 ? new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)) : new SolidColorBrush(Color.FromRgb(0x1a, 0x3a, 0x45));
        TabCarousel.Foreground = idx == 4 ? Brushes.Black : new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
        // Clearing first gives each renderer an empty panel.
        ContentPanel.Children.Clear();
        if (idx == 0) RenderUpload();
        else if (idx == 1) LoadPayments();
        else if (idx == 3) LoadSingleWallpaperAsync();
        else if (idx == 4) LoadCarousel();
    }

    /// <summary>
    /// Does nothing when the page has no navigation service.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new MainPage());
    private void HomeBtn_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new MainPage());
}
