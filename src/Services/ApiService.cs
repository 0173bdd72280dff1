/*
 * Wraps every call to the site's api.php endpoint. The action name goes into the query string, and
 * the static Token, when set, is sent as a Bearer header. GET, form POST and multipart upload
 * share one HttpClient and one fallback: a reply that isn't JSON becomes a synthetic object with
 * code 1, which callers can handle like a server-side error. ProgressStreamContent lets uploads
 * report bytes sent, and the last two classes are plain data holders.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace _4KWallpaper.Services
{
    public static class ApiService
    {
        private static readonly HttpClient Client = new HttpClient();
        public static string? Token { get; set; }
        // 站点地址：环境变量 WALLPAPER_SITE_URL 优先，否则用 App.SiteUrl
        public static string SiteUrl { get; set; } = Environment.GetEnvironmentVariable("WALLPAPER_SITE_URL") is { Length: > 0 } url ? url : App.SiteUrl;

        public static async Task<JObject> PostAsync(string action, Dictionary<string, string> data)
        {
            var formData = new FormUrlEncodedContent(data);
            var request = new HttpRequestMessage(HttpMethod.Post, $"{SiteUrl}/api.php?action={action}");
            request.Content = formData;
            if (!string.IsNullOrEmpty(Token))
            {
                request.Headers.Add("Authorization", $"Bearer {Token}");
            }
            // The HTTP status code is not inspected; any body, an error page included, goes to the
            // JSON parse below.
            var resp = await Client.SendAsync(request);
            string json = await resp.Content.ReadAsStringAsync();
            try
            {
                return JObject.Parse(json);
            }
            catch
            {
                // On a parse failure, raw keeps the first 200 characters of the body, or a
                // placeholder when it is empty, and msg carries the full length.
                string snippet = string.IsNullOrEmpty(json) ? "(空响应)" : json.Substring(0, Math.Min(json.Length, 200));
                return JObject.FromObject(new { code = 1, msg = $"服务器返回异常(长度:{json.Length})", raw = snippet });
            }
        }

        public static async Task<JObject> GetAsync(string action, Dictionary<string, string>? query = null)
        {
            // Values are percent-escaped and appended after the action with &, so {page: 2, q: "a
            // b"} gives &page=2&q=a%20b; a null query adds nothing.
            string qs = query == null ? "" : "&" + string.Join("&", query.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value)));
            var request = new HttpRequestMessage(HttpMethod.Get, $"{SiteUrl}/api.php?action={action}{qs}");
            if (!string.IsNullOrEmpty(Token))
            {
                request.Headers.Add("Authorization", $"Bearer {Token}");
            }
            var resp = await Client.SendAsync(request);
            string json = await resp.Content.ReadAsStringAsync();
            try
            {
                return JObject.Parse(json);
            }
            catch
            {
                string snippet = string.IsNullOrEmpty(json) ? "(空响应)" : json.Substring(0, Math.Min(json.Length, 200));
                return JObject.FromObject(new { code = 1, msg = $"服务器返回异常(长度:{json.Length})", raw = snippet });
            }
        }

        public static async Task<JObject> UploadAsync(string action, Dictionary<string, string> data,
            params (string fieldName, string filePath, string mimeType)[] files)
        {
            // This overload passes null for progress, so no callback fires.
            return await UploadAsync(action, data, null, files);
        }

        /// <summary>
        /// 带进度回调的上传（progress 参数范围 0~100）
        /// </summary>
        public static async Task<JObject> UploadAsync(string action, Dictionary<string, string> data,
            IProgress<double>? progress, params (string fieldName, string filePath, string mimeType)[] files)
        {
            using var content = new MultipartFormDataContent();
            foreach (var kv in data)
                content.Add(new StringContent(kv.Value), kv.Key);

            // 用自定义流包装器追踪真实发送进度
            long totalBytes = 0;
            foreach (var f in files)
            {
                // Each opened file stream is owned by its ProgressStreamContent, which disposes it
                // when the multipart content is disposed at the end of this method.
                var fs = File.OpenRead(f.filePath);
                // sentBefore is copied per file, but the lambda captures totalBytes itself, which
                // holds the sum of all files by the time the request is sent. For files of 100 and
                // 300 bytes, 50 bytes of the first report 50/400 = 12.5%, and 100 bytes of the
                // second report (100+100)/400 = 50%.
                long sentBefore = totalBytes; // 之前各文件的字节数，进度按全部文件累计
                totalBytes += fs.Length;
                var pc = new ProgressStreamContent(fs, written =>
                {
                    progress?.Report(totalBytes > 0 ? (double)(sentBefore + written) / totalBytes * 100.0 : 0);
                });
                pc.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(f.mimeType);
                content.Add(pc, f.fieldName, Path.GetFileName(f.filePath));
            }

            var request = new HttpRequestMessage(HttpMethod.Post, $"{SiteUrl}/api.php?action={action}");
            request.Content = content;
            if (!string.IsNullOrEmpty(Token))
                request.Headers.Add("Authorization", $"Bearer {Token}");

            var resp = await Client.SendAsync(request);
            string json = await resp.Content.ReadAsStringAsync();
            try
            {
                return JObject.Parse(json);
            }
            catch
            {
                string snippet = string.IsNullOrEmpty(json) ? "(空响应)" : json.Substring(0, Math.Min(json.Length, 200));
                return JObject.FromObject(new { code = 1, msg = $"服务器返回异常(长度:{json.Length})", raw = snippet });
            }
        }
    }

    /// <summary>
    /// 带进度追踪的 HttpContent 包装器
    /// </summary>
    public class ProgressStreamContent : HttpContent
    {
        private readonly Stream _content;
        private readonly Action<long> _onProgress;

        public ProgressStreamContent(Stream content, Action<long> onProgress)
        {
            _content = content;
            _onProgress = onProgress;
        }

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            var buffer = new byte[81920];
            return Task.Run(async () =>
            {
                long totalWritten = 0;
                int read;
                // Copies in 80 KB chunks and reports this stream's running byte count after each
                // write; exceptions thrown by the callback are swallowed so that progress
                // reporting cannot abort the upload.
                while ((read = await _content.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    totalWritten += read;
                    try { _onProgress(totalWritten); } catch { }
                }
            }, cancellationToken);
        }

        // 释放时关闭文件流，上传后文件不再被占用
        protected override void Dispose(bool disposing)
        {
            if (disposing) _content.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returning the stream length lets HttpClient send a Content-Length header instead of
        /// chunked encoding; this relies on a stream that knows its length, such as the FileStream
        /// used above.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _content.Length;
            return true;
        }
    }

    public class WallpaperItem
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Title { get; set; }
        public string Resolution { get; set; }
        public string CoverUrl { get; set; }
        public string FileUrl { get; set; }
        public string Category { get; set; }
        public string? Subcategory { get; set; }
        /// <summary>
        /// Defaults to approved when nothing assigns it.
        /// </summary>
        public string Status { get; set; } = "approved";

        /// <summary>
        /// Joins three fields for display, for example "user1 | Sunset | 3840x2160".
        /// </summary>
        public string DisplayInfo => $"{Username} | {Title} | {Resolution}";
    }

    public class UserProfile
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public double Kc { get; set; }
    }
}
