/*
 * Downloads cover images once into a per-user folder under LocalApplicationData and reuses the
 * saved copy afterwards. GetCachedCoverPathAsync turns a URL into a fixed file name via
 * GetCachePath and ComputeHash, and downloads only when that file is missing. LoadCoverAsync then
 * turns the file into a frozen BitmapImage. The static constructor creates the folder before any
 * method runs, and one HttpClient is shared by all downloads.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace _4KWallpaper.Helpers
{
    public static class CoverCacheHelper
    {
        private static readonly string CacheDir;
        private static readonly HttpClient Client = new();

        static CoverCacheHelper()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            CacheDir = Path.Combine(appData, "4K壁纸", "Cache", "Covers");
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // every start.
            Directory.CreateDirectory(CacheDir);
        }

        /// <summary>
        /// 获取封面缓存路径（如果不存在会下载）
        /// </summary>
        public static async Task<string?> GetCachedCoverPathAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;

            string localPath = GetCachePath(url);
            if (File.Exists(localPath))
                return localPath;

            try
            {
                byte[] data = await Client.GetByteArrayAsync(url);
                // Responses under 512 bytes count as not being an image and are neither saved nor
                // returned, so a later call tries the download again.
                if (data.Length < 512)
                    return null; // 避免保存非图片内容
                await File.WriteAllBytesAsync(localPath, data);
                return localPath;
            }
            catch (Exception ex)
            {
                App.Log($"封面缓存下载失败: {url}, {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 加载封面图片（优先缓存，不会用原始网络 URL 长期保存）
        /// </summary>
        public static async Task<BitmapImage?> LoadCoverAsync(string url)
        {
            string? localPath = await GetCachedCoverPathAsync(url);
            if (!string.IsNullOrEmpty(localPath) && File.Exists(localPath))
            {
                try
                {
                    using var fs = File.OpenRead(localPath);
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = fs;
                    // OnLoad decodes the whole image during EndInit, which is why the stream can
                    // be disposed when the using scope ends; Freeze lets the bitmap be used from
                    // other threads.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    if (bi.CanFreeze)
                        bi.Freeze();
                    return bi;
                }
                catch (Exception ex)
                {
                    App.Log($"本地封面缓存读取失败: {localPath}, {ex.Message}");
                    // A file that fails to decode is removed so the next call downloads it again
                    // instead of failing on the same file.
                    try { File.Delete(localPath); } catch { }
                }
            }

            return null;
        }

        private static string GetCachePath(string url)
        {
            // The same URL always gives the same name: the first 16 hex chars of its SHA-256 plus
            // its extension, replaced by .jpg when it is missing or longer than 5 chars, so .jpeg
            // is kept.
            string ext = Path.GetExtension(url).ToLower();
            if (string.IsNullOrEmpty(ext) || ext.Length > 5)
                ext = ".jpg";

            string hash = ComputeHash(url);
            return Path.Combine(CacheDir, $"{hash}{ext}");
        }

        private static string ComputeHash(string input)
        {
            using var sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
        }
    }
}
