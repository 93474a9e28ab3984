using DalleVel.Core.Checks;
using DalleVel.Core.Models;
using DalleVel.Core.Storage;

namespace DalleVel.Services;

/// <summary>アプリが 1 つずつ持つ、データの保存先・ページキャプチャ・チェックの実行。</summary>
public sealed class AppServices
{
    /// <summary>
    /// This is the same folder that the consent text promises as the only place data is stored.
    /// </summary>
    public LocalStore Store { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalleVel"));

    public WebViewPageCapture Capture { get; } = new();

    /// <summary>全サイトをチェックする。撮影画像は今回の実行フォルダに置く。</summary>
    public async Task<IReadOnlyList<SiteCheckResult>> RunAsync(
        AppSettings settings, IReadOnlyList<Site> sites, IProgress<CheckProgress>? progress, CancellationToken cancellationToken)
    {
        // The fetcher is built from the settings passed to this run and is disposed when the run
        // ends.
        using var http = new HttpFetcher(settings);
        // The run folder is created before any check, using local time; Store serves both as the
        // baseline source and as the store.
        return await new CheckOrchestrator().RunAsync(
            sites, settings, http, Capture, Store, Store.CreateRunDirectory(DateTime.Now), progress, cancellationToken);
    }
}
