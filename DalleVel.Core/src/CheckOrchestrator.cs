using DalleVel.Core.Models;

namespace DalleVel.Core.Checks;

/// <summary>
/// HTTP チェック、文字列チェック、キャプチャチェックの順で実行し、
/// サイトごとの結果にまとめる。
/// </summary>
public sealed class CheckOrchestrator
{
    public async Task<IReadOnlyList<SiteCheckResult>> RunAsync(
        IReadOnlyList<Site> sites,
        AppSettings settings,
        IHttpFetcher http,
        IPageCapture pages,
        IBaselineSource baselines,
        string runDirectory,
        IProgress<CheckProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Results follow the input order one-to-one, including disabled sites, so callers can pair
        // them by index.
        var results = new List<SiteCheckResult>(sites.Count);
        foreach (var site in sites)
        {
            // Cancellation is checked only between sites. A site already in progress stops only
            // through the token passed to its own calls.
            cancellationToken.ThrowIfCancellationRequested();
            if (!site.Enabled)
            {
                progress?.Report(new CheckProgress(site.Name + " チェック中… スキップ"));
                results.Add(Skipped(site));
                continue;
            }

            progress?.Report(new CheckProgress(site.Name + " チェック中…"));

            try
            {
                // The body check reuses this single fetch, so the page is requested only once per
                // site.
                var fetch = await http.GetAsync(site.Url, cancellationToken).ConfigureAwait(false);
                var httpResult = HttpChecker.Evaluate(fetch, site.ExpectedStatus);
                var bodyResult = BodyContainsChecker.Evaluate(site, fetch, httpResult);
                // The screenshot check runs even when HTTP failed, so both problems can appear in
                // one result.
                var screenshot = await CheckScreenshotAsync(
                    site, settings, pages, baselines, runDirectory, progress, cancellationToken).ConfigureAwait(false);

                var overall = Overall(httpResult, bodyResult, screenshot);
                var result = new SiteCheckResult
                {
                    SiteId = site.Id,
                    Name = site.Name,
                    Url = site.Url,
                    Overall = overall,
                    Http = httpResult,
                    Body = bodyResult,
                    Screenshot = screenshot,
                };
                results.Add(result);
                progress?.Report(new CheckProgress(site.Name + " チェック中… " + CheckText.OverallLabel(overall)));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // チェック中の例外はサイトの失敗として扱い、次のサイトへ進む
                var result = new SiteCheckResult
                {
                    SiteId = site.Id,
                    Name = site.Name,
                    Url = site.Url,
                    Overall = CheckStatuses.Failed,
                    Http = new HttpCheckResult
                    {
                        Ok = false,
                        Error = "チェック中にエラーが発生しました。 " + ex.Message,
                    },
                    Body = new BodyCheckResult { Status = CheckStatuses.Skipped },
                    Screenshot = new ScreenshotCheckResult { Status = CheckStatuses.Skipped },
                };
                results.Add(result);
                progress?.Report(new CheckProgress(site.Name + " チェック中… NG"));
            }
        }

        return results;
    }

    private static async Task<ScreenshotCheckResult> CheckScreenshotAsync(
        Site site,
        AppSettings settings,
        IPageCapture pages,
        IBaselineSource baselines,
        string runDirectory,
        IProgress<CheckProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (!site.UseScreenshotCompare)
        {
            return new ScreenshotCheckResult { Status = CheckStatuses.Skipped };
        }

        progress?.Report(new CheckProgress(site.Name + " キャプチャ中…"));
        var (width, height) = ResolveViewport(site, settings);
        var capture = await pages.CaptureAsync(
            site.Url, width, height, settings.UserAgent, settings.CaptureSettleMs, settings.CaptureTimeoutSeconds, cancellationToken).ConfigureAwait(false);

        // The file is written only for a successful, non-empty capture. Otherwise actualPath stays
        // null, and the judge reports no actual image.
        string? actualPath = null;
        if (capture.Success && capture.PngBytes is { Length: > 0 } pngBytes)
        {
            Directory.CreateDirectory(runDirectory);
            // The file name comes from the site id, so two sites with the same id in one run
            // overwrite each other's image.
            actualPath = Path.Combine(runDirectory, site.Id + ".png");
            await File.WriteAllBytesAsync(actualPath, capture.PngBytes, cancellationToken).ConfigureAwait(false);
        }

        var baseline = await baselines.LoadAsync(site.Id, cancellationToken).ConfigureAwait(false);
        return ScreenshotJudge.Judge(baseline, capture, actualPath, site, settings);
    }

    /// <summary>
    /// サイト個別のビューポート指定を優先し、無ければ既定ビューポートを使う。
    /// </summary>
    public static (int Width, int Height) ResolveViewport(Site site, AppSettings settings)
    {
        // Both dimensions must be set for the site value to be used. A width given without a
        // height falls back to the default.
        if (site.ViewportWidth is { } width && site.ViewportHeight is { } height)
        {
            return (width, height);
        }
        return (settings.DefaultViewport.Width, settings.DefaultViewport.Height);
    }

    private static SiteCheckResult Skipped(Site site) => new()
    {
        SiteId = site.Id,
        Name = site.Name,
        Url = site.Url,
        Overall = CheckStatuses.Skipped,
        Http = new HttpCheckResult { Ok = false, Error = "無効のため未実行" },
        Body = new BodyCheckResult { Status = CheckStatuses.Skipped },
        Screenshot = new ScreenshotCheckResult { Status = CheckStatuses.Skipped },
    };

    /// <summary>
    /// The check order matters for wording only: any failed part makes the site Failed. A skipped
    /// body or screenshot check does not count against the site.
    /// </summary>
    private static string Overall(HttpCheckResult http, BodyCheckResult body, ScreenshotCheckResult screenshot)
    {
        if (!http.Ok || body.Status == CheckStatuses.Failed)
        {
            return CheckStatuses.Failed;
        }
        if (screenshot.Status is CheckStatuses.Failed or CheckStatuses.CaptureFailed)
        {
            return CheckStatuses.Failed;
        }
        return CheckStatuses.Ok;
    }
}
