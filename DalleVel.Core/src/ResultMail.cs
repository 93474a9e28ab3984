using DalleVel.Core.Models;
using DalleVel.Core.Validation;

namespace DalleVel.Core.Checks;

/// <summary>
/// 結果メールの件名と送信可否の判定。
/// </summary>
public static class ResultMail
{
    /// <summary>
    /// Monitors may match these subject prefixes, so the marker text should stay fixed.
    /// </summary>
    public static string Subject(bool success, string displayName)
        => success ? "【成功】" + displayName : "★★【失敗】★★" + displayName;

    /// <summary>
    /// 結果メールを使う設定で、サーバ設定と宛先の検証に問題がないこと。
    /// </summary>
    public static bool IsConfigured(AppSettings settings)
        => settings.UseResultEmail && SettingsValidator.ValidateResultEmail(settings).Count == 0;
}
