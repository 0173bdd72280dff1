/*
 * Turns a wallpaper source file into upload-ready files by running the bundled ffmpeg.exe as a
 * child process. ProcessWallpaperAsync first makes a JPEG cover and probes the source size with
 * GetResolutionAsync. It then either re-encodes the source (H.264 for video, JPEG for images) or
 * returns the original path when the App compression flags are off. Videos also get a smaller
 * preview clip. Every encode goes through RunFFmpegAsync, which turns ffmpeg's stderr time stamps
 * into 0–99 values that the caller scales into one 0–100 progress range.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace _4KWallpaper.Helpers
{
    public static class FFmpegHelper
    {
        /// <summary>
        /// Resolved against the application base directory, so ffmpeg has to sit in this subfolder
        /// next to the executable.
        /// </summary>
        public static string FfmpegPath => Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "ffmpeg-n8.1-latest-win64-lgpl-8.1",
            "bin",
            "ffmpeg.exe");

        public static async Task<(string coverPath, string outputPath, string resolution, string? previewPath)> ProcessWallpaperAsync(
            string inputPath, string username, string title, IProgress<double>? progress = null)
        {
            App.Log($"FFmpegHelper: input={inputPath}, user={username}, title={title}");
            progress?.Report(0);

            // When ffmpeg is absent the user is told, and a tuple of nulls is returned instead of
            // an exception; a null coverPath marks this case.
            if (!File.Exists(FfmpegPath))
            {
                System.Windows.MessageBox.Show("未找到ffmpeg，请确认安装目录包含 ffmpeg-n8.1-latest-win64-lgpl-8.1");
                return (null!, null!, null!, null);
            }

            string ext = Path.GetExtension(inputPath).ToLower();
            string safeTitle = string.Join("_", title.Split(Path.GetInvalidFileNameChars()));

            string tmp = Path.GetTempPath();
            // The Unix-seconds stamp plus 8 hex chars of a new GUID form a prefix shared by the
            // cover, output and preview files, so two runs in the same second still get distinct
            // names.
            string rand = Guid.NewGuid().ToString("N")[..8];
            string ts   = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(); // 秒级 Unix 时间戳
            string coverPath = Path.Combine(tmp, $"wp_{ts}_{rand}_cover.jpg");

            // Only these five extensions take the video path; any other input, an unknown one
            // included, is handled as a still image.
            bool isVideo = ext == ".mp4" || ext == ".mov" || ext == ".avi" || ext == ".mkv" || ext == ".webm";

            string? previewPath = null;

            // 生成封面：缩放并裁剪成指定规格
            string seekOptions = isVideo ? "-ss 00:00:01 " : "";
            // Placed after -i, -ss makes ffmpeg decode and drop the first second before it takes
            // one frame. The scale filter with force_original_aspect_ratio=increase enlarges the
            // frame until both sides cover the target, and crop then cuts out the centre. For
            // example, a 1920x1080 source with a 400x300 cover scales to about 533x300 and loses
            // about 66 pixels on each side.
            string coverArgs = $"-i \"{inputPath}\" {seekOptions}-vframes 1 -vf scale={App.WpCoverWidth}:{App.WpCoverHeight}:force_original_aspect_ratio=increase,crop={App.WpCoverWidth}:{App.WpCoverHeight},format=yuvj420p -q:v {App.WpCoverQuality} -update 1 -strict unofficial -y \"{coverPath}\"";
            App.Log($"FFmpegHelper cover args: {coverArgs}");
            // RunFFmpegAsync reports 0–99, so the factor 0.15 maps the cover step to 0–15 of the
            // overall bar.
            await RunFFmpegAsync(coverArgs, p => progress?.Report(p * 0.15));
            if (!File.Exists(coverPath))
                throw new Exception("封面生成失败");
            progress?.Report(15);

            // 获取原图分辨率，压缩时强制保持不变
            string resolution = await GetResolutionAsync(inputPath);
            App.Log($"FFmpegHelper original resolution: {resolution}");
            // If the probe text is not of the form WxH, origW and origH stay 0 and the later size
            // check on image output is skipped.
            var origParts = resolution.Split('x');
            int origW = 0, origH = 0;
            if (origParts.Length == 2)
            {
                int.TryParse(origParts[0], out origW);
                int.TryParse(origParts[1], out origH);
            }

            // 生成壁纸版（质量保持，不缩放）
            string outputPath = Path.Combine(tmp, $"wp_{ts}_{rand}_wallpaper{(isVideo ? ".mp4" : ".jpg")}");
            if (isVideo)
            {
                if (!App.WpDynCompressEnabled)
                {
                    App.Log("FFmpegHelper: video source compress disabled by server config, use original file");
                    // outputPath then points at the user's own input file rather than at a temp
                    // copy.
                    outputPath = inputPath;
                }
                else
                {
                    string videoArgs = $"-i \"{inputPath}\" -c:v libopenh264 -b:v {App.WpDynVideoBitrate}k -c:a copy -movflags +faststart -y \"{outputPath}\"";
                    App.Log($"FFmpegHelper video args (libopenh264): {videoArgs}");
                    try
                    {
                        // Compression fills 15–70: at 50 reported by ffmpeg the bar shows 15 + 50
                        // × 0.55 = 42.5.
                        await RunFFmpegAsync(videoArgs, p => progress?.Report(15 + p * 0.55));
                    }
                    catch (Exception ex)
                    {
                        // Any encoder failure falls back to copying the streams unchanged, after
                        // deleting the partial output; if the copy also fails, its exception
                        // leaves ProcessWallpaperAsync.
                        App.Log($"libopenh264 failed: {ex.Message}, fallback to stream copy");
                        if (File.Exists(outputPath)) File.Delete(outputPath);
                        string fallbackArgs = $"-i \"{inputPath}\" -c copy -y \"{outputPath}\"";
                        App.Log($"FFmpegHelper video args (stream copy): {fallbackArgs}");
                        await RunFFmpegAsync(fallbackArgs, p => progress?.Report(15 + p * 0.55));
                    }
                }
                progress?.Report(70);

                // 生成试看预览视频（按规格转码）
                previewPath = Path.Combine(tmp, $"wp_{ts}_{rand}_preview.mp4");
                // scale=W:-2 keeps the aspect ratio and rounds the height to an even number, which
                // H.264 with 4:2:0 chroma needs.
                string previewArgs = $"-i \"{inputPath}\" -vf scale={App.WpPreviewWidth}:-2 -c:v libopenh264 -b:v {App.WpPreviewBitrate}k -c:a copy -movflags +faststart -y \"{previewPath}\"";
                App.Log($"FFmpegHelper preview args: {previewArgs}");
                // A preview is optional: any failure or a missing file leaves previewPath null
                // instead of aborting the whole run.
                try
                {
                    await RunFFmpegAsync(previewArgs, p => progress?.Report(70 + p * 0.25));
                    if (!File.Exists(previewPath))
                    {
                        App.Log("Preview file not generated, fallback to null");
                        previewPath = null;
                    }
                }
                catch (Exception ex)
                {
                    App.Log($"Preview generation failed: {ex.Message}");
                    // 清理可能的损坏文件
                    if (File.Exists(previewPath))
                    {
                        try { File.Delete(previewPath); } catch { }
                    }
                    previewPath = null;
                }
                progress?.Report(95);
            }
            else
            {
                if (!App.WpStaticCompressEnabled)
                {
                    App.Log("FFmpegHelper: image source compress disabled by server config, use original file");
                    outputPath = inputPath;
                }
                else
                {
                    string imgArgs = $"-i \"{inputPath}\" -q:v {App.WpImageQuality} -pix_fmt yuvj420p -update 1 -strict unofficial -y \"{outputPath}\"";
                    App.Log($"FFmpegHelper image compress args: {imgArgs}");
                    await RunFFmpegAsync(imgArgs, p => progress?.Report(15 + p * 0.8));
                    progress?.Report(95);

                    // 校验输出分辨率是否与原图一致
                    if (origW > 0 && origH > 0 && File.Exists(outputPath))
                    {
                        string outRes = await GetResolutionAsync(outputPath);
                        App.Log($"FFmpegHelper output resolution: {outRes} (expected: {resolution})");
                        var outParts = outRes.Split('x');
                        int outW = 0, outH = 0;
                        if (outParts.Length == 2)
                        {
                            int.TryParse(outParts[0], out outW);
                            int.TryParse(outParts[1], out outH);
                        }
                        // If the output size differs from the probed source, the image is encoded
                        // again with an explicit scale to the source dimensions; the second result
                        // is not checked again.
                        if (outW != origW || outH != origH)
                        {
                            App.Log($"FFmpeg WARNING: 分辨率不一致! 原图={origW}x{origH}, 输出={outW}x{outH}, 尝试重新编码...");
                            File.Delete(outputPath);
                            string retryArgs = $"-i \"{inputPath}\" -vf scale={origW}:{origH} -q:v {App.WpImageQuality} -pix_fmt yuvj420p -update 1 -strict unofficial -y \"{outputPath}\"";
                            App.Log($"FFmpegHelper retry args: {retryArgs}");
                            await RunFFmpegAsync(retryArgs, p => progress?.Report(15 + p * 0.8));
                        }
                    }
                }
            }

            // Both branches reach this check; when compression is disabled, it checks the original
            // input file.
            if (!File.Exists(outputPath))
                throw new Exception("壁纸压缩失败");

            progress?.Report(100);
            App.Log($"FFmpegHelper success: cover={coverPath}, output={outputPath}, preview={previewPath}");
            return (coverPath, outputPath, resolution, previewPath);
        }

        private static async Task RunFFmpegAsync(string args, Action<double>? progress = null)
        {
            var psi = new ProcessStartInfo(FfmpegPath, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };

            using var process = Process.Start(psi);
            if (process == null) throw new Exception("无法启动 ffmpeg");

            App.Log($"FFmpeg started: {FfmpegPath} {args}");

            // 实时读取 stderr 以获取进度
            var errReader = process.StandardError;
            // Stderr is drained on a background task while the process runs, because ffmpeg writes
            // its whole log there and an unread full pipe would stall it. readTask is awaited
            // after exit so that errText is complete before the exception uses it.
            var errText = new System.Text.StringBuilder(); // 后台读取已读完 stderr，失败时用它作错误信息
            var readTask = Task.Run(async () =>
            {
                TimeSpan? duration = null;
                string? line;
                while ((line = await errReader.ReadLineAsync()) != null)
                {
                    errText.AppendLine(line);
                    if (duration == null)
                    {
                        // The duration is taken once from the input header, and each later time=
                        // line gives a ratio. For example, time=00:00:30.00 against a Duration of
                        // 00:02:00.00 reports 25. Without a duration nothing is reported, and
                        // values are capped at 99 until the caller's own final report.
                        var dm = Regex.Match(line, @"Duration:\s+(\d{2}):(\d{2}):(\d{2}\.\d+)");
                        if (dm.Success)
                            duration = TimeSpan.Parse($"{dm.Groups[1].Value}:{dm.Groups[2].Value}:{dm.Groups[3].Value}");
                    }
                    var tm = Regex.Match(line, @"time=(\d{2}):(\d{2}):(\d{2}\.\d+)");
                    if (tm.Success && duration != null && duration.Value.TotalSeconds > 0)
                    {
                        var cur = TimeSpan.Parse($"{tm.Groups[1].Value}:{tm.Groups[2].Value}:{tm.Groups[3].Value}");
                        progress?.Invoke(Math.Min(99, cur.TotalSeconds / duration.Value.TotalSeconds * 100));
                    }
                }
            });

            await process.WaitForExitAsync();
            await readTask;

            App.Log($"FFmpeg exit code: {process.ExitCode}");

            if (process.ExitCode != 0)
            {
                throw new Exception($"ffmpeg 处理失败: {errText}");
            }
        }

        private static async Task<string> GetResolutionAsync(string inputPath)
        {
            // With an input and no output, ffmpeg prints the stream list to stderr and exits with
            // an error, so only the text is parsed and the exit code is ignored.
            var psi = new ProcessStartInfo(FfmpegPath, $"-i \"{inputPath}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };

            string? res = null;
            try
            {
                using var process = Process.Start(psi);
                if (process != null)
                {
                    string err = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync();
                    var lines = err.Split('\n');
                    // 必须本行包含 "Video:"，并且 "分辨率" 前面有逗号
                    var videoLine = lines.FirstOrDefault(l => l.Contains(": Video:"));
                    if (videoLine != null)
                    {
                        // From a line such as 'Stream #0:0: Video: h264, yuv420p, 3840x2160, ...'
                        // this takes the first comma-preceded WxH with 2–5 digits per side, giving
                        // 3840x2160.
                        var m = Regex.Match(videoLine, @",\s*(\d{2,5})x(\d{2,5})\b");
                        if (m.Success) res = $"{m.Groups[1].Value}x{m.Groups[2].Value}";
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log($"GetResolutionAsync failed: {ex.Message}");
            }

            // A failed probe or a missing match returns 1920x1080, so callers always receive a WxH
            // string.
            return res ?? "1920x1080";
        }
    }
}
