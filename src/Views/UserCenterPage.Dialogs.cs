/*
 * Gates a paid action behind a coin check, lets the user add a wallpaper to a slideshow list, and
 * builds preview cards for the user page. ConfirmSpendCoin returns true at once for the user's own
 * wallpaper or an already purchased file URL. Otherwise it shows a modal confirm window and posts
 * a "spend" request, and on success records the file URL as purchased so that file is not charged
 * again. ShowCarouselSelectDialogWithCoin runs this check first and opens the list picker only if
 * it passes. The picker loads the user's lists before it is shown, then adds to the chosen list or
 * creates a new one and adds to that. CreateSmallCard returns a card whose buttons only call the
 * callbacks it is given.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using _4KWallpaper.Services;
using _4KWallpaper.Helpers;

namespace _4KWallpaper.Views
{
    public partial class UserCenterPage : Page
    {
        /// <summary>
        /// Returns true when the action may go ahead, either free or after a successful charge, and
        /// false when the user cancels or the server refuses. The own-wallpaper and purchased
        /// checks come before any dialog, so free cases never see a prompt. fileUrl is the only key
        /// for purchase tracking, so an empty fileUrl is always charged and is never marked
        /// afterwards.
        /// </summary>
        internal static async Task<bool> ConfirmSpendCoin(string actionName, bool isOwnWallpaper = false, int amount = 0, string author = "", string fileUrl = "", int wallpaperId = 0, string type = "static")
        {
            // 自己上传的壁纸免费
            if (isOwnWallpaper)
            {
                // The own-wallpaper rule wins over everything else, so no request is sent and the
                // file is not marked as purchased.
                ToastHelper.Show("这是您上传的壁纸，免费使用", true);
                return true;
            }

            // 已购买的壁纸免费（通过file_url判断）
            if (!string.IsNullOrEmpty(fileUrl) && IsPurchased(fileUrl))
            {
                // IsPurchased is only consulted when fileUrl is non-empty.
                ToastHelper.Show("该壁纸已购买过，免费使用", true);
                return true;
            }

            // amount=0时按case_type动态计算
            if (amount <= 0)
            {
                // A caller passing 0 or a negative amount gets the price by type. Only the exact
                // string "static" picks App.KcPerActionStatic, and any other value, such as
                // "dynamic" or a typo, falls to App.KcPerActionDyn.
                amount = type == "static" ? App.KcPerActionStatic : App.KcPerActionDyn;
            }
            // 创建临时Window作为对话框
            var tcs = new TaskCompletionSource<bool>();
            // Owned by the main window and centred on it, so ShowDialog blocks input to the main
            // window while the prompt is open. WindowStyle.None removes the title bar, so the two
            // buttons are the intended way to answer.
            var win = new Window
            {
                Title = "确认消费",
                Width = 360, Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(15,35,45)),
                Owner = Application.Current.MainWindow,
                WindowStyle = WindowStyle.None
            };

            var border = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0,229,255)),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb(20,42,51)),
                Padding = new Thickness(24)
            };

            var sp = new StackPanel();

            // 标题
            var title = new TextBlock
            {
                Text = "确认消费",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0,229,255)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0,0,0,16)
            };
            sp.Children.Add(title);

            // 消费提示
            var msg = new TextBlock
            {
                Text = $"「{actionName}」将消耗{amount}K币，是否继续？",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(224,247,250)),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0,0,0,20)
            };
            sp.Children.Add(msg);

            // 按钮
            var btnSp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            var confirmBtn = new Button
            {
                Content = "确认",
                Style = (Style)Application.Current.FindResource("CyanBtn"),
                Width = 100, Height = 36,
                Margin = new Thickness(0,0,12,0)
            };
            // Each button sets the task result before closing the window, so by the time
            // ShowDialog returns the awaited task is already complete.
            confirmBtn.Click += (_, _) => { tcs.SetResult(true); win.Close(); };

            var cancelBtn = new Button
            {
                Content = "取消",
                Width = 100, Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(40,70,85)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0,229,255)),
                BorderThickness = new Thickness(1)
            };
            // Cancel resolves the task with false, and the method then returns before any server
            // call.
            cancelBtn.Click += (_, _) => { tcs.SetResult(false); win.Close(); };

            btnSp.Children.Add(confirmBtn);
            btnSp.Children.Add(cancelBtn);
            sp.Children.Add(btnSp);

            border.Child = sp;
            win.Content = border;
            // ShowDialog runs a nested message loop and returns only when the window closes.
            win.ShowDialog();
            // 用系统快捷键（如 Alt+F4）关闭时没有按钮设置结果，按取消处理
            tcs.TrySetResult(false);

            // The charge is sent only after an explicit confirm. The amount shown in the prompt is
            // the same value posted in the spend request.
            if (!await tcs.Task) return false;

            // 调用扣费接口
            var spendR = await ApiService.PostAsync("spend", new Dictionary<string,string> {
                ["action"] = actionName,
                ["amount"] = amount.ToString(),
                ["author"] = author,
                ["wallpaper_id"] = wallpaperId > 0 ? wallpaperId.ToString() : "",
                ["type"] = type
            });
            // A server code of 0 means the charge succeeded; a missing code or any other value
            // counts as failure.
            if (spendR["code"]?.Value<int>() == 0)
            {
                // The remaining balance comes from data.remaining in the response and is shown
                // as-is, so an absent field shows as blank text.
                ToastHelper.Show($"扣费成功，剩余{spendR["data"]?["remaining"]}K币", true);
                // Marking only after a confirmed charge means a later call with the same fileUrl
                // takes the purchased shortcut instead of charging again.
                if (!string.IsNullOrEmpty(fileUrl)) MarkPurchased(fileUrl);
                return true;
            }
            else
            {
                // Falls back to a generic message when the server gives no msg.
                ToastHelper.Show(spendR["msg"]?.ToString() ?? "扣费失败", false);
                return false;
            }
        }

        /// <summary>
        /// 带K币确认和查重的轮播选择对话框
        /// amount=0时按case_type动态计算，自己壁纸免费
        /// </summary>
        internal static async Task ShowCarouselSelectDialogWithCoin(int wallpaperId, bool isOwn = false, string fileUrl = "", string type = "static")
        {
            // K币确认
            if (!await ConfirmSpendCoin("加入轮播", isOwn, 0, "", fileUrl, 0, type)) return;
            // 弹出轮播选择对话框
            await ShowCarouselSelectDialog(wallpaperId);
        }

        /// <summary>
        /// 显示轮播列表选择弹窗
        /// </summary>
        internal static async Task ShowCarouselSelectDialog(int wallpaperId)
        {
            // AllowsTransparency lets the rounded corners of the border show without a square
            // window frame behind them.
            var dlg = new Window
            {
                Title = "",
                Width = 400, Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(15, 35, 45)),
                Owner = Application.Current.MainWindow,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ResizeMode = ResizeMode.NoResize
            };

            var border = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromRgb(15, 35, 45))
            };

            var sp = new StackPanel { Margin = new Thickness(20) };

            sp.Children.Add(new TextBlock
            {
                Text = "选择要加入的轮播列表",
                Foreground = "#00E5FF".ToBrush(),
                FontSize = 14, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 12)
            });

            // Filled with one radio button per list after the load below, or with a hint or error
            // line. The dialog is laid out before that data arrives.
            var listPanel = new StackPanel();
            sp.Children.Add(listPanel);

            sp.Children.Add(new TextBlock
            {
                Text = "── 或创建新轮播列表 ──",
                Foreground = Brushes.Gray,
                FontSize = 11,
                Margin = new Thickness(0, 10, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            var newTb = new TextBox
            {
                Style = (Style)Application.Current.FindResource("CyanTextBox"),
                FontSize = 13,
                Height = 34,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The hint text sits in the box itself, and the focus handlers and the confirm check
            // all compare against this exact string, so changing it means changing all three
            // places.
            newTb.Text = "输入轮播列表名称";
            // Clears the hint on focus only if it is still the hint, so text the user typed is
            // kept.
            newTb.GotFocus += (_, _) => { if (newTb.Text == "输入轮播列表名称") newTb.Text = ""; };
            // Whitespace-only input is turned back into the hint, and the confirm handler then
            // treats it as no name.
            newTb.LostFocus += (_, _) => { if (string.IsNullOrWhiteSpace(newTb.Text)) newTb.Text = "输入轮播列表名称"; };
            sp.Children.Add(newTb);

            var btnSp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var cancelBtn = new Button
            {
                Content = "取消",
                Style = (Style)Application.Current.FindResource("CyanBtn"),
                Padding = new Thickness(16, 4, 16, 4),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var confirmBtn = new Button
            {
                Content = "确认加入",
                Style = (Style)Application.Current.FindResource("CyanBtn"),
                Padding = new Thickness(16, 4, 16, 4)
            };
            btnSp.Children.Add(cancelBtn);
            btnSp.Children.Add(confirmBtn);
            sp.Children.Add(btnSp);

            border.Child = sp;
            dlg.Content = border;

            // Shared by the radio buttons' Checked handlers and the confirm handler. It stays 0
            // when there are no lists or loading failed, which sends confirm down the
            // create-new-list path.
            int selectedListId = 0;

            cancelBtn.Click += (_, _) => dlg.Close();

            // Every early return leaves the dialog open so the user can correct the choice. The
            // dialog closes only after an add request has been answered, whether or not it
            // succeeded.
            confirmBtn.Click += async (_, _) =>
            {
                try
                {
                    // A real typed name (neither blank nor the hint) creates that list even when
                    // a list is checked; otherwise the checked list is used.
                    var newName = newTb.Text.Trim();
                    var hasNewName = !string.IsNullOrEmpty(newName) && newName != "输入轮播列表名称";
                    var useChecked = selectedListId > 0 && !hasNewName;
                    // 已选择列表时：前端查重，命中直接提示
                    if (useChecked)
                    {
                        // The duplicate check runs only for an existing list, because a newly
                        // created list cannot already hold the wallpaper.
                        if (await CheckWallpaperInCarousel(selectedListId, wallpaperId))
                        {
                            ToastHelper.Show("该轮播列表中已存在此壁纸，无需重复添加", false);
                            return;
                        }
                    }

                    JObject resp;
                    if (useChecked)
                    {
                        resp = await ApiService.PostAsync("add_carousel", new Dictionary<string, string>
                        {
                            ["wallpaper_id"] = wallpaperId.ToString(),
                            ["list_id"] = selectedListId.ToString()
                        });
                    }
                    else
                    {
                        // With no list selected, the typed name must be real text, neither blank
                        // nor the hint, before anything is created.
                        if (!hasNewName)
                        {
                            ToastHelper.Show("请选择或创建一个轮播列表", false);
                            return;
                        }
                        var createResp = await ApiService.PostAsync("carousel_lists", new Dictionary<string, string>
                        {
                            ["name"] = newName
                        });
                        // If creation fails the add step is skipped, so no add request is sent.
                        if (createResp["code"]?.Value<int>() != 0)
                        {
                            ToastHelper.Show(createResp["msg"]?.ToString() ?? "创建失败", false);
                            return;
                        }
                        // Reads the new list's id from data.id, using 0 when the response carries
                        // none.
                        var newId = createResp["data"]?["id"]?.Value<int>() ?? 0;
                        resp = await ApiService.PostAsync("add_carousel", new Dictionary<string, string>
                        {
                            ["wallpaper_id"] = wallpaperId.ToString(),
                            ["list_id"] = newId.ToString()
                        });
                    }
                    // The toast is shown as success only when the add response code is 0. A
                    // missing msg gives an empty toast.
                    ToastHelper.Show(resp["msg"]?.ToString() ?? "", resp["code"]?.Value<int>() == 0);
                    dlg.Close();
                }
                catch (Exception ex)
                {
                    // Any exception from the checks or requests is shown to the user and keeps the
                    // dialog open.
                    ToastHelper.Show("操作失败:" + ex.Message, false);
                }
            };

            // 加载当前用户轮播列表
            try
            {
                // The list load is awaited before ShowDialog, so the dialog appears only after the
                // lists, or the hint or error line, are in place.
                var resp = await _4KWallpaper.Services.ApiService.GetAsync("carousel_lists");
                // Treats a non-zero code, a missing data.list, or a list that is not an array all
                // as having no lists.
                var lists = resp["code"]?.Value<int>() == 0 ? resp["data"]?["list"] as Newtonsoft.Json.Linq.JArray : null;
                if (lists != null && lists.Count > 0)
                {
                    foreach (var item in lists)
                    {
                        var lid = item["id"]?.Value<int>() ?? 0;
                        var name = item["name"]?.ToString() ?? "";
                        var count = item["count"]?.Value<int>() ?? 0;

                        var rb = new RadioButton
                        {
                            Content = $"{name} ({count}张壁纸)",
                            Foreground = Brushes.White,
                            FontSize = 13,
                            Margin = new Thickness(0, 3, 0, 3),
                            Tag = lid,
                            GroupName = "carousel_list_uc"
                        };
                        // Each handler captures its own lid, so checking a button writes that
                        // list's id into selectedListId.
                        rb.Checked += (_, _) => selectedListId = lid;
                        listPanel.Children.Add(rb);
                    }
                    // 默认选中第一个
                    ((RadioButton)listPanel.Children[0]).IsChecked = true;
                }
                else
                {
                    listPanel.Children.Add(new TextBlock
                    {
                        Text = "暂无轮播列表，请在下方创建一个",
                        Foreground = Brushes.Gray,
                        FontSize = 12,
                        Margin = new Thickness(0, 6, 0, 0)
                    });
                }
            }
            catch
            {
                // On a load failure no radio button exists, so selectedListId stays 0 and confirm
                // can still create a new list.
                listPanel.Children.Add(new TextBlock
                {
                    Text = "加载失败，请检查网络",
                    Foreground = Brushes.Red,
                    FontSize = 12
                });
            }

            // Opened modally over the main window. The returned task completes only after this
            // dialog closes.
            dlg.ShowDialog();
        }

        /// <summary>
        /// 创建小卡片UI(封面+操作栏)
        /// </summary>
        private Border CreateSmallCard(string title, string coverUrl, Action onSet, Action onAction, string actionText = "加入轮播", bool isVideo = false, string fileUrl = null)
        {
            // ClipToBounds keeps the UniformToFill cover and video inside the fixed 260×150 card.
            var border = new Border
            {
                Width = 260, Height = 150,
                Margin = new Thickness(8),
                Background = new SolidColorBrush(Color.FromRgb(20, 42, 51)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true
            };

            var grid = new Grid();

            var img = new Image { Stretch = Stretch.UniformToFill };
            // An invalid or relative coverUrl makes the Uri constructor throw, and the card then
            // shows no cover instead of failing.
            try { img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(coverUrl)); } catch { }
            grid.Children.Add(img);

            // 视频播放按钮(仅动态壁纸)
            if (isVideo && !string.IsNullOrEmpty(fileUrl))
            {
                // Lives in the click handler's closure, so each card keeps its own player and play
                // state.
                System.Windows.Controls.MediaElement? mediaPlayer = null;
                var playBtn = new Button
                {
                    Content = "▶", FontSize = 14, FontWeight = FontWeights.Bold,
                    Width = 28, Height = 28,
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(6),
                    Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 229, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255)),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "播放/暂停"
                };

                // Tracks which action the next click performs, play or stop, and drives the
                // button's icon.
                bool playing = false;
                playBtn.Click += (_, _) => {
                    if (!playing)
                    {
                        // Starting playback stops and drops any earlier player first, so a card
                        // never keeps two players it still refers to.
                        mediaPlayer?.Stop(); mediaPlayer = null;
                        mediaPlayer = new System.Windows.Controls.MediaElement
                        {
                            Stretch = Stretch.UniformToFill,
                            LoadedBehavior = System.Windows.Controls.MediaState.Play,
                            UnloadedBehavior = System.Windows.Controls.MediaState.Stop,
                            IsMuted = true,
                            Source = new Uri(fileUrl)
                        };
                        // The cover is swapped out and the player is put at index 0, so it renders
                        // under the play button, title and action buttons added later.
                        grid.Children.Remove(img);
                        grid.Children.Insert(0, mediaPlayer);
                        playBtn.Content = "⏸";
                        playing = true;
                        // When the clip ends, the player is removed, the cover restored and the
                        // state reset, so the next click starts a fresh player.
                        mediaPlayer.MediaEnded += (_, _) => { playing = false; playBtn.Content = "▶"; grid.Children.Remove(mediaPlayer); grid.Children.Insert(0, img); };
                    }
                    else
                    {
                        // On stop the player is removed and the cover goes back to index 0, so the
                        // original layering is restored.
                        if (mediaPlayer != null)
                        {
                            mediaPlayer.Stop();
                            grid.Children.Remove(mediaPlayer);
                            grid.Children.Insert(0, img);
                        }
                        playBtn.Content = "▶"; playing = false;
                    }
                };
                grid.Children.Add(playBtn);
            }
            var titleTb = new TextBlock
            {
                Text = title,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                Padding = new Thickness(4),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Children added later draw on top: cover or video first, then play button, title, and
            // button row.
            grid.Children.Add(titleTb);

            var btnSp = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(4)
            };

            var setBtn = new Button
            {
                Content = "设为壁纸",
                Style = (Style)FindResource("CyanBtn"),
                Padding = new Thickness(6, 2, 6, 2),
                FontSize = 11,
                Margin = new Thickness(2, 0, 2, 0)
            };
            
            var actBtn = new Button
            {
                Content = actionText,
                Style = (Style)FindResource("CyanBtn"),
                Padding = new Thickness(6, 2, 6, 2),
                FontSize = 11,
                Margin = new Thickness(2, 0, 2, 0)
            };
            
            // The button is disabled for the whole call, so repeated clicks cannot start
            // overlapping sets.
            setBtn.Click += async (s, e) => {
                setBtn.IsEnabled = false;
                Helpers.ToastHelper.Show("正在设为壁纸...", true);
                // Set after the first toast and cleared in finally, so it is reset even when onSet
                // throws.
                Helpers.ToastHelper.InProgress = true;
                try {
                    onSet?.Invoke();
                    // onSet runs synchronously. The success toast comes after a fixed 500 ms pause
                    // and only if onSet did not throw.
                    await System.Threading.Tasks.Task.Delay(500);
                    Helpers.ToastHelper.Show("设置成功");
                } catch (Exception ex) {
                    Helpers.ToastHelper.Show("设置失败: " + ex.Message, false);
                } finally {
                    Helpers.ToastHelper.InProgress = false;
                    setBtn.IsEnabled = true;
                }
            };
            
            // Any exception thrown synchronously by onAction is discarded without a message.
            actBtn.Click += (s, e) => { try { onAction?.Invoke(); } catch { } };
            
            btnSp.Children.Add(setBtn);
            btnSp.Children.Add(actBtn);
            // The button row is added last, so it stays clickable above the cover, video and
            // title.
            grid.Children.Add(btnSp);

            border.Child = grid;
            return border;
        }
    }
}
