/*
 * Downloads a video URL once into a per-user cache folder and returns the local path, or null for
 * a blank URL or any failure. Concurrent callers for the same URL share one in-flight task stored
 * in a dictionary keyed by URL. The entry is removed when the download ends, so later calls check
 * the disk again. Each file is named from a hash of the URL plus its extension and is written to a
 * temporary file that is renamed when complete.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace _4KWallpaper.Helpers
{
    /// <summary>
    /// 视频缓存助手：增加并发锁机制防止重复下载
    /// </summary>
    public static class VideoCacheHelper
    {
        private static readonly string CacheDir;
        private static readonly HttpClient Client;
        /// <summary>
        /// Maps each URL to its running download so that simultaneous requests await the same work.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<string?>> _inflight;

        static VideoCacheHelper()
        {
            CacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "4K壁纸", "Cache", "Videos");
            Client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            _inflight = new ConcurrentDictionary<string, Task<string?>>();
            Directory.CreateDirectory(CacheDir);
        }

        public static Task<string?> GetCachedVideoPathAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return Task.FromResult<string?>(null);
            
            // 如果这个 URL 已经有正在进行的任务，直接返回同一个任务（实现并发阻塞等待）
            var task = _inflight.GetOrAdd(url, _ => DownloadAsync(url));
            // 同步完成（如缓存文件已存在）时 finally 先于加入字典执行，这里移除，下次重新检查磁盘
            if (task.IsCompleted) _inflight.TryRemove(new KeyValuePair<string, Task<string?>>(url, task));
            return task;
        }

        private static async Task<string?> DownloadAsync(string url)
        {
            try
            {
                var localPath = GetCachePath(url);
                // An existing cache file is returned without any network request.
                if (File.Exists(localPath)) return localPath;

                // Writing to a side file means a partial download is never matched by the
                // File.Exists check above.
                var tmpPath = localPath + ".tmp";
                using var resp = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();

                await using var ns = await resp.Content.ReadAsStreamAsync();
                await using var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                int read;
                while ((read = await ns.ReadAsync(buffer)) > 0)
                    await fs.WriteAsync(new ReadOnlyMemory<byte>(buffer, 0, read));

                await fs.FlushAsync();
                // The stream is closed before the move because the file was opened with
                // FileShare.None.
                fs.Close();
                File.Move(tmpPath, localPath);
                return localPath;
            }
            catch (Exception ex)
            {
                App.Log($"视频缓存下载失败: {url}, {ex.Message}");
                return null;
            }
            finally
            {
                // 下载完成（无论成功失败）后，从队列中移除
                _inflight.TryRemove(url, out _);
            }
        }

        private static string GetCachePath(string url)
        {
            var ext = Path.GetExtension(new Uri(url).AbsolutePath).ToLower();
            // A missing extension, or one longer than five characters including the dot, falls
            // back to .mp4.
            if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".mp4";
            var hash = ComputeHash(url);
            return Path.Combine(CacheDir, hash + ext);
        }

        private static string ComputeHash(string input)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            // Keeps the first 16 hex characters, which is 64 bits of the SHA-256 digest, in
            // lowercase.
            return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
        }
    }
}
