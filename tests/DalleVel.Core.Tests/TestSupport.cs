using System.Net;
using System.Net.Sockets;
using DalleVel.Core.Checks;
using DalleVel.Core.Models;
using StbImageWriteSharp;

namespace DalleVel.Core.Tests;

/// <summary>Helpers shared by the tests: temporary folders, PNG files, a local web server and capture.</summary>
internal static class TestSupport
{
    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "dallevel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A PNG of the given size, each pixel's RGB given by <paramref name="color"/>.</summary>
    public static byte[] Png(int width, int height, Func<int, int, (byte R, byte G, byte B)> color)
    {
        var rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var (r, g, b) = color(x, y);
                int i = (y * width + x) * 4;
                (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = (r, g, b, 255);
            }
        }
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(rgba, width, height, ColorComponents.RedGreenBlueAlpha, stream);
        return stream.ToArray();
    }

    public static BgraImage Image(int width, int height, Func<int, int, (byte R, byte G, byte B)> color)
        => PngImages.FromBytes(Png(width, height, color));
}

/// <summary>An <see cref="IPageCapture"/> that hands back a fixed PNG, as the app's WebView2 capture would.</summary>
internal sealed class PngCapture(byte[]? png) : IPageCapture
{
    public List<(string Url, int Width, int Height)> Calls { get; } = [];

    public Task<PageCaptureResult> CaptureAsync(
        string url, int width, int height, string userAgent, int settleMilliseconds, int timeoutSeconds, CancellationToken cancellationToken)
    {
        Calls.Add((url, width, height));
        return Task.FromResult(png is null
            ? new PageCaptureResult { Success = false, Error = "撮れませんでした。" }
            : new PageCaptureResult { Success = true, PngBytes = png, Image = PngImages.FromBytes(png) });
    }
}

/// <summary>
/// An HttpListener on 127.0.0.1 that answers each path with a status, headers, a body, an optional
/// delay, and an optional stall after the body's first bytes before the response ends.
/// </summary>
internal sealed class LocalWebServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (int Status, string? ContentType, string? Location, byte[] Body, int DelayMs, int StallMs)> _routes = [];

    public LocalWebServer()
    {
        Root = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        _listener.Prefixes.Add(Root);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Root { get; }

    public void Add(string path, int status, string? contentType, byte[] body, string? location = null, int delayMs = 0, int stallMs = 0)
        => _routes[path] = (status, contentType, location, body, delayMs, stallMs);

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                var (status, contentType, location, body, delayMs, stallMs) = _routes[context.Request.Url!.AbsolutePath];
                await Task.Delay(delayMs);
                var response = context.Response;
                response.StatusCode = status;
                // A reused connection here can stall for most of a second, past the tests' timeout.
                response.KeepAlive = false;
                if (contentType is not null) response.ContentType = contentType;
                if (location is not null) response.RedirectLocation = location;
                try
                {
                    await response.OutputStream.WriteAsync(body);
                    await Task.Delay(stallMs);
                    response.Close();
                }
                catch (Exception)
                {
                    // The client gave up first (the timeout tests).
                }
            });
        }
    }
}
