/*
 * Builds the user centre's views in code from server JSON fetched through ApiService, adding WPF
 * elements directly instead of through markup. Uploads are filtered to approved and pending
 * entries. They are kept only when their file passes a RemoteFileExistsAsync check, then drawn as
 * cards with a pending badge, wallpaper and carousel actions, and a cached, looping preview toggled
 * by a button. Purchases become cards through CreateSmallCard, whose wallpaper action runs only
 * after ConfirmSpendCoin returns true, while deleted purchases get a placeholder from
 * CreateInvalidCard. Rewards are summed and laid out as a three-column grid. LoadMyUploads fills
 * the panel it is given, while LoadExchanges and LoadRewards write into ContentPanel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using _4KWallpaper.Services;
using Newtonsoft.Json.Linq;

namespace _4KWallpaper.Views
{
    /// <summary>
    /// 用户中心页
    /// </summary>
    public partial class UserCenterPage : Page
    {
        private async Task LoadMyUploads(WrapPanel panel)
        {
            // Any exception from the request, the JSON reading or card building is logged and
            // shown as red text after whatever children the panel holds at that moment.
            try
            {
                var result = await ApiService.GetAsync("my_uploads");
                // The panel is cleared only after the request returns, so the previous cards stay
                // visible while it is pending.
                panel.Children.Clear();
                // A missing code gives null, which is not equal to 0, so it falls to the failure
                // text like any non-zero code.
                if (result["code"]?.Value<int>() == 0)
                {
                    var dataObj = result["data"];
                    // When data or list is absent or not an array, an empty array is used, which
                    // leads to the empty-state message below.
                    var list = dataObj?["list"] as JArray;
                    if (list == null)
                        list = new JArray();

                    var showList = new List<JObject>();
                    foreach (var item in list)
                    {
                        // Only approved and pending entries are shown; any other status, or a
                        // missing one read as empty, is dropped.
                        var status = item?["status"]?.ToString() ?? "";
                        if (status == "approved" || status == "pending")
                            showList.Add((JObject)item);
                    }

                    if (showList.Count == 0)
                    {
                        panel.Children.Add(new TextBlock
                        {
                            Text = "暂无上传记录",
                            Foreground = Brushes.Gray,
                            FontSize = 14,
                        });
                        return;
                    }

                    // 并发检查文件
                    using var http = new HttpClient();
                    http.Timeout = TimeSpan.FromSeconds(5);

                    var validItems = new List<(JObject item, string coverUrl, string fileUrl, string previewUrl, bool isPending)>();
                    // All files are checked concurrently, and Task.WhenAll returns results in
                    // showList order, so exists[idx] matches showList[idx] in the loop below; only
                    // the file URL decides whether an entry is kept.
                    var exists = await Task.WhenAll(showList.Select(async item =>
                    {
                        return await RemoteFileExistsAsync(http, item);
                    }));

                    // Keeps entries whose file exists and precomputes their URLs and pending
                    // flag; for example, three entries with exists = {true, false, true} leave the
                    // first and third in validItems, in their original order.
                    for (int idx = 0; idx < showList.Count; idx++)
                    {
                        if (!exists[idx]) continue;
                        var item = showList[idx];
                        var coverUrl = BuildFileUrl(item["cover_path"]?.ToString() ?? "");
                        var fileUrl = BuildFileUrl(item["file_path"]?.ToString() ?? "");
                        var previewUrl = BuildFileUrl(item["preview_path"]?.ToString() ?? "");
                        var isPending = (item["status"]?.ToString() ?? "") == "pending";
                        validItems.Add((item, coverUrl, fileUrl, previewUrl, isPending));
                    }

                    // Reached when entries were listed but every file check failed, so the
                    // message says the files may have been cleaned up rather than that nothing was
                    // uploaded.
                    if (validItems.Count == 0)
                    {
                        panel.Children.Add(new TextBlock
                        {
                            Text = "暂无可用壁纸（文件可能已被清理）",
                            Foreground = Brushes.Gray,
                            FontSize = 14,
                        });
                        return;
                    }

                    foreach (var (item, coverUrl, fileUrl, previewUrl, isPending) in validItems)
                    {
                        // A missing id becomes 0, and that value is still passed to
                        // AddToCarouselAsync.
                        var wpId = item["id"]?.Value<int>() ?? 0;
                        var title = item["title"]?.ToString() ?? "未命名";
                        var category = item["category"]?.ToString() ?? "";
                        var subcategory = item["subcategory"]?.ToString() ?? "";
                        var resolution = item["resolution"]?.ToString() ?? "";
                        // Video detection looks only at the file URL's extension, ignoring case;
                        // for example, "a.MP4" gives ".mp4" and counts as video, while ".gif" does
                        // not.
                        var ext = Path.GetExtension(fileUrl).ToLower();
                        var isVideo = ext is ".mp4" or ".mov" or ".avi" or ".webm";
                        // Videos play the preview URL when one exists and otherwise the full file;
                        // playUrl is only read when the play button is created for a video.
                        var playUrl = isVideo && !string.IsNullOrEmpty(previewUrl) ? previewUrl : fileUrl;

                        var border = new Border
                        {
                            Width = 280,
                            MinHeight = 180,
                            Margin = new Thickness(8),
                            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x2A, 0x33)),
                            BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(0),
                        };
                        // Clipping keeps the UniformToFill cover and the overlay inside the fixed
                        // 280-wide card.
                        border.ClipToBounds = true;

                        var grid = new Grid();
                        // Row 0 is a fixed 120 px strip shared by the cover, the player and the
                        // play button; row 1 takes the remaining height for text and actions.
                        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120) });
                        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                        var img = new Image { Stretch = Stretch.UniformToFill };
                        // A cover URL that isn't a valid absolute URI makes the Uri constructor
                        // throw, so the image stays empty but the card is still built.
                        try { img.Source = new BitmapImage(new Uri(coverUrl)); } catch { }
                        Grid.SetRow(img, 0);
                        grid.Children.Add(img);

                        // Video play button overlay
                        if (isVideo && !string.IsNullOrEmpty(fileUrl))
                        {
                            var playBtn = new System.Windows.Controls.Button
                            {
                                Content = "▶",
                                FontSize = 14,
                                FontWeight = FontWeights.Bold,
                                Width = 28,
                                Height = 28,
                                Padding = new Thickness(0),
                                HorizontalAlignment = HorizontalAlignment.Left,
                                VerticalAlignment = VerticalAlignment.Bottom,
                                Margin = new Thickness(6),
                                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                                Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
                                BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
                                BorderThickness = new Thickness(1),
                                Cursor = System.Windows.Input.Cursors.Hand,
                                ToolTip = "播放/暂停",
                            };

                            // 播放状态由 AttachPreviewToggle 管理（缓存视频并循环播放）
                            AttachPreviewToggle(grid, playBtn, playUrl);
                            // No row is set, so the button sits in row 0 at the bottom-left
                            // corner, drawn over the cover because it is added after the image.
                            grid.Children.Add(playBtn);
                        }

                        var info = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
                        // Trailing underscores are trimmed from the title and leading ones from
                        // the resolution; for example, title "Sea_" and resolution "_3840x2160"
                        // show as "name | Sea | 3840x2160", where name is _username.
                        var titleLabel = new TextBlock
                        {
                            Text = $"{_username} | {title.TrimEnd('_')} | {resolution.TrimStart('_')}",
                            Foreground = Brushes.White,
                            FontSize = 12,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        };
                        var catLabel = new TextBlock
                        {
                            Text = $"{category}/{subcategory}",
                            Foreground = Brushes.Gray,
                            FontSize = 11,
                            Margin = new Thickness(0, 2, 0, 0),
                        };
                        info.Children.Add(titleLabel);
                        info.Children.Add(catLabel);

                        if (isPending)
                        {
                            // Pending entries get this orange badge and, by the condition below,
                            // no action buttons.
                            var pendingBadge = new Border
                            {
                                Background = new SolidColorBrush(Color.FromArgb(200, 255, 165, 0)),
                                Padding = new Thickness(6, 2, 6, 2),
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Margin = new Thickness(0, 3, 0, 0),
                                CornerRadius = new CornerRadius(2),
                            };
                            pendingBadge.Child = new TextBlock
                            {
                                Text = "待审核",
                                Foreground = "#1a1a2e".ToBrush(),
                                FontSize = 10,
                                FontWeight = FontWeights.Bold,
                            };
                            info.Children.Add(pendingBadge);
                        }

                        // Actions appear only for approved entries with a non-empty file URL; the
                        // carousel entry is tagged "dyn" for video extensions and "static"
                        // otherwise.
                        if (!string.IsNullOrEmpty(fileUrl) && !isPending)
                        {
                            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                            var setWpBtn = new System.Windows.Controls.Button
                            {
                                Content = "设为桌面背景",
                                Style = (Style)FindResource("CyanBtn"),
                                Padding = new Thickness(12, 2, 12, 2),
                                FontSize = 11,
                                Margin = new Thickness(0, 0, 6, 0),
                            };
                            setWpBtn.Click += async (_, _) => await SetWallpaper(fileUrl, ext);
                            var joinCarBtn = new System.Windows.Controls.Button
                            {
                                Content = "加入轮播",
                                Style = (Style)FindResource("CyanBtn"),
                                Padding = new Thickness(12, 2, 12, 2),
                                FontSize = 11,
                            };
                            joinCarBtn.Click += async (_, _) => await AddToCarouselAsync(wpId, fileUrl, isVideo);
                            btnPanel.Children.Add(setWpBtn);
                            btnPanel.Children.Add(joinCarBtn);
                            info.Children.Add(btnPanel);
                        }

                        Grid.SetRow(info, 1);
                        grid.Children.Add(info);
                        border.Child = grid;
                        panel.Children.Add(border);
                    }
                }
                else
                {
                    // A non-zero or missing response code leaves only this text in the cleared
                    // panel.
                    panel.Children.Add(new TextBlock { Text = "加载失败", Foreground = Brushes.Red });
                }
            }
            catch (System.Exception ex)
            {
                App.Log($"LoadMyUploads error: {ex}");
                panel.Children.Add(new TextBlock { Text = "加载失败: " + ex.Message, Foreground = Brushes.Red });
            }
        }

        /// <summary>
        /// 兑换页：先显示奖励记录，再显示已购买的壁纸
        /// </summary>
        private async Task LoadPayments()
        {
            // LoadRewards clears ContentPanel first, and LoadExchanges then appends below it.
            await LoadRewards();
            await LoadExchanges();
        }

        /// <summary>
        /// 加载我的交易
        /// </summary>
        private async Task LoadExchanges()
        {
            // There is no try/catch here, so a failure from GetAsync or card building propagates
            // to the caller.
            var result = await ApiService.GetAsync("my_exchanges");
            // Cards go into a fresh WrapPanel that is appended to ContentPanel at the end, without
            // clearing it; on a non-zero code the appended panel is empty.
            var panel = new WrapPanel();
            if (result["code"]?.Value<int>() == 0)
            {
                var list = result["data"]?["list"] as JArray ?? new JArray();
                foreach (var item in list)
                {
                    var wpId = item["wallpaper_id"]?.Value<int>() ?? 0;
                    // Only is_deleted equal to 1 marks a removed purchase, and missing or other
                    // values count as live; removed ones get an action-less placeholder that keeps
                    // their place in list order.
                    var isDeleted = item["is_deleted"]?.Value<int>() == 1;
                    if (isDeleted)
                    {
                        panel.Children.Add(CreateInvalidCard("已失效"));
                        continue;
                    }
                    var title = item["title"]?.ToString() ?? "";
                    var coverUrl = BuildFileUrl(item["cover_path"]?.ToString() ?? "");
                    var fileUrl = BuildFileUrl(item["file_path"]?.ToString() ?? "");
                    // preview_url is used as sent, while the cover and file paths go through
                    // BuildFileUrl.
                    var previewExchUrl = item["preview_url"]?.ToString() ?? "";
                    var ext = Path.GetExtension(fileUrl).ToLower();
                    var isVideo = ext is ".mp4" or ".mov" or ".avi" or ".webm";
                    var playExchUrl = isVideo && !string.IsNullOrEmpty(previewExchUrl) ? previewExchUrl : fileUrl;
                    // CreateSmallCard receives the wallpaper action, the carousel action with its
                    // button label, the video flag and the URL to play.
                    var card = CreateSmallCard(title, coverUrl,
                        async () =>
                        {
                            // SetWallpaper runs only when ConfirmSpendCoin resolves to true; a
                            // false result leaves the wallpaper unchanged.
                            if (await ConfirmSpendCoin("设为壁纸", true, 0, "", fileUrl, 0, "static"))
                                await SetWallpaper(fileUrl, ext, true);
                        },
                        async () => await ShowCarouselSelectDialogWithCoin(wpId, true, fileUrl, isVideo ? "dyn" : "static"), "加入轮播",
                        isVideo, playExchUrl);
                    panel.Children.Add(card);
                }
            }
            ContentPanel.Children.Add(panel);
        }

        private Border CreateInvalidCard(string text)
        {
            // Fixed 220 by 140 grey placeholder with a warning glyph above the given text; it
            // wires no handlers, so the card offers no actions.
            var border = new Border
            {
                Width = 220, Height = 140, Margin = new Thickness(8),
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
            };
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock
            {
                Text = "⚠", FontSize = 32,
                Foreground = new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0x96)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            });
            sp.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB4, 0xB4, 0xB4)),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            border.Child = sp;
            return border;
        }

        // ========== 用户中心：奖励记录 ==========
        private async Task LoadRewards()
        {
            try
            {
                // ContentPanel is cleared before the request, so it stays empty while loading, and
                // calling this method again replaces its content instead of stacking it.
                ContentPanel.Children.Clear();
                var result = await ApiService.GetAsync("my_payments");
                // A missing code gives null, which differs from 0, so it also lands here; a
                // missing msg adds nothing after the prefix.
                if (result["code"]?.Value<int>() != 0)
                {
                    ContentPanel.Children.Add(new TextBlock
                    {
                        Text = "加载失败：" + result["msg"],
                        Foreground = Brushes.Red, Margin = new Thickness(0, 10, 0, 0)
                    });
                    return;
                }

                var list = result["data"]?["list"] as JArray ?? new JArray();
                var rewards = new List<JObject>();
                foreach (var item in list)
                {
                    // Only category "reward" is kept; an element that isn't a JSON object makes
                    // the cast throw, and the catch below turns that into failure text.
                    if (item["category"]?.ToString() == "reward")
                        rewards.Add((JObject)item);
                }

                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 10),
                };
                var titleText = new TextBlock
                {
                    Text = "奖励记录",
                    FontSize = 16, FontWeight = FontWeights.Bold,
                    Foreground = "#00E5FF".ToBrush(),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                header.Children.Add(titleText);

                // 刷新按钮
                var refreshBtn = new System.Windows.Controls.Button
                {
                    Content = "↻ 刷新",
                    Style = (Style)FindResource("CyanBtn"),
                    Margin = new Thickness(12, 0, 0, 0),
                    Padding = new Thickness(10, 2, 10, 2),
                    FontSize = 12,
                    Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x3A, 0x45)),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "刷新奖励记录",
                };
                // Refresh re-runs the whole tab (rewards, then purchases); LoadRewards clears
                // ContentPanel first, so the old content is replaced rather than duplicated.
                refreshBtn.Click += async (_, __) => await LoadPayments();
                header.Children.Add(refreshBtn);

                ContentPanel.Children.Add(header);

                // Amounts are summed as double, and a missing kc counts as 0; for example, rewards
                // of 1.5 and 2 show a total of 3.5.
                double totalKc = 0;
                foreach (var r in rewards)
                    totalKc += r["kc"]?.Value<double>() ?? 0;

                var summaryText = new TextBlock
                {
                    Text = $"累计获得奖励: {totalKc} K币   |   共 {rewards.Count} 条记录",
                    Foreground = "#FFD700".ToBrush(),
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 0, 12),
                };
                ContentPanel.Children.Add(summaryText);

                // With no rewards, the header and a zero summary stay on screen and a hint
                // replaces the table.
                if (rewards.Count == 0)
                {
                    var hint = new TextBlock
                    {
                        Text = "暂无奖励记录\n上传壁纸审核通过后，或其他用户使用您上传的壁纸时会获得K币奖励",
                        Foreground = Brushes.Gray, FontSize = 12,
                        Margin = new Thickness(0, 10, 0, 0),
                    };
                    ContentPanel.Children.Add(hint);
                    return;
                }

                var grid = new Grid
                {
                    Margin = new Thickness(0, 5, 0, 0)
                };
                // Three fixed-width columns; the auto-height row 0 holds the headings over a
                // background border spanning all three columns, added first so it draws beneath
                // the heading cells.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var headerBorder = new Border { Background = "#142A33".ToBrush() };
                Grid.SetRow(headerBorder, 0);
                Grid.SetColumnSpan(headerBorder, 3);
                grid.Children.Add(headerBorder);

                // Adds one TextBlock at the given column and row; a null brush falls back to
                // white, and a null weight keeps the default weight.
                void AddCell(int col, int row, string text, Brush? brush, FontWeight? weight)
                {
                    var tb = new TextBlock
                    {
                        Text = text,
                        Foreground = brush ?? Brushes.White,
                        FontSize = 12,
                        Padding = new Thickness(6, 4, 6, 4),
                    };
                    if (weight.HasValue) tb.FontWeight = weight.Value;
                    Grid.SetRow(tb, row);
                    Grid.SetColumn(tb, col);
                    grid.Children.Add(tb);
                }

                AddCell(0, 0, "奖励时间", "#00E5FF".ToBrush(), FontWeights.Bold);
                AddCell(1, 0, "类型", "#00E5FF".ToBrush(), FontWeights.Bold);
                AddCell(2, 0, "奖励K币", "#00E5FF".ToBrush(), FontWeights.Bold);

                // Data rows start at 1, below the headings, and each reward adds its auto-height
                // row before its cells refer to it.
                int row = 1;
                foreach (var item in rewards)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var time = item["time"]?.Value<long>() ?? 0;
                    var kc = item["kc"]?.Value<double>() ?? 0;
                    var rewardType = item["type"]?.ToString() ?? "reward";
                    // time is read as Unix seconds and shown in local time; 0 or a missing value
                    // shows "-".
                    var timeStr = time > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
                        : "-";
                    string typeLabel;
                    Brush typeBrush;

                    // The two approval types show green, the usage types cyan, and anything else,
                    // including a missing type that defaults to "reward", gets the generic label
                    // in green.
                    if (rewardType == "approve" || rewardType == "review_approve")
                    {
                        typeLabel = "壁纸审核通过"; typeBrush = "#00FF7F".ToBrush();
                    }
                    else if (rewardType == "download" || rewardType == "exchange")
                    {
                        typeLabel = "壁纸被下载使用"; typeBrush = "#00E5FF".ToBrush();
                    }
                    else if (rewardType == "set_wallpaper")
                    {
                        typeLabel = "壁纸被设为桌面"; typeBrush = "#00E5FF".ToBrush();
                    }
                    else if (rewardType == "join_carousel")
                    {
                        typeLabel = "壁纸被加入轮播"; typeBrush = "#00E5FF".ToBrush();
                    }
                    else
                    {
                        typeLabel = "奖励收入"; typeBrush = "#00FF7F".ToBrush();
                    }
                    AddCell(0, row, timeStr, null, null);
                    AddCell(1, row, typeLabel, typeBrush, FontWeights.Bold);
                    // The amount uses double's default formatting after a plus sign; for example,
                    // 2 shows "+2 K币" and 0.5 shows "+0.5 K币".
                    AddCell(2, row, $"+{kc} K币", "#00FF7F".ToBrush(), FontWeights.Bold);
                    row++;
                }

                ContentPanel.Children.Add(grid);
            }
            catch (Exception ex)
            {
                // The error is logged, and the red text is appended below whatever this call had
                // already added to ContentPanel.
                App.Log($"LoadRewards error: {ex}");
                ContentPanel.Children.Add(new TextBlock
                {
                    Text = "加载失败：" + ex.Message, Foreground = Brushes.Red
                });
            }
        }
    }
}
