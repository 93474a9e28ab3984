using System.Globalization;
using System.Text;
using System.Text.Json;
using DalleVel.Core.Checks;
using DalleVel.Core.Models;

namespace DalleVel.Core.Storage;

/// <summary>
/// ローカルのデータフォルダ（アプリでは %LOCALAPPDATA%\DalleVel）に設定・サイト・同意・基準画像・
/// 実行結果・最終結果ファイル・メールログを置く。基準画像の取得元（<see cref="IBaselineSource"/>）も兼ねる。
/// </summary>
public sealed class LocalStore : IBaselineSource
{
    /// <summary>
    /// Indented JSON keeps the settings and site files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// No byte order mark, so the first line of the status file starts with its key.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private readonly string _root;

    public LocalStore(string root)
    {
        _root = root;
    }

    private string SettingsPath => Path.Combine(_root, "settings.json");

    private string SitesPath => Path.Combine(_root, "sites.json");

    /// <summary>
    /// Only the file's existence counts; the timestamp written into it is never read back.
    /// </summary>
    private string ConsentPath => Path.Combine(_root, "consent.accepted");

    private string UnlockPath => Path.Combine(_root, "sitelimit.unlocked");

    private string BaselinesDirectory => Path.Combine(_root, "baselines");

    private string RunsDirectory => Path.Combine(_root, "runs");

    /// <summary>外部監視が読む最終結果ファイル。</summary>
    public string LastStatusPath => Path.Combine(_root, "last_status.txt");

    public string MailLogPath => Path.Combine(_root, "mail.log");

    /// <summary>
    /// A missing file, or one holding JSON null, gives defaults; malformed JSON throws
    /// JsonException.
    /// </summary>
    public AppSettings LoadSettings() => Load<AppSettings>(SettingsPath) ?? new AppSettings();

    public void SaveSettings(AppSettings settings) => Save(SettingsPath, settings);

    public List<Site> LoadSites() => Load<List<Site>>(SitesPath) ?? [];

    public void SaveSites(IReadOnlyList<Site> sites) => Save(SitesPath, sites);

    public bool IsConsentAccepted() => File.Exists(ConsentPath);

    public void AcceptConsent() => WriteText(ConsentPath, LastStatusFile.Timestamp(DateTime.Now));

    public bool IsSiteLimitUnlocked() => File.Exists(UnlockPath);

    public void UnlockSiteLimit() => WriteText(UnlockPath, LastStatusFile.Timestamp(DateTime.Now));

    /// <summary>
    /// The Id is used verbatim as a file name, so it must be a valid file name.
    /// </summary>
    public string BaselinePath(string siteId) => Path.Combine(BaselinesDirectory, siteId + ".png");

    public void SaveBaseline(string siteId, byte[] png)
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(BaselinesDirectory);
        File.WriteAllBytes(BaselinePath(siteId), png);
    }

    public void DeleteBaseline(string siteId)
    {
        // Windows throws when the baselines folder itself is missing, so the file is looked for first.
        var path = BaselinePath(siteId);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// There are three outcomes: no file (Exists false), loaded, or present but unreadable (Exists
    /// true with Error set).
    /// </summary>
    public async Task<BaselineLoad> LoadAsync(string siteId, CancellationToken cancellationToken)
    {
        var path = BaselinePath(siteId);
        if (!File.Exists(path))
        {
            return new BaselineLoad { Exists = false, Path = path };
        }
        try
        {
            var image = await PngImages.FromFileAsync(path, cancellationToken).ConfigureAwait(false);
            return new BaselineLoad { Exists = true, Path = path, Image = image };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new BaselineLoad { Exists = true, Path = path, Error = "基準画像を読み込めません。 " + ex.Message };
        }
    }

    /// <summary>今回の実行結果を置くフォルダを作る。名前は <see cref="LastStatusFile.Timestamp"/>。</summary>
    public string CreateRunDirectory(DateTime localNow)
        => Directory.CreateDirectory(Path.Combine(RunsDirectory, LastStatusFile.Timestamp(localNow))).FullName;

    /// <summary>名前の時刻が保持日数より古い実行フォルダを消す。名前が時刻でないフォルダは残す。</summary>
    public void PurgeOldRuns(int retentionDays, DateTime localNow)
    {
        if (!Directory.Exists(RunsDirectory))
        {
            return;
        }
        // With 14 days kept, a folder named 15 days before now is deleted and one from 13 days ago
        // stays; the time of day counts too.
        var limit = localNow.AddDays(-retentionDays);
        foreach (var directory in Directory.GetDirectories(RunsDirectory))
        {
            // The parse uses the invariant culture, so the result does not depend on the user's
            // locale.
            if (DateTime.TryParseExact(Path.GetFileName(directory), LastStatusFile.TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var started)
                && started < limit)
            {
                // A recursive delete also removes the screenshots inside.
                Directory.Delete(directory, true);
            }
        }
    }

    public void SaveLastStatus(string contents) => WriteText(LastStatusPath, contents);

    /// <summary>1 回に 1 行、時刻を付けて追記する。</summary>
    public void AppendMailLog(DateTime localNow, string message)
    {
        // The root is created first so the very first log entry can be written.
        Directory.CreateDirectory(_root);
        // Each entry ends with CRLF.
        File.AppendAllText(MailLogPath, LastStatusFile.Timestamp(localNow) + " " + message + "\r\n", Utf8);
    }

    private static T? Load<T>(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) : default;

    private void Save<T>(string path, T value) => WriteText(path, JsonSerializer.Serialize(value, JsonOptions));

    private void WriteText(string path, string contents)
    {
        // Every write creates the root first, so the first save on a new machine works.
        Directory.CreateDirectory(_root);
        File.WriteAllText(path, contents, Utf8);
    }
}
