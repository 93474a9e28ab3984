/*
 * Checks that LocalStore keeps its state in files. A store on an empty folder reports defaults,
 * and values saved by one instance must be read back by a second instance on the same folder.
 * Baselines are saved, loaded, reported as missing or unreadable, and deleted. Run folders are
 * purged by the timestamp in their names.
 */
using DalleVel.Core.Models;
using DalleVel.Core.Storage;

namespace DalleVel.Core.Tests;

public sealed class LocalStoreTests
{
    private readonly string _root = TestSupport.TempFolder();

    [Fact]
    public void NewStore_HasDefaults_AndKeepsWhatIsSaved_AcrossInstances()
    {
        // The data subfolder does not exist yet, so the store has to work from a folder it creates
        // or finds empty.
        var store = new LocalStore(Path.Combine(_root, "data"));
        Assert.Equal(60, store.LoadSettings().StartupDelaySeconds);
        Assert.Empty(store.LoadSites());
        Assert.False(store.IsConsentAccepted());
        Assert.False(store.IsSiteLimitUnlocked());

        store.SaveSettings(new AppSettings { ShiftTolerancePx = 3, DefaultViewport = new ViewportSize { Width = 800, Height = 600 }, SmtpTo = "宛先@example.test" });
        store.SaveSites([new Site { Id = "s1", Name = "トップ", Url = "https://example.test/", ViewportWidth = 375, ExcludeRects = [new PixelRect { X = 1, Y = 2, W = 30, H = 40 }] }]);
        store.AcceptConsent();
        store.SaveLastStatus("STATUS=SUCCESS\r\nTIMESTAMP=20261214-090000\r\n");
        // Each mail log entry becomes one appended line, starting with its yyyyMMdd-HHmmss time.
        store.AppendMailLog(new DateTime(2026, 12, 14, 9, 0, 1), "送れませんでした。");
        store.AppendMailLog(new DateTime(2026, 12, 14, 9, 0, 2), "再送");

        // A second instance, so every later check reads from disk and not from memory.
        var reopened = new LocalStore(Path.Combine(_root, "data"));
        var settings = reopened.LoadSettings();
        Assert.Equal((3, 800, 600, "宛先@example.test"), (settings.ShiftTolerancePx, settings.DefaultViewport.Width, settings.DefaultViewport.Height, settings.SmtpTo));
        var site = Assert.Single(reopened.LoadSites());
        // ViewportHeight was never set and must come back as null rather than zero.
        Assert.Equal(("s1", "トップ", 375, (int?)null, 40), (site.Id, site.Name, site.ViewportWidth!.Value, site.ViewportHeight, site.ExcludeRects[0].H));
        Assert.True(reopened.IsConsentAccepted());
        Assert.Equal("STATUS=SUCCESS\r\nTIMESTAMP=20261214-090000\r\n", File.ReadAllText(reopened.LastStatusPath));
        Assert.Equal(["20261214-090001 送れませんでした。", "20261214-090002 再送"], File.ReadAllLines(reopened.MailLogPath));
    }

    [Fact]
    public async Task Baselines_SaveLoadAndDelete_AndReportUnreadableFiles()
    {
        var store = new LocalStore(_root);
        // A missing baseline yields Exists false and no image, without throwing.
        var missing = await store.LoadAsync("s1", CancellationToken.None);
        Assert.False(missing.Exists);
        Assert.Null(missing.Image);
        // Deleting a baseline that is not there must not throw.
        store.DeleteBaseline("s1");

        store.SaveBaseline("s1", TestSupport.Png(3, 2, (x, y) => (10, 20, 30)));
        var loaded = await store.LoadAsync("s1", CancellationToken.None);
        Assert.Equal((true, 3, 2), (loaded.Exists, loaded.Image!.Width, loaded.Image.Height));
        // BGRA order, as ImageDiff reads the pixels.
        Assert.Equal(new byte[] { 30, 20, 10, 255 }, loaded.Image.Pixels[..4]);

        // Three bytes are not a PNG: the file exists, but loading reports an error instead of an
        // image.
        store.SaveBaseline("s2", [1, 2, 3]);
        var broken = await store.LoadAsync("s2", CancellationToken.None);
        Assert.True(broken.Exists);
        Assert.Null(broken.Image);
        Assert.StartsWith("基準画像を読み込めません。", broken.Error);

        store.DeleteBaseline("s1");
        Assert.False(File.Exists(store.BaselinePath("s1")));
    }

    [Fact]
    public void PurgeOldRuns_DeletesOnlyRunFoldersOlderThanTheRetention()
    {
        var store = new LocalStore(_root);
        var now = new DateTime(2026, 12, 14, 12, 0, 0);
        // One second past the 14-day retention is deleted, and one second inside it is kept.
        var old = store.CreateRunDirectory(now.AddDays(-14).AddSeconds(-1));
        var kept = store.CreateRunDirectory(now.AddDays(-14).AddSeconds(1));
        // A sibling folder whose name is not a run timestamp must survive the purge.
        var other = Path.Combine(Path.GetDirectoryName(old)!, "notes");
        Directory.CreateDirectory(other);

        store.PurgeOldRuns(14, now);

        Assert.Equal("20261130-120001", Path.GetFileName(kept));
        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(kept));
        Assert.True(Directory.Exists(other));
    }
}
