/*
 * Tracks which wallpaper file URLs count as purchased, in a static set shared by all page
 * instances and mirrored in a JSON array file beside the executable. The set is reloaded from that
 * file whenever a query finds it empty, and the file is rewritten whenever a URL is newly added.
 * The other helpers look up a cover URL by scanning the server's wallpaper lists, check carousel
 * membership through the server, choose the download directory and build absolute file URLs from
 * stored paths.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using _4KWallpaper.Services;
using _4KWallpaper.Helpers;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace _4KWallpaper.Views;

public partial class UserCenterPage : Page
{
    // ===== 已购买壁纸 URL 持久化缓存 =====
    private static HashSet<string> _purchasedUrls = new();

    /// <summary>通过 wallpaper_id 或 file_url 从壁纸列表 API 中查找对应的 cover_url</summary>
    private static async Task<string> ResolveCoverUrlAsync(int wallpaperId, string fileUrl = "")
    {
        // The id pass checks dynamic then static lists of up to 200 entries each and returns the
        // first non-empty cover; any exception is logged and the result is "".
        try
        {
            // 遍历动态和静态分类
            if (wallpaperId > 0)
            {
                foreach (var cat in new[] { "dynamic", "static" })
                {
                    var resp = await ApiService.GetAsync("wallpapers",
                        new Dictionary<string, string>
                        {
                            ["category"] = cat,
                            ["size"] = "200",
                            ["subcategory"] = "所有"
                        });
                    if (resp["code"]?.Value<int>() == 0)
                    {
                        var items = resp["data"]?["list"] as JArray;
                        if (items != null)
                        {
                            foreach (var item in items)
                            {
                                if (item["id"]?.Value<int>() == wallpaperId)
                                {
                                    var cover = item["cover_url"]?.ToString() ?? "";
                                    if (!string.IsNullOrEmpty(cover)) return cover;
                                    // This leaves only the current category's loop, so an id match
                                    // with an empty cover still lets the next category be fetched.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // fallback: 按 file_url 匹配
            if (!string.IsNullOrEmpty(fileUrl))
            {
                // This pass fetches both lists again and matches on the exact file URL; it is
                // reached when the id pass found no cover, including whenever wallpaperId is 0 or
                // less.
                foreach (var cat in new[] { "dynamic", "static" })
                {
                    var resp = await ApiService.GetAsync("wallpapers",
                        new Dictionary<string, string>
                        {
                            ["category"] = cat,
                            ["size"] = "200",
                            ["subcategory"] = "所有"
                        });
                    if (resp["code"]?.Value<int>() == 0)
                    {
                        var items = resp["data"]?["list"] as JArray;
                        if (items != null)
                        {
                            foreach (var item in items)
                            {
                                if (item["file_url"]?.ToString() == fileUrl)
                                {
                                    var cover = item["cover_url"]?.ToString() ?? "";
                                    if (!string.IsNullOrEmpty(cover)) return cover;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            App.Log($"ResolveCoverUrlAsync error: {ex.Message}");
        }
        return "";
    }

    private static string PurchasedFilePath =>
        System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "purchased_wallpapers.json");

    /// <summary>启动时从 purchased_wallpapers.json 加载已购买的文件 URL 到内存缓存</summary>
    public static void LoadPurchasedUrls()
    {
        try
        {
            if (!System.IO.File.Exists(PurchasedFilePath)) return;
            var json = System.IO.File.ReadAllText(PurchasedFilePath);
            if (string.IsNullOrWhiteSpace(json)) return;
            var arr = JArray.Parse(json);
            // The set is cleared only after parsing succeeds, so a missing, blank or unparsable
            // file leaves the current contents untouched.
            _purchasedUrls.Clear();
            foreach (var item in arr)
            {
                var url = item?.ToString() ?? "";
                if (!string.IsNullOrEmpty(url)) _purchasedUrls.Add(url);
            }
        }
        catch (Exception ex)
        {
            App.Log($"LoadPurchasedUrls error: {ex.Message}");
        }
    }

    /// <summary>将缓存写入 purchased_wallpapers.json</summary>
    private static void SavePurchasedUrls()
    {
        try
        {
            // The whole set is written as a JSON array, replacing the file; a failed write is only
            // logged, and the URL stays in memory.
            var arr = new JArray(_purchasedUrls.Select(u => (JToken)u));
            System.IO.File.WriteAllText(PurchasedFilePath, arr.ToString());
        }
        catch (Exception ex)
        {
            App.Log($"SavePurchasedUrls error: {ex.Message}");
        }
    }

    /// <summary>跨页面：通过服务器获取轮播列表并检查壁纸是否在其中，返回 true 表示已在列表中</summary>
    public static async Task<bool> CheckWallpaperInCarousel(int listId, int wallpaperId)
    {
        try
        {
            var data = await ApiService.GetAsync("my_carousel",
                new Dictionary<string, string> { ["list_id"] = listId.ToString() });
            if (data["code"]?.Value<int>() == 0)
            {
                var items = data["data"]?["list"] as JArray;
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        // wallpaper_id is preferred over id, and an entry with neither counts as
                        // 0.
                        var itemId = item["wallpaper_id"]?.Value<int>() ?? item["id"]?.Value<int>() ?? 0;
                        if (itemId == wallpaperId) return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            App.Log($"CheckWallpaperInCarousel error: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// 读取 settings.txt 中的下载路径，不存在则返回 Wallpapers 目录
    /// </summary>
    internal static string GetSaveDir()
    {
        // When settings.txt exists, its trimmed text is returned as the directory without checking
        // or creating it; only the Wallpapers fallback is created.
        var settingsFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.txt");
        if (System.IO.File.Exists(settingsFile))
        {
            return System.IO.File.ReadAllText(settingsFile).Trim();
        }
        var dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wallpapers");
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }

    private static bool IsPurchased(string fileUrl)
    {
        // An empty set triggers a reread of the file, so while nothing is purchased every query
        // reads the file again.
        if (_purchasedUrls.Count == 0) LoadPurchasedUrls();
        return _purchasedUrls.Contains(fileUrl);
    }

    private static void MarkPurchased(string fileUrl)
    {
        // HashSet.Add returns false for a URL already present, so the file is rewritten only for
        // new URLs.
        if (_purchasedUrls.Add(fileUrl))
            SavePurchasedUrls();
    }

    /// <summary>公开方法：其他页面可查询或标记壁纸已购买</summary>
    public static bool IsPurchasedStatic(string fileUrl)
    {
        if (_purchasedUrls.Count == 0) LoadPurchasedUrls();
        return _purchasedUrls.Contains(fileUrl);
    }

    public static void MarkPurchasedStatic(string fileUrl)
    {
        if (_purchasedUrls.Add(fileUrl))
            SavePurchasedUrls();
    }

    /// <summary>拼接文件 URL：以 ../ 开头的路径去掉 .. 后接在站点地址后，
    /// 其他路径接在 /uploads/ 之后</summary>
    private static string BuildFileUrl(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // For example, "../uploads/a.jpg" drops the two dots and keeps the slash, giving SiteUrl +
        // "/uploads/a.jpg", while "a.jpg" gives SiteUrl + "/uploads/a.jpg" through the other
        // branch.
        if (path.StartsWith("../"))
        {
            return $"{ApiService.SiteUrl}{path[2..]}"; // 去掉 ..
        }
        return $"{ApiService.SiteUrl}/uploads/{path}";
    }
}
