using DalleVel.Core.Models;

namespace DalleVel.Core.Checks;

/// <summary>
/// 結果表示の文言を作る純粋ヘルパー。
/// </summary>
public static class CheckText
{
    /// <summary>
    /// Unknown status values are shown as the raw string instead of throwing.
    /// </summary>
    public static string OverallLabel(string overall) => overall switch
    {
        CheckStatuses.Ok => "OK",
        CheckStatuses.Failed => "NG",
        CheckStatuses.Skipped => "スキップ",
        _ => overall,
    };

    public static string HttpLine(SiteCheckResult result)
    {
        // Skipped sites carry Http.Ok = false, so they are checked first to keep them from showing
        // as an HTTP failure.
        if (result.Overall == CheckStatuses.Skipped)
        {
            return "HTTP: 未実行";
        }
        return result.Http.Ok ? $"HTTP {result.Http.Status}" : (result.Http.Error ?? "HTTP 失敗");
    }

    public static string BodyLine(BodyCheckResult body) => body.Status switch
    {
        CheckStatuses.Skipped =>
            string.IsNullOrEmpty(body.Detail) ? "文字列: スキップ" : $"文字列: スキップ（{body.Detail}）",
        CheckStatuses.Ok => "文字列: OK",
        CheckStatuses.Failed => $"文字列: NG（{body.Detail}）",
        _ => $"文字列: {body.Status}",
    };

    /// <summary>
    /// An Ok status with no percent still reads as a match, because MatchPercent is optional.
    /// </summary>
    public static string ScreenshotLine(ScreenshotCheckResult shot) => shot.Status switch
    {
        CheckStatuses.Skipped => "キャプチャ: スキップ",
        CheckStatuses.Ok => shot.MatchPercent is { } percent
            ? $"キャプチャ: 一致 {percent:0.0}%"
            : "キャプチャ: 一致",
        CheckStatuses.Failed => "キャプチャ: " + (shot.Detail ?? "不一致"),
        CheckStatuses.CaptureFailed => "キャプチャ失敗: " + (shot.Detail ?? "取得できませんでした。"),
        _ => shot.Status,
    };
}
