// 壁纸站点服务端的替身（stand-in）：本机运行客户端用，不是站点的真实服务端。
// 回答客户端调用的 api.php?action=...，并在 /uploads/ 下提供文件。状态只在内存中，启动时从 seed.json 载入；
// 种子壁纸和登录背景是启动时写出的空白占位图，上传的文件存放在临时目录。
// 发邮件的替身：验证码打印在控制台。支付的替身：没有支付通道，订单始终未支付。
// 启动：dotnet run --project stubs/WallpaperSite -- --urls http://127.0.0.1:5080
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

// Every api.php request is answered under a lock on site, so no two requests change the in-memory
// state at once. The actions in the first switch need no login. Every later action needs an
// "Authorization: Bearer" header carrying a token that login issued. Those tokens are kept only in
// the tokens dictionary, so they are lost when the process ends.
var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, IncludeFields = true };
var site = JsonSerializer.Deserialize<Site>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), json)!;
var tokens = new Dictionary<string, User>();
var codes = new Dictionary<string, string>();   // "类型:邮箱" → 验证码
var orders = new Dictionary<string, string>();  // 订单号 → 用户名
var nextId = 1000;

var uploads = Directory.CreateTempSubdirectory("wallpaper-site-").FullName;
foreach (var path in site.Wallpapers.SelectMany(w => new[] { w.FilePath, w.CoverPath }).Append((string)site.Config["login_bg"]!))
    File.WriteAllBytes(Path.Combine(uploads, path), BlankBmp());

var app = WebApplication.CreateBuilder(args).Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(uploads), RequestPath = "/uploads", ServeUnknownFileTypes = true });
app.Map("/api.php", async (HttpContext ctx) =>
{
    var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
    lock (site) return Handle(ctx, form);
});
app.Run();

IResult Handle(HttpContext ctx, IFormCollection? form)
{
    string P(string key) => form?[key].FirstOrDefault() ?? ctx.Request.Query[key].FirstOrDefault() ?? "";
    string Url(string path) => path == "" ? "" : $"{ctx.Request.Scheme}://{ctx.Request.Host}/uploads/{path}";
    IResult Ok(object? data, string msg = "成功") => Results.Json(new { code = 0, msg, data }, json);
    IResult Fail(string msg) => Results.Json(new { code = 1, msg }, json);
    string Save(IFormFile? file)
    {
        if (file == null) return "";
        var name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName);
        using var stream = File.Create(Path.Combine(uploads, name));
        file.CopyTo(stream);
        return name;
    }
    bool TakeCode(string type, string email, string code) =>
        code != "" && codes.TryGetValue(type + ":" + email, out var sent) && sent == code && codes.Remove(type + ":" + email);
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var action = ctx.Request.Query["action"].ToString();

    switch (action)
    {
        case "announcement":
            return Ok(new { list = site.Announcements.Where(a => a.Type == P("type")).Select(a => new { a.Content }) });
        case "get_config":
            var config = site.Config.DeepClone().AsObject();
            config["login_bg"] = Url((string)site.Config["login_bg"]!);
            return Ok(config);
        case "check_update":
            return Ok(site.Update);
        case "send_code":
        {
            string email = P("email"), type = P("type");
            if (!email.Contains('@') || type is not ("register" or "reset")) return Fail("参数错误");
            bool known = site.Users.Any(u => u.Email == email);
            if (type == "register" && known) return Fail("该邮箱已注册");
            if (type == "reset" && !known) return Fail("该邮箱未注册");
            var code = Random.Shared.Next(1000000).ToString("D6");
            codes[type + ":" + email] = code;
            Console.WriteLine($"[邮件] 发给 {email} 的 {type} 验证码：{code}");
            return Ok(null, "验证码已发送");
        }
        case "register":
        {
            string name = P("username"), email = P("email");
            if (name == "" || P("password") == "" || !email.Contains('@')) return Fail("请填写用户名、邮箱和密码");
            if (site.Users.Any(u => u.Username == name || u.Email == email)) return Fail("用户名或邮箱已存在");
            if (!TakeCode("register", email, P("code"))) return Fail("验证码错误");
            site.Users.Add(new User { Id = ++nextId, Username = name, Email = email, Password = P("password") });
            return Ok(null, "注册成功");
        }
        case "reset_password":
        {
            var user = site.Users.Find(u => u.Email == P("email"));
            if (user == null || P("password") == "") return Fail("请填写已注册的邮箱和新密码");
            if (!TakeCode("reset", user.Email, P("code"))) return Fail("验证码错误");
            user.Password = P("password");
            return Ok(null, "密码已重置");
        }
        case "login":
        {
            var user = site.Users.Find(u => (u.Username == P("account") || u.Email == P("account")) && u.Password == P("password"));
            if (user == null) return Fail("账号或密码错误");
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = user;
            return Ok(new { token, login_gift = 0, is_member = 0, member_expire = 0 }, "登录成功");
        }
        case "wallpapers":
        {
            string sub = P("subcategory");
            int size = int.TryParse(P("size"), out var n) ? n : 20;
            return Ok(new
            {
                list = site.Wallpapers.Where(w => w.Status == "approved" && w.Category == P("category") && (sub is "" or "所有" || w.Subcategory == sub))
                    .Take(size).Select(w => new { w.Id, w.Username, w.Title, w.Resolution, w.Category, w.Subcategory, cover_url = Url(w.CoverPath), file_url = Url(w.FilePath) })
            });
        }
    }

    var auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth[7..], out var me)) return Fail("请先登录");
    switch (action)
    {
        case "profile":
            return Ok(new { me.Id, me.Username, me.Email, me.Kc });
        case "upload_wallpaper":
        {
            var file = form?.Files["file"];
            var cover = form?.Files["cover"];
            if (file == null || cover == null || P("title") == "" || P("category") is not ("dynamic" or "static")) return Fail("请填写标题、分类并提供封面和文件");
            site.Wallpapers.Add(new Wallpaper
            {
                Id = ++nextId, Username = me.Username, Title = P("title"), Category = P("category"), Subcategory = P("subcategory"), Resolution = P("resolution"),
                Status = "pending", FilePath = Save(file), CoverPath = Save(cover), PreviewPath = Save(form!.Files["preview"])
            });
            return Ok(null, "上传成功，等待审核");
        }
        case "my_uploads":
            return Ok(new { list = site.Wallpapers.Where(w => w.Username == me.Username).Select(w => new { w.Id, w.Title, w.Category, w.Subcategory, w.Resolution, w.Status, w.FilePath, w.CoverPath, w.PreviewPath }) });
        case "spend":
        {
            if (!double.TryParse(P("amount"), out var amount) || amount <= 0) return Fail("扣费金额错误");
            if (me.Kc < amount) return Fail("K币余额不足，请充值");
            me.Kc -= amount;
            site.Payments.Add(new Payment { Username = me.Username, Category = "spend", Type = P("action"), Kc = amount, Time = now });
            var wallpaper = site.Wallpapers.Find(w => w.Id.ToString() == P("wallpaper_id"));
            if (wallpaper != null && !site.Purchases.Any(p => p.Username == me.Username && p.WallpaperId == wallpaper.Id))
                site.Purchases.Add(new Purchase { Username = me.Username, WallpaperId = wallpaper.Id });
            return Ok(new { remaining = me.Kc }, "扣费成功");
        }
        case "my_exchanges":
            return Ok(new
            {
                list = site.Purchases.Where(p => p.Username == me.Username).Join(site.Wallpapers, p => p.WallpaperId, w => w.Id,
                    (p, w) => new { wallpaper_id = w.Id, w.Title, w.CoverPath, w.FilePath, preview_url = Url(w.PreviewPath), is_deleted = 0 })
            });
        case "my_payments":
            return Ok(new { list = site.Payments.Where(p => p.Username == me.Username).Select(p => new { p.Category, p.Type, p.Kc, p.Time }) });
        case "carousel_lists" when HttpMethods.IsPost(ctx.Request.Method):
        {
            var name = P("name").Trim();
            if (name == "") return Fail("列表名称不能为空");
            var list = new CarouselList { Id = ++nextId, Username = me.Username, Name = name };
            site.CarouselLists.Add(list);
            return Ok(new { list.Id }, "创建成功");
        }
        case "carousel_lists":
            return Ok(new { list = site.CarouselLists.Where(l => l.Username == me.Username).Select(l => new { l.Id, l.Name, count = site.Carousel.Count(c => c.ListId == l.Id) }) });
        case "delete_carousel_list":
        {
            var list = site.CarouselLists.Find(l => l.Username == me.Username && l.Id.ToString() == P("list_id"));
            if (list == null) return Fail("轮播列表不存在");
            site.CarouselLists.Remove(list);
            site.Carousel.RemoveAll(c => c.ListId == list.Id);
            return Ok(null, "已删除");
        }
        case "my_carousel":
        {
            var lists = site.CarouselLists.Where(l => l.Username == me.Username && (P("list_id") == "" || l.Id.ToString() == P("list_id"))).Select(l => l.Id).ToList();
            return Ok(new
            {
                list = site.Carousel.Where(c => lists.Contains(c.ListId)).Join(site.Wallpapers, c => c.WallpaperId, w => w.Id,
                    (c, w) => new { c.Id, wallpaper_id = w.Id, w.Title, path = w.FilePath, w.CoverPath, preview_url = Url(w.PreviewPath), w.Username })
            });
        }
        case "add_carousel":
        {
            var list = site.CarouselLists.Find(l => l.Username == me.Username && l.Id.ToString() == P("list_id"));
            var wallpaper = site.Wallpapers.Find(w => w.Id.ToString() == P("wallpaper_id"));
            if (list == null || wallpaper == null) return Fail("轮播列表或壁纸不存在");
            if (site.Carousel.Any(c => c.ListId == list.Id && c.WallpaperId == wallpaper.Id)) return Fail("该轮播列表中已存在此壁纸");
            site.Carousel.Add(new CarouselEntry { Id = ++nextId, ListId = list.Id, WallpaperId = wallpaper.Id });
            return Ok(null, "已加入轮播");
        }
        case "remove_carousel":
        {
            var mine = site.CarouselLists.Where(l => l.Username == me.Username).Select(l => l.Id).ToList();
            return site.Carousel.RemoveAll(c => mine.Contains(c.ListId) && c.Id.ToString() == P("id")) > 0 ? Ok(null, "已移除") : Fail("轮播条目不存在");
        }
        case "review_notifications":
            return Ok(new { list = site.Notices.Where(n => n.Username == me.Username).Select(n => new { n.Id, n.Title, n.Status, n.RejectReason, n.Category, n.Subcategory, n.NotifyRead, n.UploadTime }) });
        case "mark_review_read":
            foreach (var notice in site.Notices.Where(n => n.Username == me.Username && (P("id") == "" || n.Id.ToString() == P("id"))))
                notice.NotifyRead = 1;
            return Ok(null, "已标记已读");
        case "delete_review_notification":
            return site.Notices.RemoveAll(n => n.Username == me.Username && n.Id.ToString() == P("id")) > 0 ? Ok(null, "已删除") : Fail("通知不存在");
        case "create_kc_order":
        {
            if (!double.TryParse(P("kc"), out var kc) || kc <= 0) return Fail("K币数量错误");
            var tradeNo = $"KC{DateTime.Now:yyyyMMddHHmmss}{Random.Shared.Next(1000, 10000)}";
            orders[tradeNo] = me.Username;
            return Ok(new { trade_no = tradeNo, amount = Math.Round(kc / (double)site.Config["rmb_per_kc"]!, 2) }, "订单已创建");
        }
        case "get_pay_qr":
            return Fail("本地替身站点没有支付通道");
        case "check_payment":
            return orders.TryGetValue(P("trade_no"), out var owner) && owner == me.Username ? Ok(new { status = "unpaid" }) : Fail("订单不存在");
    }
    return Fail("未知操作");
}

// 空白占位图：64x36 的 24 位 BMP，全黑（6966 字节，客户端把 512 字节以下的文件当作缺失）
static byte[] BlankBmp()
{
    const int width = 64, height = 36, size = 54 + width * 3 * height;
    var bytes = new byte[size];
    "BM"u8.CopyTo(bytes);
    BitConverter.GetBytes(size).CopyTo(bytes, 2);
    BitConverter.GetBytes(54).CopyTo(bytes, 10);
    BitConverter.GetBytes(40).CopyTo(bytes, 14);
    BitConverter.GetBytes(width).CopyTo(bytes, 18);
    BitConverter.GetBytes(height).CopyTo(bytes, 22);
    BitConverter.GetBytes((short)1).CopyTo(bytes, 26);
    BitConverter.GetBytes((short)24).CopyTo(bytes, 28);
    return bytes;
}

class Site
{
    public List<User> Users = new();
    public List<Wallpaper> Wallpapers = new();
    public List<Announcement> Announcements = new();
    public JsonObject Config = new();
    public List<Notice> Notices = new();
    public JsonObject Update = new();
    public List<Payment> Payments = new();
    public List<Purchase> Purchases = new();
    public List<CarouselList> CarouselLists = new();
    public List<CarouselEntry> Carousel = new();
}
class User { public int Id; public string Username = "", Email = "", Password = ""; public double Kc; }
class Wallpaper { public int Id; public string Username = "", Title = "", Category = "", Subcategory = "", Resolution = "", Status = "", FilePath = "", CoverPath = "", PreviewPath = ""; }
class Announcement { public string Type = "", Content = ""; }
class Notice { public int Id; public string Username = "", Title = "", Status = "", RejectReason = "", Category = "", Subcategory = ""; public int NotifyRead; public long UploadTime; }
class Payment { public string Username = "", Category = "", Type = ""; public double Kc; public long Time; }
class Purchase { public string Username = ""; public int WallpaperId; }
class CarouselList { public int Id; public string Username = "", Name = ""; }
class CarouselEntry { public int Id, ListId, WallpaperId; }
