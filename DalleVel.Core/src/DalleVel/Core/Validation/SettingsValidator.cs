using System.Net.Mail;
using DalleVel.Core.Models;

namespace DalleVel.Core.Validation;

/// <summary>
/// 保存前の入力チェック。問題ごとに 1 行のメッセージを返し、問題がなければ空。
/// </summary>
public static class SettingsValidator
{
    /// <summary>
    /// All problems are collected rather than stopping at the first one.
    /// </summary>
    public static List<string> ValidateSite(Site site)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(site.Name))
        {
            errors.Add("サイト名を入力してください。");
        }
        // HttpClient and the capture both need an absolute http(s) URL.
        if (!Uri.TryCreate(site.Url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            errors.Add("URL は http:// または https:// で始まる形で入力してください。");
        }
        // 100 to 599 spans every HTTP status class.
        if (site.ExpectedStatus is < 100 or > 599)
        {
            errors.Add("期待するステータスは 100〜599 で入力してください。");
        }
        // IsNullOrEmpty, not IsNullOrWhiteSpace: text made only of spaces is a valid search
        // string.
        if (site.UseBodyContains && string.IsNullOrEmpty(site.BodyContains))
        {
            errors.Add("含まれる文字列を入力してください。");
        }
        if (site.MatchThresholdPercent is < 1 or > 100)
        {
            errors.Add("一致しきい値は 1〜100 で入力してください。");
        }
        // `is <= 0` is false for null, so an unset size passes; only a given size of zero or below
        // is rejected.
        if (site.ViewportWidth is <= 0 || site.ViewportHeight is <= 0)
        {
            errors.Add("ビューポートの幅と高さは 1 以上で入力してください。");
        }
        return errors;
    }

    public static List<string> ValidateSettings(AppSettings settings)
    {
        var errors = new List<string>();
        if (settings.StartupDelaySeconds < 0)
        {
            errors.Add("起動後の待ち時間は 0 以上で入力してください。");
        }
        if (settings.ShiftTolerancePx < 0)
        {
            errors.Add("位置ずれの許容は 0 以上で入力してください。");
        }
        // Channel differences run from 0 to 255.
        if (settings.ColorTolerance is < 0 or > 255)
        {
            errors.Add("色の許容差は 0〜255 で入力してください。");
        }
        if (settings.DefaultViewport.Width <= 0 || settings.DefaultViewport.Height <= 0)
        {
            errors.Add("既定の幅と高さは 1 以上で入力してください。");
        }
        if (settings.RunsRetentionDays < 1)
        {
            errors.Add("実行結果の保持日数は 1 以上で入力してください。");
        }
        if (settings.HttpTimeoutSeconds < 1)
        {
            errors.Add("HTTP タイムアウトは 1 秒以上で入力してください。");
        }
        if (settings.CaptureTimeoutSeconds < 1)
        {
            errors.Add("キャプチャのタイムアウトは 1 秒以上で入力してください。");
        }
        if (settings.CaptureSettleMs < 0)
        {
            errors.Add("描画待ちは 0 以上で入力してください。");
        }
        // SMTP fields are checked only while result email is on, so blank values can be saved when
        // it is off.
        if (settings.UseResultEmail)
        {
            errors.AddRange(ValidateResultEmail(settings));
        }
        return errors;
    }

    /// <summary>結果メールの送信に要る SMTP 設定と宛先のチェック。</summary>
    public static List<string> ValidateResultEmail(AppSettings settings)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(settings.SmtpHost))
        {
            errors.Add("SMTP サーバーを入力してください。");
        }
        if (settings.SmtpPort is < 1 or > 65535)
        {
            errors.Add("ポートは 1〜65535 で入力してください。");
        }
        // TryCreate also accepts the display-name form, such as "Name <user@host>".
        if (!MailAddress.TryCreate(settings.SmtpFrom, out _))
        {
            errors.Add("差出人のメールアドレスが正しくありません。");
        }
        try
        {
            // Parsed the way the mailer adds them, so a list that passes here also sends.
            new MailAddressCollection().Add(settings.SmtpTo);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            errors.Add("宛先のメールアドレスが正しくありません。");
        }
        return errors;
    }
}
