/*
 * Builds the cards for saved wallpapers, loads their covers, downloads and applies wallpapers,
 * keeps a JSON history of applied files and drives a carousel slideshow. A card gets its cover
 * from LoadCoverWithFallbackAsync, which tries the cover URL first and then the original image
 * through TryLoadImage; the card's buttons only call the set, remove and join delegates that the
 * caller passes in. SetWallpaper downloads into the save folder through DownloadWithProgressAsync,
 * applies the file as a video or a still, and records it with AddWallpaperHistory. StartSlideshow
 * fetches the carousel list, caches every file locally, then runs background loops that go back to
 * the dispatcher to call SetWallpaper; _slideshowCts is the stop signal they share, and
 * StopSlideshow cancels it. ResolveWallpaperIdByUrl maps a file URL back to a wallpaper id by
 * scanning the wallpaper lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Newtonsoft.Json.Linq;
using _4KWallpaper.Helpers;
using _4KWallpaper.Services;

namespace _4KWallpaper.Views
{
    public partial class UserCenterPage : Page
    {
        // ===== 轮播 =====
        private static CancellationTokenSource? _slideshowCts;
        /// <summary>
        /// Seconds between carousel switches, multiplied by 1000 for Task.Delay in both slideshow
        /// loops and passed as-is to StartPlaylist.
        /// </summary>
        private int _slideshowInterval = 30;

        /// <summary>
        /// Builds one fixed 260×150 card as a Grid whose children are added in draw order, so each
        /// later child renders above the earlier ones: cover, video glyph, play toggle, title,
        /// remove button, then the bottom-right button row. The join button exists only when
        /// onJoinCarousel is given. FindResource throws if "CyanBtn" cannot be resolved from this
        /// page.
        /// </summary>
        private Border CreateCarouselCard(string title, string coverUrl, string fallbackUrl, Func<Task> onSet, Action onRemove, bool isVideo = false, Func<Task>? onJoinCarousel = null, string? playUrl = null)
        {
            var border = new Border { Width = 260, Height = 150, Margin = new Thickness(8), Background = new SolidColorBrush(Color.FromRgb(20, 42, 51)), BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(0) };
            // Keeps the UniformToFill cover from spilling past the card's fixed size.
            border.ClipToBounds = true;

            var grid = new Grid();
            // 封面图为底（带 fallback 自动切换）
            var img = new Image { Stretch = Stretch.UniformToFill };
            if (!string.IsNullOrEmpty(coverUrl))
            {
                // Not awaited, so the card is returned at once and the Image gets its Source
                // whenever the load finishes; load errors are logged inside TryLoadImage.
                LoadCoverWithFallbackAsync(img, coverUrl, fallbackUrl);
            }
            else if (!isVideo)
            {
                // 图片没有封面时，用原图作为封面
                LoadCoverWithFallbackAsync(img, "", fallbackUrl);
            }
            grid.Children.Add(img);

            // 播放用的视频路径：playUrl 优先（原视频），否则用 fallbackUrl（主图）
            var videoPlayPath = !string.IsNullOrEmpty(playUrl) ? playUrl : fallbackUrl;
            // 本地路径转为 file:// URI
            if (!string.IsNullOrEmpty(videoPlayPath) && videoPlayPath.Length >= 2 && videoPlayPath[1] == ':' || videoPlayPath.StartsWith("\\\\"))
                videoPlayPath = new Uri(videoPlayPath).AbsoluteUri;

            // 视频类型没有封面时，显示播放图标占位（不背景图，纯文字占位）
            if (isVideo && string.IsNullOrEmpty(coverUrl))
            {
                // IsHitTestVisible false lets clicks pass through the glyph to the elements
                // beneath it.
                var videoGlyph = new TextBlock { Text = "🎬", FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Opacity = 0.6 };
                grid.Children.Add(videoGlyph);
            }

            // 视频类型且有播放地址（主图或原视频）：添加播放按钮
            if (isVideo && !string.IsNullOrEmpty(fallbackUrl))
            {
                var playBtn = new Button { Content = "▶", FontSize = 14, FontWeight = System.Windows.FontWeights.Bold, Width = 28, Height = 28, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6), Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), Foreground = new SolidColorBrush(Color.FromRgb(0, 229, 255)), BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255)), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "播放/暂停" };
                // Captured separately by each card's handler and changed only there; it starts
                // false, so the first click always calls ResumePlaylist and the next one
                // PausePlaylist.
                bool playing = false;
                playBtn.Click += (s, ev) => { if (playing) { LiveWallpaperEngine.PausePlaylist(); playing = false; } else { LiveWallpaperEngine.ResumePlaylist(); playing = true; } };
                grid.Children.Add(playBtn);
            }

            // 标题遮罩（放在播放按钮之上，不被图标覆盖）
            var textBlock = new TextBlock { Text = title, Foreground = System.Windows.Media.Brushes.White, Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), Padding = new Thickness(4), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left };
            // Added after the play controls so the title draws over them.
            grid.Children.Add(textBlock);

            // 删除按钮（右上角）
            var btnRemove = new Button
            {
                Content = "✕",
                Style = (Style)FindResource("CyanBtn"),
                Width = 24, Height = 24,
                Padding = new Thickness(0), FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 3, 0),
                Background = new SolidColorBrush(Color.FromArgb(180, 220, 50, 50)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0)
            };
            btnRemove.Click += (s, ev) => onRemove();
            grid.Children.Add(btnRemove);

            // 按钮行：加入轮播
            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(4) };
            if (onJoinCarousel != null)
            {
                var btnJoin = new Button { Content = "加入轮播", Style = (Style)FindResource("CyanBtn"), Padding = new Thickness(6, 2, 6, 2), FontSize = 11, Margin = new Thickness(2, 0, 2, 0) };
                btnJoin.Click += async (s, ev) => await onJoinCarousel();
                btnPanel.Children.Add(btnJoin);
            }
            // The left margin is 2 when the join button sits beside this one, otherwise 4.
            var btnSet = new Button { Content = "设为壁纸", Style = (Style)FindResource("CyanBtn"), Padding = new Thickness(10, 2, 10, 2), FontSize = 11, Margin = new Thickness(onJoinCarousel != null ? 2 : 4, 0, 0, 0) };
            btnSet.Click += async (s, ev) => await onSet();
            btnPanel.Children.Add(btnSet);
            grid.Children.Add(btnPanel);

            border.Child = grid;
            return border;
        }

        /// <summary>优先加载 coverUrl 封面图，失败则用 fallbackUrl（原图/视频路径）</summary>
        private async Task LoadCoverWithFallbackAsync(Image img, string coverUrl, string fallbackUrl)
        {
            // 封面不为空时先尝试封面
            bool coverOk = !string.IsNullOrEmpty(coverUrl);
            // The cover is tried only when non-empty; a successful decode returns here, so the
            // original is never fetched.
            if (coverOk) coverOk = await TryLoadImage(img, coverUrl);
            if (coverOk) return;

            // 封面失败且fallback是图片时尝试原图（视频不尝试Bitmap解码）
            if (!string.IsNullOrEmpty(fallbackUrl))
            {
                // ToLower makes the check case-insensitive, so "clip.MP4" gives ".mp4".
                var ext = Path.GetExtension(fallbackUrl).ToLower();
                // Video extensions set coverOk only to skip decoding: a video file is never handed
                // to BitmapImage, so a video card whose cover failed keeps an empty Image.
                if (ext == ".mp4" || ext == ".mov" || ext == ".avi" || ext == ".webm") { coverOk = true; }
                else { coverOk = false; }
                if (!coverOk)
                    await TryLoadImage(img, fallbackUrl);
            }
        }

        /// <summary>
        /// Returns true only when bytes were read and decoded into img.Source; a non-success
        /// status, a payload of 512 bytes or less, or any exception returns false, which lets the
        /// caller move on to its fallback.
        /// </summary>
        private async Task<bool> TryLoadImage(Image img, string url)
        {
            try
            {
                byte[] data;
                // A drive-letter path such as "C:\x.jpg" (second character ':') is read from disk;
                // everything else, UNC paths included, goes through HTTP.
                if (url.Length >= 2 && url[1] == ':')
                {
                    data = await File.ReadAllBytesAsync(url);
                }
                else
                {
                    // A new client per call with an 8-second timeout; a timeout throws and is
                    // caught below, giving false.
                    using var http = new System.Net.Http.HttpClient();
                    http.Timeout = TimeSpan.FromSeconds(8);
                    var r = await http.GetAsync(url);
                    if (!r.IsSuccessStatusCode) return false;
                    data = await r.Content.ReadAsByteArrayAsync();
                }
                App.Log($"TryLoadImage: url={url} size={data.Length}");
                // Payloads of 512 bytes or fewer are not decoded and fall through to return false
                // without touching Source.
                if (data.Length > 512)
                {
                    var bi = new System.Windows.Media.Imaging.BitmapImage();
                    bi.BeginInit();
                    bi.StreamSource = new System.IO.MemoryStream(data);
                    // OnLoad decodes the whole stream during EndInit, so decode errors are raised
                    // inside this try and the bitmap no longer needs the stream afterwards.
                    bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    img.Source = bi;
                    return true;
                }
            }
            catch (Exception ex) { App.Log("TryLoadImage error: " + ex.Message); }
            return false;
        }

        internal static async Task<bool> DownloadWithProgressAsync(string fileUrl, string localPath, string title = "正在下载壁纸...", string status = "下载中...")
        {
            // An existing file at localPath counts as downloaded, and no progress window is shown.
            if (File.Exists(localPath)) return true;
            var progressWin = new DownloadProgressWindow(title);
            progressWin.Show();
            try
            {
                // Each progress value p is forwarded to the window with the fixed status text.
                await WallpaperHelper.SaveImageFromUrlAsync(fileUrl, localPath, p => progressWin.Report(p, status));
                return true;
            }
            catch (Exception ex)
            {
                App.Log($"Download error: {ex}");
                ToastHelper.Show("下载失败: " + ex.Message, false);
                // Returns false after the toast so callers stop before applying anything.
                return false;
            }
            finally
            {
                // Runs on success and on failure alike, so the window never outlives the download.
                progressWin.Close();
            }
        }

        /// <summary>
        /// showToast also decides the history write: slideshow calls pass false, so carousel
        /// switches neither toast nor enter the history. ext is compared case-sensitively, so
        /// callers pass it lowercased, as StartSlideshow does.
        /// </summary>
        internal static async Task SetWallpaper(string fileUrl, string ext, bool showToast = true)
        {
            var saveDir = GetSaveDir();
            // Two URLs with the same file name map to the same local path, and the exists check in
            // DownloadWithProgressAsync then reuses whichever file came first.
            var local = Path.Combine(saveDir, Path.GetFileName(fileUrl));
            if (!await DownloadWithProgressAsync(fileUrl, local)) return;
            // Example: ".webm" goes to SetVideo, ".png" to SetStatic.
            var isVideo = ext is ".mp4" or ".mov" or ".avi" or ".webm";
            if (isVideo) WallpaperHelper.SetVideo(local);
            else WallpaperHelper.SetStatic(local);
            if (showToast)
                AddWallpaperHistory(fileUrl, local, ext);
            if (showToast) ToastHelper.Show("壁纸已设置", true);
        }

        /// <summary>
        /// The history sits in the application's base directory, next to the executable.
        /// </summary>
        private static string HistoryFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wallpaper_history.json");

        /// <summary>
        /// Never throws: a missing file, blank content or a parse failure (logged, and this
        /// includes a JSON root that is not an array) all give an empty array.
        /// </summary>
        public static JArray LoadWallpaperHistory()
        {
            try
            {
                if (!File.Exists(HistoryFilePath)) return new JArray();
                var json = File.ReadAllText(HistoryFilePath);
                if (string.IsNullOrWhiteSpace(json)) return new JArray();
                return JArray.Parse(json);
            }
            catch (Exception ex) { App.Log("LoadWallpaperHistory error: " + ex.Message); return new JArray(); }
        }

        /// <summary>
        /// Read-modify-write of the whole file: load, drop entries with the same fileUrl, put the
        /// new entry at index 0 so the newest comes first, trim from the end to 30, and rewrite.
        /// Example: 30 stored entries plus a new URL make 31, and the oldest, at the end, is
        /// dropped. wallpaperId and coverUrl are written only when positive or non-empty.
        /// </summary>
        public static void AddWallpaperHistory(string fileUrl, string localPath, string ext, int wallpaperId = 0, string coverUrl = "")
        {
            try
            {
                var arr = LoadWallpaperHistory();
                // 去重：如果已存在相同 fileUrl，先移除旧的
                for (int i = arr.Count - 1; i >= 0; i--)
                {
                    // Looping backwards keeps RemoveAt from shifting entries not yet visited.
                    if (arr[i]["fileUrl"]?.ToString() == fileUrl)
                        arr.RemoveAt(i);
                }
                var entry = new JObject
                {
                    ["fileUrl"] = fileUrl,
                    ["localPath"] = localPath,
                    ["ext"] = ext,
                    ["time"] = DateTimeOffset.Now.ToUnixTimeSeconds()
                };
                if (wallpaperId > 0) entry["wallpaperId"] = wallpaperId;
                if (!string.IsNullOrEmpty(coverUrl)) entry["coverUrl"] = coverUrl;
                arr.Insert(0, entry);
                // 最多保留 30 条
                while (arr.Count > 30) arr.RemoveAt(arr.Count - 1);
                // JArray.ToString writes indented JSON; any exception is logged and swallowed.
                File.WriteAllText(HistoryFilePath, arr.ToString());
            }
            catch (Exception ex) { App.Log("AddWallpaperHistory error: " + ex.Message); }
        }

        /// <summary>
        /// Same backward removal as in AddWallpaperHistory; the file is rewritten even when nothing
        /// matched.
        /// </summary>
        private static void RemoveWallpaperHistory(string fileUrl)
        {
            try
            {
                var arr = LoadWallpaperHistory();
                for (int i = arr.Count - 1; i >= 0; i--)
                {
                    if (arr[i]["fileUrl"]?.ToString() == fileUrl)
                        arr.RemoveAt(i);
                }
                File.WriteAllText(HistoryFilePath, arr.ToString());
            }
            catch (Exception ex) { App.Log("RemoveWallpaperHistory error: " + ex.Message); }
        }

        private async Task StartSlideshow()
        {
            // Cancels any earlier run first, so its loops stop before a new token is made.
            StopSlideshow();
            var result = await ApiService.GetAsync("my_carousel");
            // Any non-zero code returns silently.
            if (result["code"]?.Value<int>() == 0)
            {
                // The download URL comes from BuildFileUrl, but the extension is taken from the
                // raw path and lowercased.
                var playlist = ((result["data"]?["list"] as JArray) ?? new JArray()).Select(x => new { Path = BuildFileUrl(x["path"]?.ToString() ?? ""), Ext = Path.GetExtension(x["path"]?.ToString() ?? "").ToLower() }).ToList();
                if (playlist.Count == 0) { ToastHelper.Show("轮播列表为空", false); return; }
                var saveDir = GetSaveDir();
                // 1) 先把所有文件下载到本地缓存，同时区分视频与图片条目
                var videoPaths = new List<string>();
                var imageItems = new List<(string path, string ext)>();
                foreach (var item in playlist)
                {
                    // Files are cached by file name in the save folder, and files already present
                    // are not fetched again.
                    var local = Path.Combine(saveDir, Path.GetFileName(item.Path));
                    if (!File.Exists(local))
                        await Task.Run(() => WallpaperHelper.SaveImageFromUrlAsync(item.Path, local, _ => { }));
                    if (item.Ext == ".mp4" || item.Ext == ".mov" || item.Ext == ".avi" || item.Ext == ".webm")
                        videoPaths.Add(local);
                    else
                        imageItems.Add((local, item.Ext));
                }
                // 2) 视频：用播放列表模式
                // 图片：单独用图片后台定时器设置壁纸
                _slideshowCts = new CancellationTokenSource();
                // Taken once, so both loops keep watching this token even after StopSlideshow
                // clears the field.
                var token = _slideshowCts.Token;

                // Any video switches to playlist mode; images are then slotted between playlist
                // runs.
                if (videoPaths.Count > 0)
                {
                    App.Log($"StartSlideshow: 播放列表模式 {videoPaths.Count} 个视频 + {imageItems.Count} 张图片");
                    var ok = LiveWallpaperEngine.StartPlaylist(videoPaths.ToArray(), _slideshowInterval);
                    if (!ok) { ToastHelper.Show("动态壁纸引擎启动失败", false); return; }
                    ToastHelper.Show($"轮播已启动（播放列表模式），间隔 {_slideshowInterval} 秒", true);
                    // 图片处理：在后台定时设置图片
                    if (imageItems.Count > 0)
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                while (!token.IsCancellationRequested)
                                {
                                    // Waits interval × video count + 5 s, one pass of the video
                                    // playlist, before each round of images. Example: interval 10
                                    // and 3 videos give 35,000 ms.
                                    // Cancelling throws OperationCanceledException, which the
                                    // catch below turns into a quiet exit.
                                    await Task.Delay((_slideshowInterval * videoPaths.Count) * 1000 + 5000, token);
                                    if (token.IsCancellationRequested) break;
                                    foreach (var img in imageItems)
                                    {
                                        if (token.IsCancellationRequested) break;
                                        // SetWallpaper creates a window, so it runs on the
                                        // dispatcher; awaiting InvokeAsync with an async lambda
                                        // yields the lambda's Task without awaiting it, so the
                                        // next delay can start before the wallpaper is applied.
                                        await Dispatcher.InvokeAsync(async () =>
                                        {
                                            await SetWallpaper(img.path, img.ext, false);
                                            LiveWallpaperEngine.RestoreCursor();
                                        });
                                        // Each image stays up for one interval, and after the last
                                        // one the video playlist is started again.
                                        await Task.Delay(_slideshowInterval * 1000, token);
                                    }
                                    // 重启播放列表
                                    if (!token.IsCancellationRequested)
                                        LiveWallpaperEngine.StartPlaylist(videoPaths.ToArray(), _slideshowInterval);
                                }
                            }
                            catch (OperationCanceledException) { }
                        });
                    }
                }
                else
                {
                    // 纯图片模式：图片根据间隔顺序切换
                    await SetWallpaper(imageItems[0].path, imageItems[0].ext, false);
                    ToastHelper.Show($"轮播已启动（纯图片模式），间隔 {_slideshowInterval} 秒", true);
                    _ = Task.Run(async () =>
                    {
                        // Starts at 1 because image 0 was set before the loop; the modulo wraps,
                        // so with 3 images the order is 1, 2, 0, 1 and so on.
                        int idx = 1;
                        try
                        {
                            while (!token.IsCancellationRequested)
                            {
                                await Task.Delay(_slideshowInterval * 1000, token);
                                if (token.IsCancellationRequested) break;
                                var (path, ext) = imageItems[idx % imageItems.Count];
                                await Dispatcher.InvokeAsync(async () =>
                                {
                                    await SetWallpaper(path, ext, false);
                                    LiveWallpaperEngine.RestoreCursor();
                                });
                                idx++;
                            }
                        }
                        catch (OperationCanceledException) { }
                    });
                }
            }
        }

        /// <summary>
        /// Acts only on a live, uncancelled source, so calling it with nothing running shows no
        /// toast; otherwise it cancels both loops, clears the field, stops the video and shows a
        /// toast.
        /// </summary>
        private void StopSlideshow()
        {
            if (_slideshowCts != null && !_slideshowCts.IsCancellationRequested)
            {
                _slideshowCts.Cancel();
                _slideshowCts.Dispose();
                _slideshowCts = null;
                WallpaperHelper.StopVideo();
                ToastHelper.Show("轮播已停止", true);
            }
        }

        /// <summary>根据 fileUrl 中的文件名（含编号后缀）搜索 API 返回真实壁纸ID</summary>
        private static async Task<int> ResolveWallpaperIdByUrl(string fileUrl)
        {
            try
            {
                var fileName = Path.GetFileNameWithoutExtension(fileUrl);
                var baseFileName = Path.GetFileName(fileUrl);
                if (string.IsNullOrWhiteSpace(fileName)) return 0;

                App.Log("ResolveWallpaperIdByUrl 开始搜索: fileUrl=" + fileUrl + ", baseFileName=" + baseFileName);

                // Strips a trailing underscore plus five or more digits: "sunset_123456" becomes
                // "sunset", while "sunset_1234" is left unchanged.
                var nameBody = System.Text.RegularExpressions.Regex.Replace(fileName, @"_\d{5,}$", "");
                // Dynamic is searched before static, and the first match returns.
                foreach (var cat in new[] { "dynamic", "static" })
                {
                    // Only the first 200 items of each category are checked.
                    var r = await ApiService.GetAsync("wallpapers", new Dictionary<string, string> { { "category", cat }, { "size", "200" }, { "subcategory", "所有" } });
                    App.Log($"ResolveWallpaperIdByUrl API[{cat}] 返回: code={r["code"]}, listCount={r["data"]?["list"]?.Count() ?? 0}");
                    if (r["code"]?.Value<int>() == 0)
                    {
                        var list = r["data"]?["list"] as JArray;
                        if (list != null && list.Count > 0)
                        {
                            int debugCount = 0;
                            // All three strategies are tried on each item before moving to the
                            // next, so a name-body match on an earlier item wins over an exact URL
                            // match later in the list.
                            foreach (var it in list)
                            {
                                var itUrl = it["file_url"]?.ToString() ?? "";
                                var itName = Path.GetFileName(itUrl);
                                // Only the first three items of each category are logged.
                                if (debugCount++ < 3)
                                {
                                    App.Log($"  API壁纸[{debugCount}]: file_url={itUrl}, fileName={itName}");
                                }
                                // 策略1: 精确匹配(完整URL)
                                if (itUrl == fileUrl)
                                {
                                    // A missing id gives 0, which callers cannot tell apart from
                                    // not found.
                                    var foundId = it["id"]?.Value<int>() ?? 0;
                                    App.Log($"精确匹配(完整URL)成功: wallpaperId={foundId}");
                                    return foundId;
                                }
                                // 策略2: 文件名精确匹配
                                if (!string.IsNullOrEmpty(baseFileName) && itName == baseFileName)
                                {
                                    var foundId = it["id"]?.Value<int>() ?? 0;
                                    App.Log($"精确匹配(文件名)成功: wallpaperId={foundId}");
                                    return foundId;
                                }
                                // 策略3: 去掉末尾编号后匹配（API 文件名可能没有编号后缀）
                                if (!string.IsNullOrEmpty(nameBody))
                                {
                                    var itNameNoSuffix = System.IO.Path.GetFileNameWithoutExtension(itUrl);
                                    itNameNoSuffix = System.Text.RegularExpressions.Regex.Replace(itNameNoSuffix, @"_\d{5,}$", "");
                                    if (!string.IsNullOrEmpty(itNameNoSuffix) && itNameNoSuffix == nameBody)
                                    {
                                        var foundId = it["id"]?.Value<int>() ?? 0;
                                        App.Log($"模糊匹配(文件名主体)成功: wallpaperId={foundId}, body='{nameBody}'");
                                        return foundId;
                                    }
                                }
                            }
                        }
                    }
                }

                App.Log("ResolveWallpaperIdByUrl 所有策略均未找到: " + fileUrl);
            }
            catch (Exception ex) { App.Log("ResolveWallpaperIdByUrl error: " + ex.Message); }
            // 0 means not found or failed.
            return 0;
        }
    }
}
