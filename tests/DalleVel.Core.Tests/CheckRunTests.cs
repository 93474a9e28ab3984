/*
 * Runs CheckOrchestrator end to end: each test registers routes on a LocalWebServer, builds sites
 * pointing at them, and runs them through a real HttpFetcher, a PngCapture and a LocalStore that
 * serves both as baseline source and run folder. Results come back in the same order as the sites
 * passed in, so each assertion indexes them by position. The last test feeds those results to
 * LastStatusFile to check the text it builds.
 */
using System.Text;
using DalleVel.Core.Checks;
using DalleVel.Core.Models;
using DalleVel.Core.Storage;

namespace DalleVel.Core.Tests;

/// <summary>
/// A run as the app joins it: the orchestrator with a real HttpFetcher against a local server, the
/// LocalStore as the baseline source, a capture handed in, and the last-status file from the results.
/// </summary>
public sealed class CheckRunTests : IDisposable
{
    /// <summary>
    /// Each test gets its own server and store, and Dispose closes the listener when the test ends.
    /// </summary>
    private readonly LocalWebServer _server = new();
    private readonly LocalStore _store = new(TestSupport.TempFolder());
    /// <summary>
    /// Two seconds is shorter than the 5000 ms delay and stall routes, so those fetches must end in
    /// a timeout.
    /// </summary>
    private readonly AppSettings _settings = new() { HttpTimeoutSeconds = 2 };

    /// <summary>
    /// Runs once per class; without the code-pages provider, Encoding.GetEncoding("shift_jis")
    /// throws on .NET.
    /// </summary>
    static CheckRunTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// A new HttpFetcher per run is disposed afterwards, and each run writes into a fresh run
    /// directory named from the current time.
    /// </summary>
    private async Task<IReadOnlyList<SiteCheckResult>> RunAsync(IPageCapture capture, params Site[] sites)
    {
        using var http = new HttpFetcher(_settings);
        return await new CheckOrchestrator().RunAsync(
            sites, _settings, http, capture, _store, _store.CreateRunDirectory(DateTime.Now), null, CancellationToken.None);
    }

    private Site Site(string id, string path) => new() { Id = id, Name = "サイト" + id, Url = _server.Root + path };

    [Fact]
    public async Task HttpCheck_ComparesStatus_ReportsRedirectLocation_Timeout_AndTransportError()
    {
        _server.Add("/ok", 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<p>ok</p>"));
        _server.Add("/moved", 302, null, [], location: "/new");
        _server.Add("/slow", 200, "text/plain", [], delayMs: 5000);
        _server.Add("/stalled", 200, "text/plain", Encoding.UTF8.GetBytes("<p>"), stallMs: 5000);
        // FreePort releases the port before returning, so nothing listens there and the fetch
        // fails at the transport level instead of with a status.
        var closed = new Site { Id = "d", Name = "closed", Url = $"http://127.0.0.1:{TestSupport.FreePort()}/" };

        var results = await RunAsync(
            new PngCapture(null), Site("a", "ok"), Site("b", "moved"), Site("c", "slow"), closed, Site("e", "stalled"));

        Assert.Equal(CheckStatuses.Ok, results[0].Overall);
        Assert.Equal(200, results[0].Http.Status);
        Assert.Equal(CheckStatuses.Failed, results[1].Overall);
        // The expected status defaults to 200, and the redirect is reported rather than followed,
        // with the Location header copied verbatim.
        Assert.Equal("ステータス 302（期待 200）。 Location: /new", results[1].Http.Error);
        Assert.Equal("HTTP がタイムアウトしました。", results[2].Http.Error);
        // A timeout leaves no status at all, not a zero.
        Assert.Null(results[2].Http.Status);
        Assert.StartsWith("通信に失敗しました。", results[3].Http.Error);
        // The headers came at once, but the body stalls: the timeout still ends the fetch.
        Assert.Equal("HTTP がタイムアウトしました。", results[4].Http.Error);
    }

    [Fact]
    public async Task BodyCheck_DecodesShiftJisFromMeta_AndSkipsWhenHttpFailed()
    {
        var sjis = Encoding.GetEncoding("shift_jis");
        // The Content-Type has no charset, so the text is readable only if the decoder takes the
        // encoding from the meta tag.
        _server.Add("/sjis", 200, "text/html", sjis.GetBytes("<meta charset=\"Shift_JIS\"><p>本日は営業中です</p>"));
        _server.Add("/gone", 404, "text/html", Encoding.UTF8.GetBytes("営業中"));
        var found = Site("a", "sjis");
        // Same page as found, but the text it looks for is not on it.
        var missing = Site("b", "sjis");
        // The 404 body does contain the text, so a Skipped result shows the body check never ran
        // on a failed status.
        var failed = Site("c", "gone");
        foreach (var (site, text) in new[] { (found, "営業中"), (missing, "休業"), (failed, "営業中") })
        {
            site.UseBodyContains = true;
            site.BodyContains = text;
        }

        var results = await RunAsync(new PngCapture(null), found, missing, failed);

        Assert.Equal(CheckStatuses.Ok, results[0].Body.Status);
        Assert.Equal(CheckStatuses.Failed, results[1].Body.Status);
        Assert.Equal(CheckStatuses.Skipped, results[2].Body.Status);
        Assert.Equal("ステータスが期待と異なるため文字列チェックをスキップしました。", results[2].Body.Detail);
    }

    [Fact]
    public async Task ScreenshotCheck_ComparesCaptureWithStoredBaseline_AtSiteViewport()
    {
        _server.Add("/ok", 200, "text/html", []);
        // A 40×30 gradient whose channels stay within a byte: x*5 reaches 195 and y*8 reaches 232.
        var png = TestSupport.Png(40, 30, (x, y) => ((byte)(x * 5), (byte)(y * 8), 90));
        _store.SaveBaseline("a", png);
        var same = Site("a", "ok");
        var noBaseline = Site("b", "ok");
        same.UseScreenshotCompare = noBaseline.UseScreenshotCompare = true;
        // The site viewport matches the PNG size; noBaseline sets none, so the capture falls back
        // to the 1280×720 seen in Calls below.
        same.ViewportWidth = 40;
        same.ViewportHeight = 30;
        var capture = new PngCapture(png);

        var results = await RunAsync(capture, same, noBaseline);

        Assert.Equal(CheckStatuses.Ok, results[0].Screenshot.Status);
        Assert.Equal(100.0, results[0].Screenshot.MatchPercent);
        Assert.Equal(_store.BaselinePath("a"), results[0].Screenshot.PathBaseline);
        // The captured bytes are written to the run directory unchanged.
        Assert.Equal(png, File.ReadAllBytes(results[0].Screenshot.PathActual!));
        Assert.Equal(CheckStatuses.CaptureFailed, results[1].Screenshot.Status);
        Assert.Equal("基準画像がありません。", results[1].Screenshot.Detail);
        // A missing baseline is reported as CaptureFailed on the screenshot, yet it still makes
        // the whole site Failed even though HTTP passed.
        Assert.Equal(CheckStatuses.Failed, results[1].Overall);
        // Calls records each capture in run order with the viewport actually used.
        Assert.Equal([(same.Url, 40, 30), (noBaseline.Url, 1280, 720)], capture.Calls);
    }

    [Fact]
    public async Task LastStatusFile_ListsEveryFailedSite_AndLeavesOutDisabledOnes()
    {
        _server.Add("/ok", 200, "text/html", []);
        _server.Add("/moved", 301, null, [], location: "https://example.test/");
        _server.Add("/error", 500, null, []);
        var disabled = Site("d", "error");
        // A disabled site still appears in the results, as Skipped, but must not appear in REASON.
        disabled.Enabled = false;

        var results = await RunAsync(new PngCapture(null), Site("a", "ok"), Site("b", "moved"), Site("c", "error"), disabled);
        var now = new DateTime(2026, 12, 14, 9, 5, 7);

        Assert.Equal(CheckStatuses.Skipped, results[3].Overall);
        // Failed sites are listed as name, colon, error and joined by "; ", with every line ending
        // in CRLF and the time formatted as yyyyMMdd-HHmmss.
        Assert.Equal(
            "STATUS=FAILED\r\nTIMESTAMP=20261214-090507\r\n" +
            "REASON=サイトb: ステータス 301（期待 200）。 Location: https://example.test/; サイトc: HTTP 500\r\n",
            LastStatusFile.ForResults(results, now));
        // With only the passing site there is no REASON line at all.
        Assert.Equal("STATUS=SUCCESS\r\nTIMESTAMP=20261214-090507\r\n", LastStatusFile.ForResults(results.Take(1).ToList(), now));
    }
}
