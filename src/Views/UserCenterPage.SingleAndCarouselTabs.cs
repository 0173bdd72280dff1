/*
 * Builds the user page's two wallpaper sections in code and fills them with cards. LoadCarousel
 * fetches the slideshow lists from the server. It then fetches each list's items one at a time.
 * Each item gets a card with apply and remove actions. Below the lists sit start, stop and
 * interval controls. BuildSingleWallpaperHistoryAsync reads the local history instead. It
 * back-fills a missing wallpaper id or video cover from the API. It also decides whether removing
 * an entry must reset the desktop. Every delete, clear or refresh calls SelectTab with index 3 or
 * 4 to show the changed data.
 */
using _4KWallpaper.Helpers;
using _4KWallpaper.Services;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace _4KWallpaper.Views
{
    public partial class UserCenterPage : Page
    {
        /// <summary>
        /// Everything is built in detached panels first and attached to ContentPanel only at the
        /// end. The caller therefore sees nothing until all list requests have finished.
        /// </summary>
        async Task LoadCarousel()
        {
            var outerPanel = new StackPanel();
            var listResp = await ApiService.GetAsync("carousel_lists");
            // A missing code token yields null, and null never equals 0. A malformed response
            // therefore falls through to the same placeholder text as an empty list.
            if (listResp["code"]?.Value<int>() == 0)
            {
                var lists = listResp["data"]?["list"] as JArray;
                if (lists != null && lists.Count > 0)
                {
                    foreach (var listItem in lists)
                    {
                        // A list without an id gets 0. The item request and the delete button then
                        // use list_id=0.
                        int listId = listItem["id"]?.Value<int>() ?? 0;
                        string listName = listItem["name"]?.ToString() ?? "未命名";

                        // 列表标题行
                        var listHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 6) };
                        listHeader.Children.Add(new TextBlock { Text = "📁 " + listName, Foreground = "#00E5FF".ToBrush(), FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
                            // Every list gets its own delete button. It is bound to the listId of
                            // that loop pass.
                            var delListBtn = new Button { Content = "删除列表", Style = (Style)FindResource("CyanBtn"), Padding = new Thickness(8, 2, 8, 2), FontSize = 11, Margin = new Thickness(12, 0, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                        delListBtn.Click += async (_, _) =>
                        {
                            // SelectTab(4) runs whatever the result. The toast shows success only
                            // when code is 0, and the server's msg is shown either way.
                            var dr = await ApiService.PostAsync("delete_carousel_list", new Dictionary<string, string> { ["list_id"] = listId.ToString() });
                            string dm = dr["msg"]?.ToString() ?? "";
                            ToastHelper.Show(dm, dr["code"]?.Value<int>() == 0);
                            SelectTab(4);
                        };
                        listHeader.Children.Add(delListBtn);
                        outerPanel.Children.Add(listHeader);

                        // 列表下的壁纸
                        var itemsResp = await ApiService.GetAsync("my_carousel", new Dictionary<string, string> { ["list_id"] = listId.ToString() });
                        App.Log($"my_carousel listId={listId} response: {itemsResp}");
                        var wrap = new WrapPanel();
                        if (itemsResp["code"]?.Value<int>() == 0)
                        {
                            var carousel = itemsResp["data"]?["list"] as JArray;
                            if (carousel != null && carousel.Count > 0)
                            {
                                foreach (var item in carousel)
                                {
                                    int cid = item["id"]?.Value<int>() ?? 0;
                                    int id = item["wallpaper_id"]?.Value<int>() ?? 0;
                                    // The display name takes title first, then path, then the
                                    // fixed fallback text.
                                    string name = item["title"]?.ToString() ?? item["path"]?.ToString() ?? "未知壁纸";
                                    string coverPath = item["cover_path"]?.ToString() ?? "";
                                    string filePath = item["path"]?.ToString() ?? "";
                                    var coverUrl = BuildFileUrl(coverPath);
                                    var fileUrl = BuildFileUrl(filePath);
                                    var previewUrl = item["preview_url"]?.ToString() ?? "";
                                    // The extension comes from the built file URL and is
                                    // lower-cased. For example, ".../clip.MP4" gives ".mp4", which
                                    // matches the video set below.
                                    string ext = System.IO.Path.GetExtension(fileUrl).ToLower();
                                    bool isVideo = ext == ".mp4" || ext == ".mov" || ext == ".avi" || ext == ".webm";
                                    string author = item["username"]?.ToString() ?? item["author"]?.ToString() ?? "";
                                    // An item counts as the user's own only when _username is
                                    // non-empty and exactly equals the item's username, or its
                                    // author if username is missing. The comparison is
                                    // case-sensitive.
                                    bool isOwnCarousel = !string.IsNullOrEmpty(_username) && author == _username;
                                    App.Log($"carousel card: id={cid} wpId={id} cover=[{coverPath}]=>{coverUrl} path=[{filePath}]=>{fileUrl} author={author} isOwn={isOwnCarousel}");
                                    // Applying runs SetWallpaper only if ConfirmSpendCoin returns
                                    // true. The confirm call gets this card's ownership flag, file
                                    // URL, wallpaper id, and "dyn" or "static" from the video
                                    // test.
                                    var card = CreateCarouselCard(name, coverUrl, fileUrl,
                                        onSet: async () => { if (await ConfirmSpendCoin("设为壁纸", isOwnCarousel, 0, "", fileUrl, id, isVideo ? "dyn" : "static")) await SetWallpaper(fileUrl, ext, true); },
                                        onRemove: async () =>
                                        {
                                            // Removal sends the carousel entry id (cid), not
                                            // wallpaper_id. It deletes this list item, not the
                                            // wallpaper itself.
                                            var r = await ApiService.PostAsync("remove_carousel", new Dictionary<string, string> { ["id"] = cid.ToString() });
                                            string m = r["msg"]?.ToString() ?? "";
                                            ToastHelper.Show(m, r["code"]?.Value<int>() == 0);
                                            SelectTab(4);
                                        },
                                        isVideo: isVideo,
                                        onJoinCarousel: null,
                                        playUrl: string.IsNullOrEmpty(previewUrl) ? null : previewUrl);
                                    wrap.Children.Add(card);
                                }
                            }
                            else
                            {
                                // The same placeholder is used for an empty list and for a failed
                                // item request.
                                wrap.Children.Add(new TextBlock { Text = "该列表暂无壁纸", Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(8) });
                            }
                        }
                        else
                        {
                            wrap.Children.Add(new TextBlock { Text = "该列表暂无壁纸", Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(8) });
                        }
                        // A divider follows every list, including the last one.
                        outerPanel.Children.Add(wrap);

                        // 分割线
                        outerPanel.Children.Add(new Border
                        {
                            Height = 1,
                            Background = new SolidColorBrush(Color.FromRgb(40, 70, 85)),
                            Margin = new Thickness(0, 12, 0, 4)
                        });
                    }
                }
                else
                {
                    outerPanel.Children.Add(new TextBlock { Text = "暂无轮播列表，请在首页点击「加入轮播」创建", Foreground = Brushes.Gray, FontSize = 14, Margin = new Thickness(8) });
                }
            }
            else
            {
                // This repeats the empty-list text for a failed list request, so the user cannot
                // tell the two cases apart.
                outerPanel.Children.Add(new TextBlock { Text = "暂无轮播列表，请在首页点击「加入轮播」创建", Foreground = Brushes.Gray, FontSize = 14, Margin = new Thickness(8) });
            }

            // 轮播控制
            var ctrlPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 10), VerticalAlignment = VerticalAlignment.Center };
            var startBtn = new Button { Content = "开始轮播", Style = (Style)FindResource("CyanBtn"), VerticalAlignment = VerticalAlignment.Center };
            var stopBtn = new Button { Content = "停止轮播", Style = (Style)FindResource("CyanBtn"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Foreground = Brushes.Red };
            ctrlPanel.Children.Add(startBtn);
            ctrlPanel.Children.Add(stopBtn);
            ctrlPanel.Children.Add(new TextBlock { Text = "  轮播速度:", Foreground = "#E0F7FA".ToBrush(), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 6, 0) });
            // The box starts from the current _slideshowInterval. Until the user saves or starts,
            // the field and the stored value can differ.
            var speedBox = new TextBox { Text = _slideshowInterval.ToString(), Width = 60, Style = (Style)FindResource("CyanTextBox"), VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center };
            ctrlPanel.Children.Add(speedBox);
            ctrlPanel.Children.Add(new TextBlock { Text = "秒", Foreground = "#E0F7FA".ToBrush(), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
            var saveSpeedBtn = new Button { Content = "保存", Style = (Style)FindResource("CyanBtn"), VerticalAlignment = VerticalAlignment.Center, Width = 60 };
            ctrlPanel.Children.Add(saveSpeedBtn);
            saveSpeedBtn.Click += (_, _) =>
            {
                // Only a whole number above zero is accepted, after trimming. " 15 " becomes 15.
                // "0", "-3" and "1.5" are rejected and leave _slideshowInterval unchanged.
                if (int.TryParse(speedBox.Text.Trim(), out int v) && v > 0) _slideshowInterval = v;
                else { ToastHelper.Show("请输入正确的轮播速度（秒）", false); return; }
                // The interval is written as plain text to slideshow_speed.txt in the app's base
                // directory, replacing any earlier value.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "slideshow_speed.txt"), _slideshowInterval.ToString());
                ToastHelper.Show("轮播速度已保存", true);
            };
            startBtn.Click += async (_, _) =>
            {
                // Start checks and saves the typed value the same way as Save. StartSlideshow
                // therefore always uses what is in the box, even if Save was never pressed.
                if (int.TryParse(speedBox.Text.Trim(), out int v) && v > 0) _slideshowInterval = v;
                else { ToastHelper.Show("请输入正确的轮播速度（秒）", false); return; }
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "slideshow_speed.txt"), _slideshowInterval.ToString());
                await StartSlideshow();
            };
            stopBtn.Click += (_, _) => StopSlideshow();

            // The control row is added before the lists, so it appears above them.
            ContentPanel.Children.Add(ctrlPanel);
            ContentPanel.Children.Add(outerPanel);
        }

        /// <summary>
        /// 单张壁纸页：面板先放入 ContentPanel，再由 BuildSingleWallpaperHistoryAsync 填充。
        /// </summary>
        async Task LoadSingleWallpaperAsync()
        {
            var outerPanel = new StackPanel();
            ContentPanel.Children.Add(outerPanel);
            await BuildSingleWallpaperHistoryAsync(outerPanel);
        }

        /// <summary>
        /// This fills the given outerPanel instead of returning a panel. Each history entry may
        /// wait on up to two API calls before its card is built.
        /// </summary>
        async Task BuildSingleWallpaperHistoryAsync(StackPanel outerPanel)
        {
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            titleRow.Children.Add(new TextBlock { Text = "🖼 单张壁纸", Foreground = "#00E5FF".ToBrush(), FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
                var refreshHistBtn = new Button { Content = "刷新", Style = (Style)FindResource("CyanBtn"), Padding = new Thickness(8, 2, 8, 2), FontSize = 11, Margin = new Thickness(12, 0, 0, 0) };
            // Refresh only calls SelectTab(3). The same call closes the clear and remove handlers
            // below.
            refreshHistBtn.Click += (_, _) => SelectTab(3);
            titleRow.Children.Add(refreshHistBtn);
                var clearBtn = new Button { Content = "清空历史", Style = (Style)FindResource("CyanBtn"), Padding = new Thickness(8, 2, 8, 2), FontSize = 11, Margin = new Thickness(12, 0, 0, 0) };
            clearBtn.Click += (_, _) =>
            {
                // Failure to delete the history file is ignored. The later steps still run.
                try { if (File.Exists(HistoryFilePath)) File.Delete(HistoryFilePath); } catch { }
                // The purchased URL set is emptied and saved along with the history.
                _purchasedUrls.Clear();
                SavePurchasedUrls();
                // The desktop is reset to default even if the current wallpaper did not come from
                // history. A failure here is only logged.
                try { WallpaperHelper.ResetToDefault(); } catch (Exception ex) { App.Log("清空历史恢复默认壁纸失败: " + ex.Message); }
                ToastHelper.Show("已清空单张壁纸历史，桌面已恢复默认壁纸", true);
                SelectTab(3);
            };
            titleRow.Children.Add(clearBtn);
            outerPanel.Children.Add(titleRow);

            var history = LoadWallpaperHistory();
            var itemPanel = new WrapPanel();
            if (history.Count == 0)
            {
                itemPanel.Children.Add(new TextBlock { Text = "暂无单张壁纸记录，在首页点击「设为壁纸」即可加入", Foreground = Brushes.Gray, FontSize = 12, Margin = new Thickness(8) });
            }
            else
            {
                foreach (var entry in history)
                {
                    string fileUrl = entry["fileUrl"]?.ToString() ?? "";
                    string localPath = entry["localPath"]?.ToString() ?? "";
                    // A stored ext wins. Only when it is missing is the extension taken from
                    // fileUrl and lower-cased.
                    string ext = entry["ext"]?.ToString() ?? Path.GetExtension(fileUrl).ToLower();
                    int wpId = entry["wallpaperId"]?.Value<int>() ?? 0;
                    bool isVideo = ext == ".mp4" || ext == ".mov" || ext == ".avi" || ext == ".webm";
                    string historyCoverUrl = entry["coverUrl"]?.ToString() ?? "";
                    // This detects a Windows drive path such as "C:\...", where the second
                    // character is a colon. It tells a local cover file apart from a URL.
                    bool coverIsLocalPath = !string.IsNullOrEmpty(historyCoverUrl) && historyCoverUrl.Length >= 3 && historyCoverUrl[1] == ':';
                    // A lookup runs when the entry has no usable wallpaper id, or when it is a
                    // video with no cover.
                    if (wpId <= 0 || (isVideo && string.IsNullOrEmpty(historyCoverUrl) && !coverIsLocalPath))
                    {
                        // If the lookup does not give an id above zero, the entry keeps its stored
                        // values. Its carousel action then falls back to the error toast.
                        int resolved = await ResolveWallpaperIdByUrl(fileUrl);
                        if (resolved > 0)
                        {
                            wpId = resolved;
                            if (isVideo && string.IsNullOrEmpty(historyCoverUrl))
                            {
                                // A cover is fetched only for videos that had none. Image cards
                                // use the file itself as the cover.
                                historyCoverUrl = await ResolveCoverUrlAsync(resolved, fileUrl);
                            }
                            // The resolved id and cover are passed to AddWallpaperHistory for this
                            // fileUrl.
                            AddWallpaperHistory(fileUrl, localPath, ext, wpId, historyCoverUrl);
                        }
                    }
                    // A trailing underscore with five or more digits is cut from the file name.
                    // "sunset_123456.jpg" shows as "sunset", but "sunset_123" stays as it is.
                    string name = System.Text.RegularExpressions.Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(fileUrl), @"_\d{5,}$", "");
                    Func<Task> carouselAction = null;
                    // The dialog receives the id resolved above. Without an id, the carousel
                    // button only shows a message.
                    if (wpId > 0) carouselAction = async () => await ShowCarouselSelectDialog(wpId);
                    else carouselAction = async () => ToastHelper.Show("该壁纸信息缺失，无法加入轮播，请从首页重新设为壁纸", false);
                    string coverUrl = isVideo ? historyCoverUrl : fileUrl;
                    // A video card prefers its downloaded local file and falls back to the remote
                    // URL when the file is gone.
                    string fileUrlForCard = isVideo ? (File.Exists(localPath) ? localPath : fileUrl) : fileUrl;
                    var card = CreateCarouselCard(name, coverUrl, fileUrlForCard,
                        onSet: async () =>
                        {
                            try
                            {
                                // Applying also prefers the local file. A history entry whose
                                // download was deleted still works from the URL.
                                string sp = File.Exists(localPath) ? localPath : fileUrl;
                                await SetWallpaper(sp, ext, true);
                            }
                            catch (Exception ex)
                            {
                                App.Log("单张壁纸-设为壁纸异常: " + ex.Message);
                                ToastHelper.Show("操作失败: " + ex.Message, false);
                            }
                        },
                        onRemove: () =>
                        {
                            // The history entry is removed first. The desktop check below cannot
                            // undo that.
                            RemoveWallpaperHistory(fileUrl);
                            try
                            {
                                bool isCurrent = false;
                                // With no local path, nothing can match the current wallpaper, and
                                // the desktop is left alone.
                                if (!string.IsNullOrEmpty(localPath))
                                {
                                    if (ext is ".mp4" or ".mov" or ".avi" or ".webm")
                                    {
                                        var currentLive = LiveWallpaperEngine.CurrentVideoPath;
                                        // Both sides are turned into full paths and compared
                                        // case-insensitively. "c:\wp\a.mp4" therefore matches
                                        // "C:\WP\A.MP4".
                                        isCurrent = !string.IsNullOrEmpty(currentLive) &&
                                                     string.Equals(Path.GetFullPath(currentLive), Path.GetFullPath(localPath), StringComparison.OrdinalIgnoreCase);
                                    }
                                    else
                                    {
                                        var currentStatic = WallpaperHelper.GetCurrentStatic();
                                        isCurrent = !string.IsNullOrEmpty(currentStatic) &&
                                                     string.Equals(Path.GetFullPath(currentStatic), Path.GetFullPath(localPath), StringComparison.OrdinalIgnoreCase);
                                    }
                                }
                                // The desktop is reset only when the removed entry is the one
                                // currently shown. Removing any other entry leaves it unchanged.
                                if (isCurrent)
                                {
                                    WallpaperHelper.ResetToDefault();
                                    ToastHelper.Show("已删除该壁纸，桌面已恢复默认壁纸", true);
                                }
                            }
                            catch (Exception ex) { App.Log("删除单张壁纸后恢复默认失败: " + ex.Message); }
                            SelectTab(3);
                        },
                        isVideo: isVideo,
                        onJoinCarousel: carouselAction);
                    itemPanel.Children.Add(card);
                }
            }
            outerPanel.Children.Add(itemPanel);
            // The divider closes this section in the same style as the dividers between slideshow
            // lists.
            outerPanel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(40, 70, 85)), Margin = new Thickness(0, 12, 0, 4) });
        }

    }

}
