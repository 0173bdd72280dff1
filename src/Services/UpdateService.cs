/*
 * Checks the server for a newer PC build, downloads a full or an incremental zip, and applies it
 * through a generated cmd script that runs after the app exits. CheckAndInstallAsync compares the
 * server version with CurrentVersion via TryParseVersion, asks the user, and hands the chosen URL
 * to DownloadAndApplyAsync. That method extracts the zip to a fixed temp folder and writes a
 * script that deletes, copies or launches files. It then starts the script and shuts the
 * application down so the files being replaced are no longer in use. Failures end in a toast
 * rather than an exception.
 */
using _4KWallpaper.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace _4KWallpaper.Services;

public static class UpdateService
{
    static UpdateService()
    {
        // Registering the code-pages provider is what makes Encoding.GetEncoding(936) available
        // when the script is written.
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// 当前应用版本（取自 assembly version，去掉修订号后三段）
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            try
            {
                var v = Assembly.GetEntryAssembly()?.GetName().Version;
                return v?.ToString(3) ?? "1.0.0";
            }
            catch { return "1.0.0"; }
        }
    }

    /// <summary>
    /// 检查更新并下载应用内压缩包。
    /// 兼容：绿色 zip（根目录含 4K壁纸.exe）与旧 installer zip（根目录含安装包 exe）。
    /// </summary>
    public static async Task<bool> CheckAndInstallAsync()
    {
        try
        {
            Helpers.ToastHelper.Show("正在检查更新...", true);
            var resp = await Services.ApiService.GetAsync("check_update", new()
            {
                ["platform"] = "pc",
                ["version"]  = CurrentVersion,
            });
            // A missing code, or any code other than 0, is treated as failure and the server's msg
            // is shown.
            if ((resp["code"]?.Value<int>()) != 0)
            {
                Helpers.ToastHelper.Show(resp["msg"]?.ToString() ?? "检查更新失败", false);
                return false;
            }

            var version  = resp["data"]?["version"]?.ToString() ?? "";
            var url      = resp["data"]?["url"]?.ToString() ?? "";
            var notes    = resp["data"]?["notes"]?.ToString() ?? "";
            var patchUrl = resp["data"]?["patch_url"]?.ToString() ?? "";
            var patchFrom = resp["data"]?["patch_from"]?.ToString() ?? "";

            if (string.IsNullOrEmpty(version) || !TryParseVersion(version, out var serverVer))
            {
                Helpers.ToastHelper.Show("服务端尚未发布更新包", true);
                return false;
            }

            TryParseVersion(CurrentVersion, out var curVer);
            if (serverVer <= curVer)
            {
                Helpers.ToastHelper.Show("当前已是最新版本 v" + CurrentVersion, true);
                return false;
            }

            // An incremental update is offered only when a patch URL exists and patch_from names
            // exactly the installed version. For example, installed 1.2.0 with patch_from "v1.2"
            // parses to 1.2.0 and qualifies, while installed 1.1.0 falls back to the full package
            // URL.
            bool   canPatch      = !string.IsNullOrEmpty(patchUrl)
                                   && TryParseVersion(patchFrom, out var fromV)
                                   && fromV == curVer;

            var msg = $"发现新版本 v{version}（当前 v{CurrentVersion}）";
            if (!string.IsNullOrWhiteSpace(notes)) msg += "\n\n更新说明：\n" + notes;
            msg += canPatch
                ? "\n\n检测到可使用增量更新，本次仅下载差异文件。\n\n是否立即更新？"
                : "\n\n是否立即更新？";
            if (MessageBox.Show(msg, "检查更新", MessageBoxButton.OKCancel, MessageBoxImage.Information)
                != MessageBoxResult.OK) return false;

            var downloadUrl = canPatch ? patchUrl : url;
            if (string.IsNullOrEmpty(downloadUrl))
            {
                Helpers.ToastHelper.Show("服务端未配置下载地址", false);
                return false;
            }
            await DownloadAndApplyAsync(downloadUrl, canPatch);
            return true;
        }
        catch (Exception ex)
        {
            Helpers.ToastHelper.Show("检查更新失败: " + ex.Message, false);
            return false;
        }
    }

    private static bool TryParseVersion(string v, out Version ver)
    {
        ver = new Version(0, 0, 0);
        try
        {
            // A leading v is stripped and a two-part string is padded, so "v2.1" becomes 2.1.0;
            // without the padding, Version 2.1 would compare lower than 2.1.0.
            v = v.Trim().TrimStart('v', 'V');
            if (v.Split('.').Length == 2) v += ".0";
            return Version.TryParse(v, out ver!);
        }
        catch { return false; }
    }

    private static async Task DownloadAndApplyAsync(string url, bool isPatch = false)
    {
        string tmpDir = Path.Combine(Path.GetTempPath(), "4KWallpaperUpdate");
        try
        {
            // The fixed folder is wiped first so leftovers from an earlier run are not copied into
            // the app; a failed delete is ignored.
            if (Directory.Exists(tmpDir)) try { Directory.Delete(tmpDir, true); } catch { }
            Directory.CreateDirectory(tmpDir);

            string zipPath = Path.Combine(tmpDir, isPatch ? "patch.zip" : "update.zip");
            var progressWin = new Views.DownloadProgressWindow(isPatch ? "正在下载增量更新包..." : "正在下载更新包...");
            progressWin.Show();
            try
            {
                // finally closes the progress window even when the download throws; the exception
                // then reaches the catch below.
                await WallpaperHelper.SaveImageFromUrlAsync(url, zipPath, p =>
                    progressWin.Report(p, isPatch ? "下载增量更新中..." : "下载更新中..."));
            }
            finally { progressWin.Close(); }

            string extractDir = Path.Combine(tmpDir, "files");
            ZipFile.ExtractToDirectory(zipPath, extractDir, Encoding.UTF8);

            // 若解压出来只有一层嵌套目录，自动进一层
            string root = extractDir;
            // Descends while a folder holds exactly one subfolder and no files, so a zip whose
            // content sits under app/v2/ yields the root files/app/v2.
            while (true)
            {
                var subdirs = Directory.GetDirectories(root);
                var files = Directory.GetFiles(root);
                if (subdirs.Length == 1 && files.Length == 0)
                    root = subdirs[0];
                else
                    break;
            }

            string appDir   = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            string exePath  = Process.GetCurrentProcess().MainModule?.FileName
                              ?? Path.Combine(appDir, "4K壁纸.exe");
            string logPath  = Path.Combine(Path.GetTempPath(), "4KWallpaperUpdate.log");
            string cmdPath  = Path.Combine(Path.GetTempPath(), "4KWallpaperUpdate.cmd"); // 放在 tmpDir 外：脚本会删除 tmpDir

            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // ping sends three echoes about a second apart, giving the exiting app roughly two
            // seconds before any file is touched.
            sb.AppendLine("ping -n 3 127.0.0.1 >nul");                                      // 等待主进程完全退出

            string mode;
            if (isPatch)
            {
                // ── 增量：读 patch.json，先删后覆盖 ──
                mode = "patch";
                string patchJson = Path.Combine(root, "patch.json");
                string[] toDelete = Array.Empty<string>();
                if (File.Exists(patchJson))
                {
                    var meta = JObject.Parse(File.ReadAllText(patchJson));
                    toDelete = meta["delete"]?.ToObject<string[]>() ?? Array.Empty<string>();
                }
                foreach (var rel in toDelete)
                {
                    // Each listed path is made relative to the app folder. Entries that are empty,
                    // rooted, contain "..", or contain characters cmd treats specially are
                    // skipped, because the path is pasted into a script line.
                    string relPath = rel.Replace('/', '\\').Trim();
                    if (relPath.Length == 0 || relPath.Contains("..") || Path.IsPathRooted(relPath)) continue;
                    if (relPath.IndexOfAny("\"&|<>^%".ToCharArray()) >= 0) continue;
                    string rp = Path.Combine(appDir, relPath);
                    sb.AppendLine($"if exist \"{rp}\" (del /f /q \"{rp}\" & echo deleted {relPath} >> \"{logPath}\")");
                }
                sb.AppendLine($"echo patch xcopy {root} -> {appDir} >> \"{logPath}\"");
                // xcopy /e copies subfolders, empty ones included, /y overwrites without asking,
                // and /i treats the target as a folder; its output and exit level go to the log.
                sb.AppendLine($"xcopy /e /y /i \"{root}\" \"{appDir}\" >> \"{logPath}\" 2>&1");
                sb.AppendLine($"echo xcopy exit=%errorlevel% >> \"{logPath}\"");
                sb.AppendLine($"rd /s /q \"{tmpDir}\"");
                sb.AppendLine($"start \"\" \"{exePath}\"");
            }
            else
            {
                // ── 全量：检测压缩包结构 ──
                var allExes = Directory.GetFiles(root, "*.exe", SearchOption.AllDirectories);
                // A full zip counts as portable when any exe in it has the app's own file name.
                // Otherwise the first other exe is taken as an installer, and a zip with no exe at
                // all cancels the update.
                string? greenExe = allExes.FirstOrDefault(f =>
                    Path.GetFileName(f).Equals("4K壁纸.exe", StringComparison.OrdinalIgnoreCase));
                string? setupExe = allExes.FirstOrDefault(f =>
                    !Path.GetFileName(f).Equals("4K壁纸.exe", StringComparison.OrdinalIgnoreCase));
                bool isGreen = greenExe != null;
                mode = isGreen ? "green" : "installer";
                App.Log($"UpdateService: mode={mode}, root={root}, exeCount={allExes.Length}");

                if (!isGreen && setupExe == null)
                {
                    ToastHelper.Show("更新包内容无效（未找到可执行文件），已取消更新", false);
                    return;
                }

                if (isGreen)
                {
                    sb.AppendLine($"echo xcopy {root} -> {appDir} >> \"{logPath}\"");
                    sb.AppendLine($"xcopy /e /y /i \"{root}\" \"{appDir}\" >> \"{logPath}\" 2>&1");
                    sb.AppendLine($"echo xcopy exit=%errorlevel% >> \"{logPath}\"");
                    sb.AppendLine($"rd /s /q \"{tmpDir}\"");
                    sb.AppendLine($"start \"\" \"{exePath}\"");
                }
                else
                {
                    // In installer mode the script only launches the setup program with the
                    // extracted folder as its working directory; it neither copies files nor
                    // restarts the app.
                    sb.AppendLine($"if exist \"{setupExe}\" (start \"\" /D \"{root}\" \"{setupExe}\") else (echo installer missing: {setupExe} >> \"{logPath}\")");
                }
            }

            // The start line is prepended only here because mode is set inside the branches above;
            // the final del "%~f0" removes the script file itself.
            sb.Insert(0, $"echo [%date% %time%] updater start, mode={mode} >> \"{logPath}\"{Environment.NewLine}");
            sb.AppendLine($"echo [%date% %time%] updater done >> \"{logPath}\"");
            sb.AppendLine("del \"%~f0\"");
            // Code page 936 is used for the script text so that the non-ASCII folder and file
            // names are written in that encoding rather than UTF-8.
            File.WriteAllText(cmdPath, sb.ToString(), Encoding.GetEncoding(936));
            string cmdContent = sb.ToString();
            App.Log($"UpdateService: updater script={cmdPath}, length={cmdContent.Length}{Environment.NewLine}{cmdContent}");

            // The extra pair of quotes survives cmd's /c quote stripping, so a script path with
            // spaces still runs.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"\"" + cmdPath + "\"\"",
                CreateNoWindow = true,
                UseShellExecute = false
            });

            ToastHelper.Show(mode == "installer" ? "更新包就绪，即将启动安装程序" : "更新包就绪，程序将自动重启", true);
            // The short delay leaves the toast visible; Shutdown then releases the app's files
            // before the script's ping wait ends.
            await Task.Delay(800);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            ToastHelper.Show("更新失败: " + ex.Message, false);
            App.Log($"UpdateService error: {ex}");
        }
    }
}
