/*
 * Switches the desktop between a static picture, set through the Win32 SystemParametersInfo call,
 * and a video run by LiveWallpaperEngine. Every path that sets or resets a static picture calls
 * Stop on the engine first. It can also read the current picture path and reset to the stock
 * Windows image. It downloads an image file with percent progress, either synchronously or wrapped
 * on a worker thread.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace _4KWallpaper.Helpers
{
    public static class WallpaperHelper
    {
        private const int SPI_SETDESKWALLPAPER = 20;
        private const int SPIF_UPDATEINIFILE = 0x01;
        private const int SPIF_SENDWININICHANGE = 0x02;
        private const int SPI_GETDESKWALLPAPER = 115;

        // ── 无闪烁：SPI_SETDESKWALLPAPER 直接换图，不切换桌面背景样式 ──

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SystemParametersInfo(int uAction, int uParam, string? lpvParam, int fuWinIni);

        /// <summary>
        /// This StringBuilder overload lets the API write the current wallpaper path into a caller
        /// buffer.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SystemParametersInfo(int uAction, int uParam, StringBuilder lpvParam, int fuWinIni);

        /// <summary>设置静态壁纸（图片）— 先停引擎，再换图，全程无闪烁</summary>
        public static void SetStatic(string imagePath)
        {
            LiveWallpaperEngine.Stop(true, true); // 停止动态壁纸引擎
            // SPIF_UPDATEINIFILE saves the choice in the user profile, and SPIF_SENDWININICHANGE
            // broadcasts the change so that other windows refresh.
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, imagePath, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
        }

        /// <summary>设置动态壁纸（视频）— 全屏置底</summary>
        public static void SetVideo(string videoPath)
        {
            // 无论当前是什么壁纸，一律启动动态壁纸引擎，杜绝将视频文件当成静态图打开
            if (!LiveWallpaperEngine.Start(videoPath))
            {
                // A failed start only shows a message, and the desktop is left as it was.
                MessageBox.Show("动态壁纸引擎启动失败，请查看日志。", "提示");
            }
        }

        /// <summary>停止动态壁纸引擎，恢复静态</summary>
        public static void StopVideo()
        {
            LiveWallpaperEngine.Stop(true, true);
        }

        /// <summary>获取当前桌面静态壁纸路径</summary>
        public static string GetCurrentStatic()
        {
            var sb = new StringBuilder(260);
            // The buffer capacity, 260 here, is passed as uParam to tell the API how many
            // characters it may write.
            SystemParametersInfo(SPI_GETDESKWALLPAPER, sb.Capacity, sb, 0);
            return sb.ToString();
        }

        /// <summary>恢复 Windows 默认壁纸</summary>
        public static void ResetToDefault()
        {
            LiveWallpaperEngine.Stop(true, true);
            var defaultWp = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                @"Web\Wallpaper\Windows\img0.jpg");
            // If the stock image is missing, the engine is still stopped but the picture stays
            // unchanged.
            if (System.IO.File.Exists(defaultWp))
                SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, defaultWp, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
        }

        /// <summary>下载图片到本地</summary>
        public static void SaveImageFromUrl(string url, string destPath, Action<double>? progress = null)
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result;
            response.EnsureSuccessStatusCode();

            // A value of -1 marks an unknown length, and in that case no intermediate progress is
            // reported.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            // The null-forgiving operator assumes destPath includes a directory part.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destPath)!);

            using var stream = response.Content.ReadAsStreamAsync().Result;
            using var fs = new System.IO.FileStream(destPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);

            var buffer = new byte[81920];
            long read = 0;
            int bytesRead;
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                fs.Write(buffer, 0, bytesRead);
                read += bytesRead;
                // For example, 40960 of 163840 bytes reports 25.
                if (totalBytes > 0)
                    progress?.Invoke(read * 100.0 / totalBytes);
            }
            // This is reported after the loop whether or not the length was known, so 100 can
            // arrive twice.
            progress?.Invoke(100);
        }

        /// <summary>异步版本，避免在 UI 线程上阻塞</summary>
        public static async System.Threading.Tasks.Task SaveImageFromUrlAsync(string url, string destPath, Action<double>? progress = null)
        {
            // The blocking .Result calls run on a thread-pool thread, so the caller stays free,
            // but progress callbacks arrive on that worker thread.
            await System.Threading.Tasks.Task.Run(() => SaveImageFromUrl(url, destPath, progress));
        }
    }
}
