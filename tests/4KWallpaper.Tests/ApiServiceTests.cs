/*
 * Tests ApiService and UserService against a local FakeSite. Each test points the static SiteUrl
 * at that site and clears the static Token, makes calls, then checks the recorded request's
 * method, raw URL, bearer header and body encoding. SiteUrl and Token are shared static state, so
 * the assembly attribute turns off parallel test runs; otherwise one test could redirect or
 * re-authorize another's requests. xUnit builds a new instance for each test, so every test gets
 * its own site, and Dispose shuts it down.
 */
using System.Text;
using System.Web;
using _4KWallpaper.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _4KWallpaper.Tests;

public class ApiServiceTests : IDisposable
{
    /// <summary>
    /// A new listener on a fresh port for each test instance, so recorded requests never mix
    /// between tests.
    /// </summary>
    private readonly FakeSite _site = new();

    public ApiServiceTests()
    {
        ApiService.SiteUrl = _site.Url;
        // Starting with no token lets a test assert that the first call carries no Authorization
        // header.
        ApiService.Token = null;
    }

    public void Dispose()
    {
        // Cleared again so a token set inside a test does not reach whatever runs next.
        ApiService.Token = null;
        _site.Dispose();
    }

    [Fact]
    public async Task PostAsync_SendsFormToAction_WithBearerTokenOnlyOnceSet()
    {
        // The non-ASCII name and the '&' and '=' in the password show the form is escaped;
        // unescaped, "p&w=1" would parse as two fields.
        var fields = new Dictionary<string, string> { ["account"] = "小明", ["password"] = "p&w=1" };

        var result = await ApiService.PostAsync("login", fields);

        Assert.Equal(0, (int)result["code"]!);
        Assert.Equal("POST", _site.Last.Method);
        Assert.Equal("/api.php?action=login", _site.Last.RawUrl);
        Assert.Null(_site.Last.Authorization);
        var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(_site.Last.Body));
        Assert.Equal("小明", form["account"]);
        Assert.Equal("p&w=1", form["password"]);

        ApiService.Token = "abc123";
        await ApiService.PostAsync("spend", new Dictionary<string, string> { ["amount"] = "10" });

        Assert.Equal("/api.php?action=spend", _site.Last.RawUrl);
        Assert.Equal("Bearer abc123", _site.Last.Authorization);
    }

    [Fact]
    public async Task GetAsync_EscapesQueryValues_AndAddsNothingWithoutQuery()
    {
        ApiService.Token = "t";
        await ApiService.GetAsync("wallpapers", new Dictionary<string, string> { ["category"] = "a&b=c d", ["subcategory"] = "所有" });

        Assert.Equal("GET", _site.Last.Method);
        // Expected escaping: '&' as %26, '=' as %3D, space as %20 rather than '+', and the Chinese
        // text as its UTF-8 bytes percent-encoded.
        Assert.Equal("/api.php?action=wallpapers&category=a%26b%3Dc%20d&subcategory=%E6%89%80%E6%9C%89", _site.Last.RawUrl);
        Assert.Equal("Bearer t", _site.Last.Authorization);

        // With no query dictionary, only the action parameter should appear.
        await ApiService.GetAsync("profile");

        Assert.Equal("/api.php?action=profile", _site.Last.RawUrl);
    }

    [Fact]
    public async Task NonJsonBody_ComesBackAsCodeOne_WithLengthAndCutRaw()
    {
        // The body is 6 + 300 = 306 characters, which is why the message must mention 306 and raw
        // must hold only the first 200.
        _site.Reply = "<html>" + new string('x', 300);

        var result = await ApiService.GetAsync("profile");

        Assert.Equal(1, (int)result["code"]!);
        Assert.Contains("306", (string)result["msg"]!);
        Assert.Equal(_site.Reply[..200], (string)result["raw"]!);

        // An empty reply is also treated as non-JSON, with a fixed placeholder in raw.
        _site.Reply = "";
        result = await ApiService.PostAsync("login", new Dictionary<string, string>());

        Assert.Equal(1, (int)result["code"]!);
        Assert.Equal("(空响应)", (string)result["raw"]!);
    }

    private sealed class ProgressLog : IProgress<double>
    {
        public List<double> Values { get; } = new();
        /// <summary>
        /// Locked because Report may be called from threads other than the test's.
        /// </summary>
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task UploadAsync_SendsFieldsAndFiles_AndReportsProgressTo100()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var cover = Path.Combine(dir.FullName, "cover.jpg");
            var video = Path.Combine(dir.FullName, "clip.mp4");
            // Different sizes for the two files let each part's byte count be checked on its own.
            File.WriteAllBytes(cover, Enumerable.Repeat((byte)'c', 1000).ToArray());
            File.WriteAllBytes(video, Enumerable.Repeat((byte)'v', 200_000).ToArray());
            ApiService.Token = "tok";
            var progress = new ProgressLog();

            var result = await ApiService.UploadAsync("upload_wallpaper",
                new Dictionary<string, string> { ["title"] = "海边", ["category"] = "dynamic" }, progress,
                ("cover", cover, "image/jpeg"), ("file", video, "video/mp4"));

            Assert.Equal(0, (int)result["code"]!);
            var req = _site.Last;
            Assert.Equal("/api.php?action=upload_wallpaper", req.RawUrl);
            Assert.Equal("Bearer tok", req.Authorization);
            Assert.StartsWith("multipart/form-data", req.ContentType);
            var parts = Multipart(req);
            Assert.Equal("海边", parts["title"].Body);
            Assert.Equal("dynamic", parts["category"].Body);
            Assert.Contains("filename=cover.jpg", parts["cover"].Headers);
            Assert.Contains("Content-Type: image/jpeg", parts["cover"].Headers);
            Assert.Equal(1000, parts["cover"].Body.Length);
            Assert.Contains("filename=clip.mp4", parts["file"].Headers);
            Assert.Contains("Content-Type: video/mp4", parts["file"].Headers);
            Assert.Equal(200_000, parts["file"].Body.Length);
            Assert.NotEmpty(progress.Values);
            // The largest progress value must equal 100 to within three decimal places.
            Assert.Equal(100, progress.Values.Max(), 3);
            // The files are released once the upload returns, so both open exclusively.
            File.Open(cover, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            File.Open(video, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
        finally { dir.Delete(true); }
    }

    /// <summary>Splits a multipart body into its parts, keyed by field name.</summary>
    private static Dictionary<string, (string Headers, string Body)> Multipart(FakeSite.Request req)
    {
        // The boundary comes from the Content-Type header, with any surrounding quotes removed.
        var boundary = req.ContentType!.Split("boundary=")[1].Trim('"');
        var text = Encoding.UTF8.GetString(req.Body);
        var parts = new Dictionary<string, (string, string)>();
        // Splitting on "--boundary" leaves an empty preamble first and the closing "--" tail last;
        // skipping both leaves one chunk per part.
        foreach (var chunk in text.Split("--" + boundary).Skip(1).SkipLast(1))
        {
            var split = chunk.IndexOf("\r\n\r\n");
            var headers = chunk[..split];
            // Takes the text after the first "name=" up to ';' or CR, so for name="cover";
            // filename=cover.jpg it yields cover; this assumes name comes before filename.
            var name = headers.Split("name=")[1].Split(';', '\r')[0].Trim('"');
            // Skips the four-character blank line and drops the CRLF that precedes the next
            // delimiter; the test files are ASCII bytes, so UTF-8 text length equals byte length.
            parts[name] = (headers, chunk[(split + 4)..^2]);
        }
        return parts;
    }

    [Fact]
    public async Task RefreshProfile_MapsProfile_AndGivesNullOnError()
    {
        // A success reply whose data object should map onto the profile's fields.
        _site.Reply = "{\"code\":0,\"data\":{\"id\":7,\"username\":\"alice\",\"email\":\"a@b.c\",\"kc\":12.5}}";

        var profile = await UserService.RefreshProfile();

        Assert.Equal("/api.php?action=profile", _site.Last.RawUrl);
        Assert.NotNull(profile);
        Assert.Equal(7, profile!.Id);
        Assert.Equal("alice", profile.Username);
        Assert.Equal("a@b.c", profile.Email);
        Assert.Equal(12.5, profile.Kc);

        // A nonzero code should produce null rather than a profile.
        _site.Reply = "{\"code\":1,\"msg\":\"未登录\"}";
        Assert.Null(await UserService.RefreshProfile());
    }
}
