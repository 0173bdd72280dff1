/*
 * Publishes the user's wallpaper and manages their upload list, reward table and review popup.
 * Publish validates the chosen file, title and keywords, has the file processed into a cover,
 * wallpaper file, resolution and optional preview, then uploads them with progress bars for each
 * stage. Listed uploads can be checked for reachability, previewed as looping muted video, set as
 * the desktop wallpaper or added to a rotation after a coin confirmation. `selectedFilePath` holds
 * the file between selection and publish and is cleared after a successful upload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace _4KWallpaper.Views;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using _4KWallpaper.Services;
using _4KWallpaper.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class UserCenterPage : Page
{
    #region 核心上传

    /// <summary>
    /// Null or empty until a file is chosen; set to "" after a successful publish, so the next
    /// publish stops at the first check.
    /// </summary>
    private string? selectedFilePath;

    private async void Publish_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedFilePath) || !File.Exists(selectedFilePath))
            {
                ToastHelper.Show("请先选择或拖入文件", false);
                return;
            }

            // Rejects an empty title, one equal to that fixed text, or one longer than 6 UTF-16
            // characters (7 characters fail).
            var titleRaw = titleTb.Text.Trim();
            if (string.IsNullOrEmpty(titleRaw) || titleRaw == "壁纸标题")
            {
                ToastHelper.Show("请输入壁纸标题", false);
                return;
            }
            if (titleRaw.Length > 6)
            {
                ToastHelper.Show("标题不能超过6个字", false);
                return;
            }

            // Joins the trimmed, non-blank keyword boxes with commas, e.g. "a", " ", " b " becomes
            // "a,b".
            var keywords = string.Join(",", keywordTbs
                .Select(kw => kw.Text.Trim())
                .Where(kw => !string.IsNullOrWhiteSpace(kw)));

            statusTb.Text = "正在处理封面和压缩...";
            statusTb.Foreground = Brushes.White;
            processProgressBar.Value = 0;
            processProgressBar.Visibility = Visibility.Visible;
            processProgressTb.Text = "0%";
            processProgressTb.Visibility = Visibility.Visible;

            // Progress<double> reports on the UI thread that created it, so the handler can set
            // controls directly; 42.6 shows as "43%".
            var processProgress = new Progress<double>(p =>
            {
                processProgressBar.Value = p;
                processProgressTb.Text = $"{p:F0}%";
            });

            App.Log($"Processing: {selectedFilePath}, type={_uploadType}, category={_selectedCategory}, keywords={keywords}");
            var (coverPath, wallpaperPath, resolution, previewPath) =
                await FFmpegHelper.ProcessWallpaperAsync(selectedFilePath, _username, titleRaw, processProgress);

            processProgressBar.Visibility = Visibility.Collapsed;
            processProgressTb.Visibility = Visibility.Collapsed;

            // A null cover or wallpaper path means processing failed; the resolution and preview
            // are not checked here.
            if (coverPath == null || wallpaperPath == null)
            {
                statusTb.Text = "处理失败";
                return;
            }

            statusTb.Text = "正在上传...";
            uploadProgressBar.Value = 0;
            uploadProgressBar.Visibility = Visibility.Visible;
            uploadProgressTb.Text = "0%";
            uploadProgressTb.Visibility = Visibility.Visible;

            var uploadProgress = new Progress<double>(p =>
            {
                uploadProgressBar.Value = p;
                uploadProgressTb.Text = $"{p:F0}%";
            });

            // Each entry is a form field name, a file path and a content type.
            var files = new List<(string, string, string)>
            {
                ("cover", coverPath, "image/jpeg"),
                ("file", wallpaperPath, "application/octet-stream")
            };
            // The preview part is sent only when processing produced a file that still exists.
            if (!string.IsNullOrEmpty(previewPath) && File.Exists(previewPath))
                files.Add(("preview", previewPath, "video/mp4"));

            var result = await ApiService.UploadAsync(
                "upload_wallpaper",
                new Dictionary<string, string>
                {
                    ["title"] = titleRaw,
                    ["category"] = _uploadType,
                    ["subcategory"] = _selectedCategory,
                    ["resolution"] = resolution,
                    ["keywords"] = keywords
                },
                uploadProgress,
                files.ToArray());

            uploadProgressBar.Visibility = Visibility.Collapsed;
            uploadProgressTb.Visibility = Visibility.Collapsed;

            statusTb.Text = result["msg"]?.ToString() ?? "";
            ToastHelper.Show(statusTb.Text, result["code"]?.Value<int>() == 0);

            // Code 0 is the only success; the toast above uses the same test for its style.
            if (result["code"]?.Value<int>() == 0)
            {
                selectedFilePath = "";
                LoadMyUploads(uploadHistoryPanel);
                UpdateDropTitle();
            }
        }
        catch (Exception ex)
        {
            App.Log($"Upload exception: {ex}");
            statusTb.Text = "上传失败: " + ex.Message;
            uploadProgressBar.Visibility = Visibility.Collapsed;
            uploadProgressTb.Visibility = Visibility.Collapsed;
            processProgressBar.Visibility = Visibility.Collapsed;
            processProgressTb.Visibility = Visibility.Collapsed;
            ToastHelper.Show(statusTb.Text, false);
        }
    }

    private async void RefreshUploads_Click(object sender, RoutedEventArgs e)
    {
        LoadMyUploads(uploadHistoryPanel);
    }

    private async void ReviewBadge_Click(object sender, RoutedEventArgs e)
    {
        OpenReviewPopup(badgeGrid, badgeText);
    }

    #endregion

    #region 我的投稿

    /// <summary>
    /// Counts the file as present only for a success status whose Content-Length exceeds 512 bytes;
    /// a missing length, empty URL or any exception gives false. Reading only the headers avoids
    /// downloading the body.
    /// </summary>
    private async Task<bool> RemoteFileExistsAsync(HttpClient http, JObject item)
    {
        var url = BuildFileUrl(item["file_path"]?.ToString() ?? "");
        if (string.IsNullOrEmpty(url))
            return false;
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            return response.IsSuccessStatusCode && response.Content.Headers.ContentLength > 512;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Play state and the player live in this closure, one per button. The player is created on the
    /// first play and kept for later toggles.
    /// </summary>
    private void AttachPreviewToggle(Grid grid, Button playBtn, string playUrl)
    {
        bool playing = false;
        MediaElement? mediaPlayer = null;

        playBtn.Click += async (s, e) =>
        {
            if (!playing)
            {
                if (mediaPlayer == null)
                {
                    // The previous content is kept so it can be restored if the download fails;
                    // the state stays not playing, so the next click retries.
                    var prevContent = playBtn.Content;
                    playBtn.Content = "…";
                    var localPath = await VideoCacheHelper.GetCachedVideoPathAsync(playUrl);
                    if (localPath == null)
                    {
                        playBtn.Content = prevContent;
                        ToastHelper.Show("预览视频加载失败，请稍后重试", false);
                        return;
                    }
                    // Manual loaded and unloaded behaviour is needed for the explicit Play and
                    // Pause calls to control playback; hit testing is off so clicks reach the
                    // button.
                    mediaPlayer = new MediaElement
                    {
                        Source = new Uri(localPath),
                        LoadedBehavior = MediaState.Manual,
                        UnloadedBehavior = MediaState.Manual,
                        Stretch = Stretch.UniformToFill,
                        IsMuted = true,
                        IsHitTestVisible = false
                    };
                    // Rewinding on end makes the preview loop.
                    mediaPlayer.MediaEnded += (_, _) =>
                    {
                        mediaPlayer!.Position = TimeSpan.Zero;
                        mediaPlayer.Play();
                    };
                    // Index 1 places the video above the grid's first child and below later ones.
                    // The grid must already have at least one child or Insert throws.
                    grid.Children.Insert(1, mediaPlayer);
                }
                mediaPlayer.Play();
                playBtn.Content = "❚❚";
                playing = true;
            }
            else
            {
                mediaPlayer?.Pause();
                playBtn.Content = "▶";
                playing = false;
            }
        };
    }

    private async Task SetAsDesktopWallpaperAsync(string fileUrl, string ext)
    {
        // Returns without changing the wallpaper when the confirmation yields false.
        if (!await ConfirmSpendCoin("设为桌面背景", true, 0, "", fileUrl, 0, "static"))
            return;
        await SetWallpaper(fileUrl, ext, true);
    }

    private async Task AddToCarouselAsync(int id, string fileUrl, bool isVideo)
    {
        // Videos go to the rotation as "dyn", everything else as "static".
        await ShowCarouselSelectDialogWithCoin(id, true, fileUrl, isVideo ? "dyn" : "static");
    }

    #endregion

    #region 奖励

    /// <summary>
    /// The button is disabled while loading and always restored in finally. The toast shows only on
    /// success, and a LoadRewards exception reaches the caller.
    /// </summary>
    private async Task RefreshRewardsAsync(Button refreshBtn)
    {
        refreshBtn.Content = "↻ 加载中...";
        refreshBtn.IsEnabled = false;
        try
        {
            await LoadRewards();
            ToastHelper.Show("已刷新", true);
        }
        finally
        {
            refreshBtn.Content = "↻ 刷新";
            refreshBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Uses a fixed light foreground when none is given; the font weight is set only when supplied,
    /// otherwise it is inherited.
    /// </summary>
    private static void AddRewardCell(Grid grid, int col, int row, string text, Brush? fg = null, FontWeight? fw = null)
    {
        var cell = new TextBlock
        {
            Text = text,
            Foreground = fg ?? BrushExt.ToBrush("#E0F7FA"),
            Margin = new Thickness(8, 6, 8, 6)
        };
        if (fw.HasValue)
            cell.FontWeight = fw.Value;
        Grid.SetColumn(cell, col);
        Grid.SetRow(cell, row);
        grid.Children.Add(cell);
    }

    #endregion

    #region 审核通知

    /// <summary>
    /// Counts the notices whose notify_read is not 1 into the badge text; the badge shows only for
    /// a count above 0. A failed reply leaves the badge as it was.
    /// </summary>
    private async Task LoadNotifyBadge(Grid badgeGrid, TextBlock badgeText)
    {
        var result = await ApiService.GetAsync("review_notifications");
        if (result["code"]?.Value<int>() != 0) return;
        var unread = (result["data"]?["list"] as JArray ?? new JArray()).Count(n => (n["notify_read"]?.Value<int>() ?? 0) != 1);
        badgeText.Text = unread.ToString();
        badgeGrid.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each call adds another handler, so calling it twice on one button closes the window twice.
    /// </summary>
    private static void AttachCloseHandler(Button closeBtn, Window win)
    {
        closeBtn.Click += (s, e) => win.Close();
    }

    #endregion
}
