using DalleVel.Core.Checks;
using DalleVel.Core.Models;

namespace DalleVel.Core.Tests;

public sealed class CheckRuleTests
{
    /// <summary>
    /// Mixed case in the body lets the ordinal-match test below tell case apart.
    /// </summary>
    private static readonly HttpFetchResult Page = new() { TransportOk = true, StatusCode = 200, Body = "Welcome to the shop" };

    [Fact]
    public void HttpChecker_FallsBackToAGeneralError_AndTreatsAMissingStatusAsZero()
    {
        // A transport failure without its own message falls back to the general text.
        Assert.Equal("通信に失敗しました。", HttpChecker.Evaluate(new HttpFetchResult { TransportOk = false }, 200).Error);
        var noStatus = HttpChecker.Evaluate(new HttpFetchResult { TransportOk = true }, 200);
        // TransportOk with no status code is treated as status 0 and fails.
        Assert.Equal((false, 0, "ステータス 0（期待 200）。"), (noStatus.Ok, noStatus.Status, noStatus.Error));
        // The expected status need not be 2xx; a 404 that was expected passes.
        Assert.True(HttpChecker.Evaluate(new HttpFetchResult { TransportOk = true, StatusCode = 404 }, 404).Ok);
    }

    [Fact]
    public void BodyContainsChecker_SkipsWithoutAResponse_FailsOnDecodeErrors_AndMatchesOrdinally()
    {
        var site = new Site { UseBodyContains = true, BodyContains = "Welcome" };
        var ok = new HttpCheckResult { Ok = true, Status = 200 };

        // With UseBodyContains off, the check is skipped even when text is set.
        Assert.Equal(CheckStatuses.Skipped, BodyContainsChecker.Evaluate(new Site { BodyContains = "x" }, Page, ok).Status);
        Assert.Equal("応答がないため文字列チェックをスキップしました。",
            BodyContainsChecker.Evaluate(site, new HttpFetchResult(), new HttpCheckResult { Ok = false }).Detail);
        // A body that cannot be decoded fails rather than being skipped.
        var undecodable = BodyContainsChecker.Evaluate(site, new HttpFetchResult { TransportOk = true, BodyDecodeError = "本文の文字コードを解釈できませんでした。" }, ok);
        Assert.Equal((CheckStatuses.Failed, "本文の文字コードを解釈できませんでした。"), (undecodable.Status, undecodable.Detail));
        Assert.Equal(CheckStatuses.Ok, BodyContainsChecker.Evaluate(site, Page, ok).Status);
        // Matching is ordinal and case-sensitive, so "welcome" is not found in "Welcome".
        site.BodyContains = "welcome";
        Assert.Equal(CheckStatuses.Failed, BodyContainsChecker.Evaluate(site, Page, ok).Status);
    }

    [Fact]
    public void CheckText_WritesEachLine_AndShowsSkippedSitesAsNotRun()
    {
        var skipped = new SiteCheckResult
        {
            Overall = CheckStatuses.Skipped,
            Http = new HttpCheckResult { Ok = false, Error = "無効のため未実行" },
            Body = new BodyCheckResult { Status = CheckStatuses.Skipped },
            Screenshot = new ScreenshotCheckResult { Status = CheckStatuses.Skipped },
        };

        // CaptureFailed has no label of its own and shows its raw status string.
        Assert.Equal(["スキップ", "NG", "capture_failed"], new[] { CheckStatuses.Skipped, CheckStatuses.Failed, CheckStatuses.CaptureFailed }.Select(CheckText.OverallLabel));
        // A skipped site shows "not run" instead of its Error text.
        Assert.Equal("HTTP: 未実行", CheckText.HttpLine(skipped));
        Assert.Equal("文字列: スキップ（理由）", CheckText.BodyLine(new BodyCheckResult { Status = CheckStatuses.Skipped, Detail = "理由" }));
        Assert.Equal("キャプチャ: 一致 97.5%", CheckText.ScreenshotLine(new ScreenshotCheckResult { Status = CheckStatuses.Ok, MatchPercent = 97.46 }));
        Assert.Equal("キャプチャ失敗: 取得できませんでした。", CheckText.ScreenshotLine(new ScreenshotCheckResult { Status = CheckStatuses.CaptureFailed }));
    }

    [Fact]
    public void LastStatusFile_NeverReportsSuccessWithoutACheckedSite_AndKeepsReasonsOnOneLine()
    {
        var now = new DateTime(2026, 1, 2, 3, 4, 5);
        var skipped = new SiteCheckResult
        {
            Overall = CheckStatuses.Skipped,
            Http = new HttpCheckResult(),
            Body = new BodyCheckResult { Status = CheckStatuses.Skipped },
            Screenshot = new ScreenshotCheckResult { Status = CheckStatuses.Skipped },
        };
        var shot = new SiteCheckResult
        {
            Url = "https://example.test/",
            Overall = CheckStatuses.Failed,
            Http = new HttpCheckResult { Ok = true, Status = 200 },
            Body = new BodyCheckResult { Status = CheckStatuses.Ok },
            Screenshot = new ScreenshotCheckResult { Status = CheckStatuses.Failed, Detail = "不一致\r\n\t（80.0%）" },
        };

        // An empty list reports FAILED; the timestamp format is yyyyMMdd-HHmmss.
        Assert.Equal("STATUS=FAILED\r\nTIMESTAMP=20260102-030405\r\nREASON=チェック対象のサイトがありません\r\n", LastStatusFile.ForResults([], now));
        // Skipped sites alone never count as success.
        Assert.False(LastStatusFile.IsSuccess([skipped]));
        Assert.EndsWith("REASON=有効なサイトがありません\r\n", LastStatusFile.ForResults([skipped], now));
        // Skipped sites are left out, a site without a name is labelled by its URL, and CR, LF and
        // tab collapse into a single space.
        Assert.EndsWith("REASON=https://example.test/: 不一致 （80.0%）\r\n", LastStatusFile.ForResults([skipped, shot], now));
        // Line breaks inside an exception message become a space too.
        Assert.EndsWith("REASON=チェック中にエラーが発生しました。 disk full\r\n", LastStatusFile.ForException(now, "disk\r\nfull"));
    }

    [Fact]
    public async Task Orchestrator_TurnsAFetchErrorIntoAFailedSite_AndStopsOnCancel()
    {
        var sites = new[] { new Site { Id = "a", Name = "a", Url = "https://a.test/" }, new Site { Id = "b", Name = "b", Url = "https://b.test/" } };
        var progress = new List<string>();

        // A null store and an empty run folder are enough here because no site uses screenshot
        // compare; a throwing fetch fails only its own site and the run continues.
        var results = await new CheckOrchestrator().RunAsync(
            sites, new AppSettings(), new ThrowingFetcher(), new PngCapture(null), null!, "", new SyncProgress(progress.Add), CancellationToken.None);

        Assert.Equal(2, results.Count);
        Assert.Equal(CheckStatuses.Failed, results[1].Overall);
        Assert.Equal("チェック中にエラーが発生しました。 接続が切れました", results[1].Http.Error);
        // Each site reports twice: once on start, then again with its result label.
        Assert.Equal(["a チェック中…", "a チェック中… NG", "b チェック中…", "b チェック中… NG"], progress);
        // An already cancelled token throws before any site is fetched.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new CheckOrchestrator().RunAsync(
            sites, new AppSettings(), new ThrowingFetcher(), new PngCapture(null), null!, "", null, new CancellationToken(true)));
    }

    [Fact]
    public void ResolveViewport_UsesTheSiteSizeOnlyWhenBothAreSet()
    {
        var settings = new AppSettings { DefaultViewport = new ViewportSize { Width = 1024, Height = 768 } };

        Assert.Equal((375, 667), CheckOrchestrator.ResolveViewport(new Site { ViewportWidth = 375, ViewportHeight = 667 }, settings));
        // Only the width is set, so the default viewport is used.
        Assert.Equal((1024, 768), CheckOrchestrator.ResolveViewport(new Site { ViewportWidth = 375 }, settings));
    }

    private sealed class ThrowingFetcher : IHttpFetcher
    {
        public Task<HttpFetchResult> GetAsync(string url, CancellationToken cancellationToken)
            => throw new InvalidOperationException("接続が切れました");
    }

    /// <summary>
    /// Reports synchronously, unlike Progress&lt;T&gt;, which posts callbacks, so the list is
    /// complete when asserted.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<CheckProgress>
    {
        public void Report(CheckProgress value) => report(value.Message);
    }
}
