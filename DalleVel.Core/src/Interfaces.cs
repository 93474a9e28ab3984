using DalleVel.Core.Models;

namespace DalleVel.Core.Checks;

/// <summary>基準画像の取得の抽象化。</summary>
public interface IBaselineSource
{
    string BaselinePath(string siteId);

    /// <summary>
    /// Failures are reported through BaselineLoad (Image null plus Error), not by throwing, so the
    /// judge can explain why.
    /// </summary>
    Task<BaselineLoad> LoadAsync(string siteId, CancellationToken cancellationToken);
}

/// <summary>HTTP 取得の抽象化（テストでは手動結果を注入する）。</summary>
public interface IHttpFetcher
{
    Task<HttpFetchResult> GetAsync(string url, CancellationToken cancellationToken);
}

/// <summary>画像キャプチャの抽象化。</summary>
public interface IPageCapture
{
    /// <summary>
    /// The settle and timeout values are passed as they are. How they are applied is up to the
    /// implementation.
    /// </summary>
    Task<PageCaptureResult> CaptureAsync(
        string url, int width, int height, string userAgent, int settleMilliseconds, int timeoutSeconds, CancellationToken cancellationToken);
}
