/*
 * Drives a sign-in page with three modes (login, register and password reset) held in one mode
 * field. When the page loads it fetches the login announcement and then the background image. The
 * current mode decides which fields SetMode shows, which request Action_Click sends, and the type
 * value that SendCode_Click passes with a verification code request. Text boxes use their Tag as
 * placeholder text, and the password box uses an overlaid TextBlock instead.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using _4KWallpaper.Helpers;
using _4KWallpaper.Services;

namespace _4KWallpaper.Views;

public partial class LoginPage : Page
{
    /// <summary>
    /// Holds "login", "register" or "reset". Only SetMode changes it, and any value other than
    /// login or register is handled as reset by Action_Click.
    /// </summary>
    private string _mode = "login";

    public LoginPage()
    {
        InitializeComponent();
        // The two loads run one after the other. Each catches its own errors, so a failed
        // announcement still lets the background load.
        Loaded += async (_, _) => { await LoadAnnouncement(); await LoadLoginBg(); };
    }

    private async System.Threading.Tasks.Task LoadAnnouncement()
    {
        try
        {
            var resp = await ApiService.GetAsync("announcement", new() { ["type"] = "login" });
            // The text is cleared before the code check, so a response with a nonzero code leaves
            // it empty.
            AnnounceText.Text = "";
            if (resp?["code"]?.Value<int>() == 0)
            {
                // A non-empty data.list wins. Each item's content ends with a newline, so items
                // "A" and "B" become "A\nB" after Trim. Otherwise data.content is used.
                var lst = resp?["data"]?["list"] as Newtonsoft.Json.Linq.JArray;
                string text = "";
                if (lst != null && lst.Count > 0)
                {
                    foreach (var item in lst)
                        text += (item["content"]?.ToString()) + "\n";
                }
                else if (resp?["data"]?["content"] != null)
                {
                    text = resp["data"]["content"]?.ToString() ?? "";
                }
                AnnounceText.Text = text.Trim();
            }
        }
        catch { }
    }

    private async System.Threading.Tasks.Task LoadLoginBg()
    {
        try
        {
            var resp = await ApiService.GetAsync("get_config", null);
            App.Log($"LoadLoginBg get_config: {resp}");
            if (resp != null && resp["code"]?.Value<int>() == 0)
            {
                var bgUrl = resp["data"]?["login_bg"]?.ToString() ?? "";
                App.Log($"LoadLoginBg bgUrl={bgUrl}");
                if (!string.IsNullOrEmpty(bgUrl))
                {
                    // Relative paths get a fixed host prefix, and absolute URLs are used
                    // unchanged.
                    if (bgUrl.StartsWith("/"))
                        bgUrl = "https://www.wallpaper-service.example" + bgUrl;
                    App.Log($"LoadLoginBg final url={bgUrl}");
                    using var http = new HttpClient();
                    http.Timeout = TimeSpan.FromSeconds(60);
                    using var stream = await http.GetStreamAsync(bgUrl);
                    // The download is buffered in memory, and OnLoad decodes the whole image at
                    // EndInit. The streams can therefore be disposed when the method ends, and
                    // Freeze makes the bitmap immutable.
                    using var ms = new System.IO.MemoryStream();
                    await stream.CopyToAsync(ms);
                    ms.Position = 0;
                    App.Log($"LoadLoginBg downloaded={ms.Length}");
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = ms;
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bmp.EndInit();
                    bmp.Freeze();
                    BgImage.Source = bmp;
                    BgImage.Visibility = Visibility.Visible;
                    App.Log($"LoadLoginBg image set visible");
                }
            }
        }
        catch (Exception ex) { App.Log($"LoadLoginBg error: {ex}"); }
    }

    /// <summary>
    /// A text box whose text equals its Tag is showing its placeholder. Focusing it clears the text
    /// and turns it white, even if the user typed exactly the placeholder text.
    /// </summary>
    private void OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && tb.Text == (string)tb.Tag)
        {
            tb.Text = "";
            tb.Foreground = System.Windows.Media.Brushes.White;
        }
    }

    /// <summary>
    /// Empty or whitespace-only input brings back the gray placeholder.
    /// </summary>
    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && string.IsNullOrWhiteSpace(tb.Text))
        {
            tb.Text = (string)tb.Tag;
            tb.Foreground = System.Windows.Media.Brushes.Gray;
        }
    }

    private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
    {
        PasswordPlaceholder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The overlay comes back only when no password has been entered.
    /// </summary>
    private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(PasswordBox.Password))
            PasswordPlaceholder.Visibility = Visibility.Visible;
    }

    private void ToggleMode_Click(object sender, MouseButtonEventArgs e)
    {
        // From reset mode this also returns to login, because any mode other than login flips to
        // login.
        SetMode(_mode == "login" ? "register" : "login");
    }

    private void ResetMode_Click(object sender, MouseButtonEventArgs e)
    {
        SetMode("reset");
    }

    private void SetMode(string mode)
    {
        _mode = mode;
        // Login mode shows only the account box. Register mode shows username, email and code.
        // Reset mode shows email and code.
        CodePanel.Visibility = mode == "login" ? Visibility.Collapsed : Visibility.Visible;
        EmailBox.Visibility = mode == "login" ? Visibility.Collapsed : Visibility.Visible;
        UsernameBox.Visibility = mode == "register" ? Visibility.Visible : Visibility.Collapsed;
        AccountBox.Visibility = mode == "login" ? Visibility.Visible : Visibility.Collapsed;
        ToggleLink.Text = mode == "login" ? "去注册" : "去登录";
        ResetLink.Text = mode == "login" ? "找回密码" : "";
        ModeTitle.Text = mode == "login" ? "登录" : mode == "register" ? "注册" : "找回密码";
        ActionBtn.Content = mode == "login" ? "登录" : mode == "register" ? "注册" : "重置密码";
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim();
        // The only check is that an '@' is present.
        if (!email.Contains('@'))
        {
            ToastHelper.Show("请输入正确邮箱", false);
            return;
        }
        // The finally block restores the button even if the request throws.
        SendCodeBtn.IsEnabled = false;
        SendCodeBtn.Content = "发送中...";
        try
        {
            // The current mode is sent as the code type, so the server receives "register" or
            // "reset".
            var resp = await ApiService.PostAsync("send_code", new() { ["email"] = email, ["type"] = _mode });
            ToastHelper.Show(resp["msg"]?.ToString() ?? "", resp?["code"]?.Value<int>() == 0);
        }
        finally
        {
            SendCodeBtn.IsEnabled = true;
            SendCodeBtn.Content = "发送验证码";
        }
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (_mode == "login") {
            var resp = await ApiService.PostAsync("login", new()
            {
                ["account"] = AccountBox.Text.Trim(),
                ["password"] = PasswordBox.Password
            });
            if (resp["code"]?.Value<int>() == 0) {
                // The token is stored on ApiService before the page navigates away.
                ApiService.Token = resp["data"]?["token"]?.ToString();
                // The format 0.## drops trailing zeros, so 2 is shown as "2" and 1.5 as "1.5".
                double loginGift = resp["data"]?["login_gift"]?.Value<double>() ?? 0;
                if (loginGift > 0)
                    ToastHelper.Show($"今日登录赠送 {loginGift:0.##} K币", true);
                bool isMember = resp["data"]?["is_member"]?.Value<int>() == 1;
                long expire = resp["data"]?["member_expire"]?.Value<long>() ?? 0;
                // The prompt appears only when the user is not a member and the expiry time is set
                // (nonzero) and in the past. For example, an expiry of 100 with a current time of
                // 200 triggers it. ShowDialog blocks until the recharge window closes.
                if (!isMember && expire > 0 && expire <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) {
                    ToastHelper.Show("会员已到期，请充值", true);
                    new RechargeWindow().ShowDialog();
                }
                // If the page is not hosted by a navigation host, NavigationService is null and no
                // navigation happens.
                NavigationService?.Navigate(new MainPage());
            } else {
                ToastHelper.Show(resp["msg"]?.ToString() ?? "登录失败", false);
            }
        }
        else if (_mode == "register")
        {
            var resp = await ApiService.PostAsync("register", new()
            {
                ["username"] = UsernameBox.Text.Trim(),
                ["email"] = EmailBox.Text.Trim(),
                ["password"] = PasswordBox.Password,
                ["code"] = CodeBox.Text.Trim()
            });
            ToastHelper.Show(resp["msg"]?.ToString() ?? "", resp?["code"]?.Value<int>() == 0);
            // A successful registration switches back to login mode, and the typed fields are
            // kept.
            if (resp?["code"]?.Value<int>() == 0) SetMode("login");
        }
        else
        {
            // Every mode other than login or register resets the password.
            var resp = await ApiService.PostAsync("reset_password", new()
            {
                ["email"] = EmailBox.Text.Trim(),
                ["code"] = CodeBox.Text.Trim(),
                ["password"] = PasswordBox.Password
            });
            ToastHelper.Show(resp["msg"]?.ToString() ?? "", resp?["code"]?.Value<int>() == 0);
        }
    }
}
