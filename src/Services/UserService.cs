using Newtonsoft.Json.Linq;

namespace _4KWallpaper.Services;

public static class UserService
{
    /// <summary>
    /// 从服务器重新获取用户信息和K币；code 非 0 时返回 null
    /// </summary>
    public static async Task<UserProfile?> RefreshProfile()
    {
        var data = await ApiService.GetAsync("profile");
        if (data["code"]?.Value<int>() != 0) return null;
        return new UserProfile
        {
            Id = data["data"]?["id"]?.Value<int>() ?? 0,
            Username = data["data"]?["username"]?.ToString() ?? "",
            Email = data["data"]?["email"]?.ToString() ?? "",
            Kc = data["data"]?["kc"]?.Value<double>() ?? 0
        };
    }
}
