/*
 * Shows a short colored notice near the top of the last window in the application's window list.
 * Show moves the work onto that window's dispatcher. ShowPopup builds a text border inside a Popup
 * centered on the window, shifts it upward, and follows window size changes to keep that offset.
 * The notice fades in once the popup opens. A background task waits, then fades it out on the UI
 * thread, and when the fade ends it closes the popup and unhooks the size handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace _4KWallpaper.Helpers
{
    /// <summary>
    /// 全局 Toast 提示工具，在当前窗口上以 Popup 显示动画消息
    /// </summary>
    public static class ToastHelper
    {
        /// <summary>
        /// 是否有设壁纸操作正在进行（CreateSmallCard 在设壁纸期间置为 true）
        /// </summary>
        public static bool InProgress { get; set; }

        public static void Show(string message, bool success = true)
        {
            // With no windows open, the message is dropped without any notice.
            if (Application.Current.Windows.Count == 0) return;
            // Takes the last entry in the Windows collection, which is not necessarily the active
            // window.
            var win = Application.Current.Windows[Application.Current.Windows.Count - 1];
            win.Dispatcher.Invoke(() => ShowPopup(win, message, success));
        }

        private static void ShowPopup(Window win, string message, bool success)
        {
            // Starts fully transparent so the fade-in animation decides when it becomes visible;
            // it is green on success and red otherwise.
            var border = new Border
            {
                Background = new SolidColorBrush(success
                    ? Color.FromRgb(0, 230, 118)   // #00E676
                    : Color.FromRgb(255, 23, 68)),  // #FF1744
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(20, 12, 20, 12),
                Margin = new System.Windows.Thickness(0, 40, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Opacity = 0
            };

            border.Child = new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.Bold
            };

            // 使用 Popup 显示，但设置为窗口顶层（AllowsTransparency）
            var popup = new Popup
            {
                PlacementTarget = win,
                Placement = PlacementMode.Center,
                HorizontalOffset = 0,
                VerticalOffset = -((win.ActualHeight / 2.0) - 60),
                AllowsTransparency = true
            };

            // 监听窗口大小变化，动态调整 Popup 位置
            SizeChangedEventHandler? sizeChanged = null;
            // Center placement puts the popup in the middle of the window, and this negative
            // offset lifts it so its center sits 60 units below the top edge; for example, a
            // 600-high window gives an offset of -240.
            sizeChanged = (s, e) =>
            {
                popup.VerticalOffset = -((win.ActualHeight / 2.0) - 60);
            };
            win.SizeChanged += sizeChanged;

            var grid = new Grid();
            grid.Children.Add(border);
            popup.Child = grid;

            // 显示完成后执行淡入动画
            popup.Opened += (c, e) =>
            {
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3));
                border.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };

            popup.IsOpen = true;

            // 2.2 秒后开始淡出
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(2200);
                // The delay runs off the UI thread, so the animation and popup state are changed
                // only back on the dispatcher.
                await win.Dispatcher.InvokeAsync(() =>
                {
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.3));
                    fadeOut.Completed += (c, e) =>
                    {
                        popup.IsOpen = false;
                        popup.Child = null;
                        // Removing the handler drops the window's reference to the closure that
                        // holds the popup.
                        win.SizeChanged -= sizeChanged;
                        popup = null!;
                    };
                    border.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                });
            });
        }
    }
}
