/*
 * Serves HTTP on a free loopback port. A background loop records every request in arrival order
 * and answers each one with whatever Reply holds at that moment. Tests can therefore change Reply
 * between calls and read Last afterward. Requests is locked on both sides because the loop runs on
 * the thread pool while tests read it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace _4KWallpaper.Tests;

/// <summary>
/// A listener on 127.0.0.1 that records each request and answers the body it is given.
/// </summary>
public sealed class FakeSite : IDisposable
{
    public sealed record Request(string Method, string RawUrl, string? Authorization, string? ContentType, byte[] Body);

    private readonly HttpListener _listener = new();
    public string Url { get; }
    public string Reply { get; set; } = "{\"code\":0,\"msg\":\"ok\"}";
    public List<Request> Requests { get; } = new();

    public FakeSite()
    {
        // Port 0 makes the OS pick a free port; the probe is stopped so HttpListener can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // Started without awaiting so the constructor returns while the loop keeps serving.
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            using var body = new MemoryStream();
            // The whole body is copied before replying, so each record holds the complete upload.
            await ctx.Request.InputStream.CopyToAsync(body);
            lock (Requests)
                Requests.Add(new Request(ctx.Request.HttpMethod, ctx.Request.RawUrl ?? "", ctx.Request.Headers["Authorization"], ctx.Request.ContentType, body.ToArray()));
            var bytes = Encoding.UTF8.GetBytes(Reply);
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// Throws if no request has been received yet.
    /// </summary>
    public Request Last { get { lock (Requests) return Requests[^1]; } }

    public void Dispose() => _listener.Close();
}
