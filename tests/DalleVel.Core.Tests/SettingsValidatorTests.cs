/*
 * Checks SettingsValidator, which returns one message per broken field and an empty list when
 * everything is valid; the mail fields are checked only when result mail is switched on.
 */
using DalleVel.Core.Models;
using DalleVel.Core.Validation;

namespace DalleVel.Core.Tests;

public sealed class SettingsValidatorTests
{
    private static Site ValidSite() => new() { Name = "トップ", Url = "https://example.test/" };

    [Fact]
    public void Defaults_AndACompleteSite_Pass()
    {
        Assert.Empty(SettingsValidator.ValidateSettings(new AppSettings()));
        Assert.Empty(SettingsValidator.ValidateSite(ValidSite()));
    }

    [Fact]
    public void ValidateSite_ReportsEachBrokenField()
    {
        // Six broken fields: blank name, relative URL, status 0, body check on with no text,
        // threshold 101 and viewport height 0.
        Assert.Equal(6, SettingsValidator.ValidateSite(new Site
        {
            Name = " ",
            Url = "/relative",
            ExpectedStatus = 0,
            UseBodyContains = true,
            MatchThresholdPercent = 101,
            ViewportHeight = 0,
        }).Count);
        var ftp = ValidSite();
        ftp.Url = "ftp://example.test/";
        Assert.Equal(["URL は http:// または https:// で始まる形で入力してください。"], SettingsValidator.ValidateSite(ftp));
    }

    [Fact]
    public void ValidateSettings_RejectsValuesThatWouldBreakARun()
    {
        var settings = new AppSettings
        {
            StartupDelaySeconds = -1,
            ShiftTolerancePx = -1,
            ColorTolerance = 256,
            DefaultViewport = new ViewportSize { Width = 0, Height = 720 },
            RunsRetentionDays = 0,
            HttpTimeoutSeconds = 0,
            CaptureTimeoutSeconds = 0,
            CaptureSettleMs = -1,
        };

        // Each of the eight out-of-range values adds one message.
        Assert.Equal(8, SettingsValidator.ValidateSettings(settings).Count);
    }

    [Fact]
    public void ResultEmail_IsCheckedOnlyWhenMailIsOn()
    {
        // No host, a port above 65535, a bad sender and one bad address among two recipients.
        var settings = new AppSettings { SmtpPort = 70000, SmtpFrom = "not an address", SmtpTo = "ops@example.test, broken" };

        // With mail off, ValidateSettings ignores all four mail problems.
        Assert.Empty(SettingsValidator.ValidateSettings(settings));
        Assert.Equal(
            ["SMTP サーバーを入力してください。", "ポートは 1〜65535 で入力してください。", "差出人のメールアドレスが正しくありません。", "宛先のメールアドレスが正しくありません。"],
            SettingsValidator.ValidateResultEmail(settings));
        settings.UseResultEmail = true;
        Assert.Equal(4, SettingsValidator.ValidateSettings(settings).Count);
    }
}
