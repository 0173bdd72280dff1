/*
 * Builds a borderless modal window entirely in code and lists the user's review notices in it.
 * OpenReviewPopup assembles a three-row layout: a draggable header with a mark-all button, a
 * scrolling card list and a footer. It wires the close buttons, starts Load without awaiting it,
 * then blocks in ShowDialog. Load fetches "review_notifications", hands the array to RenderList
 * and, when both badge controls were passed, refreshes the badge. Every card button and the
 * mark-all button post to the server and, on success, call Load again, so the list is always
 * redrawn from a fresh response rather than edited in place.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using _4KWallpaper.Services;
using _4KWallpaper.Helpers;
namespace _4KWallpaper.Views
{
    public partial class UserCenterPage : Page
    {
        #region 审核通知
        /// <summary>
        /// The badge refresh in Load runs only when both badgeGrid and badgeText are non-null; if
        /// either is omitted, the window still works but no badge is updated.
        /// </summary>
        public void OpenReviewPopup(System.Windows.Controls.Grid? badgeGrid = null, System.Windows.Controls.TextBlock? badgeText = null)
        {
            // WPF allows AllowsTransparency only together with WindowStyle None, so the window has
            // no system title bar. Dragging and closing are provided by headerText and closeBtn
            // below. Owner is taken from the main window so that CenterOwner places the popup over
            // it.
            var win = new System.Windows.Window
            {
                Title = "审核记录", Width = 480, Height = 520,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStyle = System.Windows.WindowStyle.None,
                AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                Owner = System.Windows.Window.GetWindow(Application.Current.MainWindow),
                BorderThickness = new System.Windows.Thickness(1),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 0, 0xE5, 0xFF)),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, Opacity = 0.5, Color = System.Windows.Media.Colors.Black }
            };
            var root = new System.Windows.Controls.Grid { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xF2, 0x16, 0x21, 0x3E)) };
            // Rows: a fixed 36 px header, the list taking all remaining height, and a fixed 44 px
            // footer.
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(36) });
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(44) });
            var header = new System.Windows.Controls.Grid
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x77, 0x1A, 0x27, 0x44))
            };
            var headerText = new System.Windows.Controls.TextBlock
            {
                Text = "  审核通知", FontSize = 12, Foreground = System.Windows.Media.Brushes.Gray,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The header text doubles as the drag handle, because the window has no native
            // caption.
            headerText.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                {
                    // DragMove throws unless the left button is down; the state check and the
                    // empty catch keep a stray click from crashing the popup.
                    try { win.DragMove(); } catch { }
                }
            };
            // header defines no columns, so column 0 is its only cell. btnStack shares that cell
            // and is pushed right by its own alignment.
            System.Windows.Controls.Grid.SetColumn(headerText, 0);
            header.Children.Add(headerText);
            var btnStack = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 46, 0) // 给右上角的关闭按钮让位
            };
            // The style is looked up in application resources; a missing "CyanBtn" key would throw
            // here, before the window is shown.
            var markAllBtn = new System.Windows.Controls.Button
            {
                Content = "全部标记已读", Style = Application.Current.FindResource("CyanBtn") as Style,
                FontSize = 11, Padding = new System.Windows.Thickness(10, 2, 10, 2),
                Margin = new System.Windows.Thickness(0, 0, 10, 0), Cursor = System.Windows.Input.Cursors.Hand
            };
            btnStack.Children.Add(markAllBtn);
            header.Children.Add(btnStack);
            // closeBtn is added to root, not to header, so it sits outside the header's layout.
            var closeBtn = new System.Windows.Controls.Button
            {
                Width = 46, Height = 28, Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0), Content = "✕",
                Foreground = System.Windows.Media.Brushes.Gray, FontSize = 13,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Spanning all rows with top-right alignment and a 28 px height places its area in the
            // right end of the 36 px header row; the raised ZIndex keeps the header, added later,
            // from covering it.
            System.Windows.Controls.Grid.SetRowSpan(closeBtn, 3);
            System.Windows.Controls.Panel.SetZIndex(closeBtn, 1);
            root.Children.Add(closeBtn);
            // Side margins of 16 px inset the cards from the window edges; the scrollbar appears
            // only when the cards overflow.
            var scroll = new System.Windows.Controls.ScrollViewer
            {
                Background = System.Windows.Media.Brushes.Transparent,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Margin = new System.Windows.Thickness(16, 12, 16, 0)
            };
            var listPanel = new System.Windows.Controls.StackPanel();
            scroll.Content = listPanel;
            var footer = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 0x10, 0x18, 0x28)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x33, 0, 0xE5, 0xFF)),
                BorderThickness = new System.Windows.Thickness(0, 1, 0, 0)
            };
            var footerGrid = new System.Windows.Controls.Grid();
            // Footer column weights are 1:1:2. With the window's 478 px inner width, that gives
            // roughly 119, 119 and 239 px, and returnBtn sits in the second column.
            footerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star) });
            var returnBtn = new System.Windows.Controls.Button
            {
                Content = "返回", Style = Application.Current.FindResource("CyanBtn") as Style,
                FontSize = 11, Padding = new System.Windows.Thickness(12, 6, 12, 6),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            System.Windows.Controls.Grid.SetColumn(returnBtn, 1);
            footerGrid.Children.Add(returnBtn);
            footer.Child = footerGrid;
            // header is left at the default row 0. The attached row values for scroll and footer
            // are set after adding them, which Grid honours at layout time.
            root.Children.Add(header);
            root.Children.Add(scroll);
            root.Children.Add(footer);
            System.Windows.Controls.Grid.SetRow(scroll, 1);
            System.Windows.Controls.Grid.SetRow(footer, 2);
            win.Content = root;
            // Both buttons only close the window; nothing is saved here, because every change was
            // already posted when it was made.
            closeBtn.Click += (_, _) => win.Close();
            returnBtn.Click += (_, _) => win.Close();
            // Load reads state only from the server. It is the single refresh path shared by the
            // initial show and all button handlers.
            async Task Load()
            {
                var result = await ApiService.GetAsync("review_notifications");
                // A missing code yields null, which is not equal to 0, so any failed or malformed
                // reply leaves the current list untouched and shows nothing.
                if (result["code"]?.Value<int>() == 0)
                {
                    // A missing "data" or "list", or a list that is not an array, becomes an empty
                    // array and therefore shows the empty-state message.
                    var data = result["data"]?["list"] as JArray ?? new JArray();
                    RenderList(data);
                    // The badge is refreshed after every successful load, so marking or deleting a
                    // notice inside the popup keeps the caller's count in step.
                    if (badgeGrid != null && badgeText != null)
                        await LoadNotifyBadge(badgeGrid, badgeText);
                }
            }
            // Rebuilds every card from scratch. The old cards, with their buttons and click
            // handlers, are dropped on each call.
            void RenderList(JArray data)
            {
                listPanel.Children.Clear();
                if (data.Count == 0)
                {
                    listPanel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "暂无审核记录", Foreground = System.Windows.Media.Brushes.Gray,
                        FontSize = 14, Margin = new System.Windows.Thickness(0, 20, 0, 0),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                    });
                    return;
                }
                foreach (var item in data)
                {
                    // The id is kept as text because it is used both in the title ("#id") and as
                    // the form value posted to the server.
                    var idStr = item["id"]?.ToString() ?? "";
                    var title = item["title"]?.ToString() ?? "未命名";
                    var status = item["status"]?.ToString() ?? "";
                    var reason = item["reject_reason"]?.ToString() ?? "";
                    var category = item["category"]?.ToString() ?? "";
                    var subcat = item["subcategory"]?.ToString() ?? "";
                    // Only a notify_read of exactly 1 counts as read; 0, any other number or a
                    // missing field shows the notice as unread.
                    var notifyRead = item["notify_read"]?.Value<int>() ?? 0;
                    var isRead = notifyRead == 1;
                    // upload_time is read as Unix seconds and shown in local time to the minute. A
                    // missing field shows "-".
                    var uploadTime = item["upload_time"] != null
                        ? DateTimeOffset.FromUnixTimeSeconds(item["upload_time"].Value<long>()).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
                        : "-";
                    // Read cards are dimmed three ways: a lower-alpha fill (0x14 instead of 0x28),
                    // a lower-alpha border (0x28 instead of 0x3C) and 65% opacity.
                    var card = new System.Windows.Controls.Border
                    {
                        Background = isRead
                            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x14, 0x1A, 0x3A, 0x45))
                            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x28, 0x1A, 0x3A, 0x45)),
                        BorderBrush = isRead
                            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x28, 0x00, 0xE5, 0xFF))
                            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x3C, 0x00, 0xE5, 0xFF)),
                        BorderThickness = new System.Windows.Thickness(1),
                        CornerRadius = new System.Windows.CornerRadius(6),
                        Padding = new System.Windows.Thickness(14, 10, 14, 10),
                        Margin = new System.Windows.Thickness(0, 0, 0, 8),
                        Opacity = isRead ? 0.65 : 1.0
                    };
                    // A star column takes the text and an auto column takes the buttons, so long
                    // titles never push the buttons off the card.
                    var grid = new System.Windows.Controls.Grid();
                    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
                    var contentStack = new System.Windows.Controls.StackPanel();
                    System.Windows.Controls.Grid.SetColumn(contentStack, 0);
                    grid.Children.Add(contentStack);
                    var titleRow = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        Margin = new System.Windows.Thickness(0, 0, 0, 4)
                    };
                    System.Windows.Media.Brush statusBadgeBrush, statusTextBrush;
                    string statusText;
                    // Only the exact string "approved" gets the green badge. Every other value,
                    // including an empty or unknown status, is shown as rejected in red.
                    if (status == "approved")
                    {
                        statusText = "已通过"; statusTextBrush = System.Windows.Media.Brushes.White;
                        statusBadgeBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xDC, 0x00, 0xB4, 0x64));
                    }
                    else
                    {
                        statusText = "已驳回"; statusTextBrush = System.Windows.Media.Brushes.White;
                        statusBadgeBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xDC, 0xE6, 0x32, 0x32));
                    }
                    // The badge is filled with statusBadgeBrush and its text is drawn with
                    // statusTextBrush, which is white in both branches.
                    var statusBadge = new System.Windows.Controls.Border
                    {
                        Background = statusBadgeBrush,
                        CornerRadius = new System.Windows.CornerRadius(3),
                        Padding = new System.Windows.Thickness(6, 2, 6, 2)
                    };
                    statusBadge.Child = new System.Windows.Controls.TextBlock
                    {
                        Text = statusText, Foreground = statusTextBrush, FontSize = 11,
                        FontWeight = System.Windows.FontWeights.Bold
                    };
                    titleRow.Children.Add(statusBadge);
                    // The red dot duplicates the unread state that the dimming already shows, and
                    // carries a tooltip.
                    if (!isRead)
                    {
                        var unreadDot = new System.Windows.Shapes.Ellipse
                        {
                            Width = 8, Height = 8, Fill = System.Windows.Media.Brushes.Red,
                            Margin = new System.Windows.Thickness(6, 0, 0, 0),
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                            ToolTip = "未读"
                        };
                        titleRow.Children.Add(unreadDot);
                    }
                    // With a missing id the title reads "  # title"; with a missing title it falls
                    // back to the default name set above.
                    titleRow.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = $"  #{idStr} {title}", Foreground = "#E0F7FA".ToBrush(),
                        FontSize = 13, FontWeight = System.Windows.FontWeights.Bold,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    });
                    contentStack.Children.Add(titleRow);
                    // Missing category fields still leave the separator, so both empty yields "/ ·
                    // 上传于 …".
                    contentStack.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = $"{category}/{subcat} · 上传于 {uploadTime}",
                        Foreground = System.Windows.Media.Brushes.Gray, FontSize = 11,
                        Margin = new System.Windows.Thickness(0, 2, 0, 0)
                    });
                    // The reason box needs status exactly "rejected" and a non-blank reason. An
                    // unknown status drawn as rejected above never gets the box.
                    if (status == "rejected" && !string.IsNullOrWhiteSpace(reason))
                    {
                        contentStack.Children.Add(new System.Windows.Controls.Border
                        {
                            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1E, 0xE6, 0x32, 0x32)),
                            CornerRadius = new System.Windows.CornerRadius(4),
                            Padding = new System.Windows.Thickness(10, 6, 10, 6),
                            Margin = new System.Windows.Thickness(0, 5, 0, 0),
                            Child = new System.Windows.Controls.TextBlock
                            {
                                Text = $"驳回原因: {reason}", Foreground = "#FFCDD2".ToBrush(),
                                FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap
                            }
                        });
                    }
                    var actionStack = new System.Windows.Controls.StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Vertical,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        Margin = new System.Windows.Thickness(8, 0, 0, 0)
                    };
                    // Only unread cards get a mark-read button; read cards offer delete alone.
                    if (!isRead)
                    {
                        var readBtn = new System.Windows.Controls.Button
                        {
                            Content = "标记已读", Style = (Style)FindResource("CyanBtn"),
                            FontSize = 11, Padding = new System.Windows.Thickness(8, 2, 8, 2),
                            Margin = new System.Windows.Thickness(0, 0, 0, 4),
                            Cursor = System.Windows.Input.Cursors.Hand
                        };
                        // Disabling the button stops repeat posts while the request is pending. On
                        // success, Load discards this card anyway. On failure, the server message
                        // or a fallback is shown and the button is re-enabled.
                        readBtn.Click += async (_, _) =>
                        {
                            readBtn.IsEnabled = false;
                            // Posts this notice's id, which marks that one notice only.
                            var r = await ApiService.PostAsync("mark_review_read", new Dictionary<string, string> { { "id", idStr } });
                            if (r["code"]?.Value<int>() == 0) { ToastHelper.Show("已标记已读", true); await Load(); }
                            else { ToastHelper.Show(r["msg"]?.ToString() ?? "操作失败", false); readBtn.IsEnabled = true; }
                        };
                        actionStack.Children.Add(readBtn);
                    }
                    var delBtn = new System.Windows.Controls.Button
                    {
                        Content = "删除", FontSize = 11,
                        Padding = new System.Windows.Thickness(8, 2, 8, 2),
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xB4, 0xDC, 0x32, 0x32)),
                        Foreground = System.Windows.Media.Brushes.White,
                        BorderThickness = new System.Windows.Thickness(0),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    // Delete follows the same disable, post, reload-or-re-enable pattern, with no
                    // confirmation step.
                    delBtn.Click += async (_, _) =>
                    {
                        delBtn.IsEnabled = false;
                        var r = await ApiService.PostAsync("delete_review_notification", new Dictionary<string, string> { { "id", idStr } });
                        if (r["code"]?.Value<int>() == 0) { ToastHelper.Show("已删除", true); await Load(); }
                        else { ToastHelper.Show(r["msg"]?.ToString() ?? "删除失败", false); delBtn.IsEnabled = true; }
                    };
                    actionStack.Children.Add(delBtn);
                    System.Windows.Controls.Grid.SetColumn(actionStack, 1);
                    grid.Children.Add(actionStack);
                    card.Child = grid;
                    listPanel.Children.Add(card);
                }
            }
            // Posts to the same endpoint as a single mark-read, but with an empty form and no id.
            markAllBtn.Click += async (_, _) =>
            {
                markAllBtn.IsEnabled = false;
                var r = await ApiService.PostAsync("mark_review_read", new Dictionary<string, string>());
                if (r["code"]?.Value<int>() == 0) { ToastHelper.Show("全部已标记已读", true); await Load(); }
                else { ToastHelper.Show(r["msg"]?.ToString() ?? "操作失败", false); }
                // The button lives in the header and survives reloads, so it must be re-enabled on
                // both success and failure.
                markAllBtn.IsEnabled = true;
            };
            // Load is started before ShowDialog because ShowDialog does not return until the
            // window closes. Its await continuations run on the dialog's message loop.
            _ = Load();
            win.ShowDialog();
        }
        #endregion
    }
}
