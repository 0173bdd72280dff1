/*
 * Hosts the app's pages in a frame, starting with the login page once the window has loaded.
 * AspectRatioHelper keeps the borderless window at 4:3, and a tray icon gives it a way back from
 * hiding. Closing the window only hides it. The tray's exit item is the only path here that
 * disposes the icon and shuts the application down.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using H.NotifyIcon;
using _4KWallpaper.Views;

namespace _4KWallpaper;

public partial class MainWindow : Window
{
    private TaskbarIcon? _trayIcon;

    public MainWindow()
    {
        InitializeComponent();
        // Not stored in a field. The helper stays alive because the window's SizeChanged event
        // holds a delegate to it.
        new AspectRatioHelper(this, 4.0 / 3.0);

        Loaded += (_, _) =>
        {
            MainFrame.Navigate(new _4KWallpaper.Views.LoginPage());
        };

        // Created in the constructor, so _trayIcon is already non-null before any close request
        // reaches Window_Closing.
        InitTrayIcon();
    }

    // 初始化系统托盘
    private void InitTrayIcon()
    {
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "4K壁纸",
            IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/4K.ico")),
            Visibility = Visibility.Visible
        };

        _trayIcon.TrayMouseDoubleClick += (_, _) =>
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        };

        var contextMenu = new System.Windows.Controls.ContextMenu();
        var showItem = new System.Windows.Controls.MenuItem { Header = "显示窗口" };
        showItem.Click += (_, _) => { Show(); WindowState = WindowState.Normal; Activate(); };
        var exitItem = new System.Windows.Controls.MenuItem { Header = "退出程序" };
        exitItem.Click += (_, _) =>
        {
            // Disposing first removes the icon from the notification area before the application
            // shuts down.
            _trayIcon?.Dispose();
            Application.Current.Shutdown();
        };
        contextMenu.Items.Add(showItem);
        contextMenu.Items.Add(exitItem);
        _trayIcon.ContextMenu = contextMenu;
        // 代码创建的托盘图标需 ForceCreate 才会显示（false：不开启效率模式）
        _trayIcon.ForceCreate(false);
    }

    private void MinBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Hide(); // 隐藏到托盘

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_trayIcon != null)
        {
            // Since _trayIcon is set in the constructor, every close that reaches this handler,
            // Alt+F4 included, ends as Hide.
            e.Cancel = true; // 取消关闭，改为隐藏到托盘
            Hide();
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is down, and it throws otherwise.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}


// 固定宽高比助手
public class AspectRatioHelper
{
    private readonly Window _window;
    private readonly double _ratio;
    /// <summary>
    /// Set while the handler assigns a size, so any SizeChanged call arriving meanwhile returns
    /// without acting.
    /// </summary>
    private bool _resizing;

    public AspectRatioHelper(Window window, double ratio)
    {
        _window = window;
        _ratio = ratio;
        _window.SizeChanged += OnSizeChanged;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_resizing) return;
        _resizing = true;

        // Width takes priority when both dimensions change. For example, dragging the width to
        // 1200 sets the height to 1200 / (4/3) = 900. A height-only change to 600 sets the width
        // to 800.
        if (e.WidthChanged)
            _window.Height = _window.Width / _ratio;
        else if (e.HeightChanged)
            _window.Width = _window.Height * _ratio;

        _resizing = false;
    }
}
