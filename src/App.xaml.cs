/*
 * Holds app-wide constants and settable static defaults for credit deduction and media
 * compression. Appends timestamped lines to a log file next to the executable. On startup it
 * routes three kinds of unhandled exception into that log, and on exit it stops the live wallpaper
 * engine before the base shutdown runs.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using _4KWallpaper.Helpers;

namespace _4KWallpaper;

public partial class App : Application
{
    // API 基础地址
    public const string ApiBase = "https://www.wallpaper-site.example/api.php";
    public const string SiteUrl = "https://www.wallpaper-site.example";

    public static void Log(string msg)
    {
        // Each call opens, appends and closes the file, using "\n" line ends. Any IO failure is
        // swallowed, so logging from inside an exception handler can't throw a second time.
        try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n"); } catch { }
    }

    // 扣除规则
    public static int KcPerActionDyn { get; set; } = 20;
    public static int KcPerActionStatic { get; set; } = 10;
    public static double KcPerMonth { get; set; } = 10;
    public static double RmbPerKc { get; set; } = 1;

    // 视频设置
    public static bool WpDynCompressEnabled { get; set; } = true;
    public static double WpDynVideoBitrate { get; set; } = 2000;
    public static int WpPreviewWidth { get; set; } = 840;
    public static int WpPreviewBitrate { get; set; } = 800;
    public static int WpCoverWidth { get; set; } = 640;
    public static int WpCoverHeight { get; set; } = 360;
    public static int WpCoverQuality { get; set; } = 5;
    public static bool WpStaticCompressEnabled { get; set; } = true;
    public static int WpImageQuality { get; set; } = 5;
    public static double WpDynMaxSize { get; set; } = 10;
    public static double WpStaticMaxSize { get; set; } = 5;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Covers exceptions on the UI thread. Setting Handled after the message box keeps the app
        // running instead of terminating.
        DispatcherUnhandledException += (s, ex) =>
        {
            Log("DispatcherUnhandledException: " + ex.Exception?.ToString());
            MessageBox.Show($"程序发生未处理异常：{ex.Exception.Message}\n\n{ex.Exception.StackTrace}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            ex.Handled = true;
        };
        // Only logs. This event can't stop the process from ending.
        AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
        {
            Log("UnhandledException: " + ex.ExceptionObject?.ToString());
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) =>
        {
            Log("UnobservedTaskException: " + ex.Exception?.ToString());
            // After logging, this marks the faulted task's exception as observed, so it goes no
            // further.
            ex.SetObserved();
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Wrapped so that a failure in Stop can't keep base.OnExit from running.
        try { LiveWallpaperEngine.Stop(true, true); } catch { }
        base.OnExit(e);
    }
}
