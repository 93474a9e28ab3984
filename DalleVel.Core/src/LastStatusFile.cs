using System.Globalization;
using System.Text;
using DalleVel.Core.Models;

namespace DalleVel.Core.Checks;

/// <summary>
/// 外部監視向けの最終結果ファイルの内容を組み立てる。
/// 表示用ではなく外部ツール向けの契約なので、行の並びと語彙は固定する。
/// </summary>
public static class LastStatusFile
{
    public const string NoSitesReason = "チェック対象のサイトがありません";

    public const string NoEnabledReason = "有効なサイトがありません";

    public const string CancelledReason = "チェックが完了する前に終了しました";

    public const string UnexpectedPrefix = "チェック中にエラーが発生しました。";

    /// <summary>
    /// TIMESTAMP に使う形式。ローカル時刻、秒まで、オフセット表記なし。
    /// </summary>
    public const string TimestampFormat = "yyyyMMdd-HHmmss";

    public static string Timestamp(DateTime localNow) => localNow.ToString(TimestampFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// 失敗サイトがなく、有効サイトが 1 件以上ある場合だけ成功とする。
    /// 0 件チェックや有効サイトが 0 件だった場合は成功にしない（誤った成功を出さない）。
    /// スキップの扱いは <see cref="ForResults"/> と共通にする。
    /// </summary>
    public static bool IsSuccess(IReadOnlyList<SiteCheckResult> results) => FailureReason(results) is null;

    /// <summary>
    /// チェック結果から最終結果ファイルの内容を組み立てる。
    /// </summary>
    public static string ForResults(IReadOnlyList<SiteCheckResult> results, DateTime localNow)
    {
        if (FailureReason(results) is { } reason)
        {
            return Failure(localNow, reason);
        }

        return Success(localNow);
    }

    /// <summary>
    /// 結果自体を組み立てられないときに、理由を指定して失敗内容を作る。
    /// </summary>
    public static string ForFailure(DateTime localNow, string reason) => Failure(localNow, reason);

    /// <summary>
    /// 予期しない例外。"チェック中にエラーが発生しました。 &lt;message&gt;" を理由にする。
    /// </summary>
    public static string ForException(DateTime localNow, string message)
        => Failure(localNow, UnexpectedPrefix + " " + OneLine(message));

    /// <summary>
    /// 失敗とみなす理由。成功なら null。<see cref="IsSuccess"/> と同じ基準を共有する。
    /// </summary>
    private static string? FailureReason(IReadOnlyList<SiteCheckResult> results)
    {
        // An empty run is reported as a failure, so monitors never see success when nothing was
        // checked.
        if (results.Count == 0)
        {
            return NoSitesReason;
        }

        var failedSites = new List<string>();
        var anyEnabled = false;
        foreach (var result in results)
        {
            // Skipped sites neither fail the run nor count as checked.
            if (result.Overall == CheckStatuses.Skipped)
            {
                continue;
            }
            anyEnabled = true;

            if (result.Overall == CheckStatuses.Failed)
            {
                failedSites.Add(SiteReason(result));
            }
        }

        if (failedSites.Count > 0)
        {
            // All failed sites are listed together. Each reason is single-lined, so the joined
            // text stays on the REASON line.
            return string.Join("; ", failedSites);
        }
        if (!anyEnabled)
        {
            return NoEnabledReason;
        }
        return null;
    }

    /// <summary>
    /// 1 サイトの失敗理由。どの判定で落ちたかが分かるように、HTTP NG はステータス（取れていなければエラー文）、
    /// 文字列 NG / キャプチャ NG / キャプチャ失敗はそれぞれの詳細を使い、どれにも当たらない Failed は「異常」とする。
    /// </summary>
    private static string SiteReason(SiteCheckResult result)
    {
        var name = OneLine(string.IsNullOrWhiteSpace(result.Name) ? result.Url : result.Name);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "（無名）";
        }

        if (!result.Http.Ok)
        {
            // Location を含むエラーはリダイレクト先が分かるようにそのまま使う
            var httpError = result.Http.Error ?? "";
            if (httpError.Contains("Location:", StringComparison.Ordinal))
            {
                return name + ": " + OneLine(httpError);
            }
            // A status code is shown when there was a response. The error text is shown only for
            // transport failures.
            return result.Http.Status is { } status
                ? $"{name}: HTTP {status}"
                : (string.IsNullOrWhiteSpace(httpError) ? name + ": HTTP 失敗" : name + ": " + OneLine(httpError));
        }

        if (result.Body.Status == CheckStatuses.Failed)
        {
            return name + ": " + OneLine(result.Body.Detail ?? "指定文字列が本文にありません。");
        }

        if (result.Screenshot.Status == CheckStatuses.Failed)
        {
            return name + ": " + OneLine(result.Screenshot.Detail ?? "不一致");
        }
        if (result.Screenshot.Status == CheckStatuses.CaptureFailed)
        {
            return name + ": " + OneLine(result.Screenshot.Detail ?? "取得できませんでした。");
        }

        return name + ": 異常";
    }

    private static string Success(DateTime localNow)
        => "STATUS=SUCCESS\r\nTIMESTAMP=" + Timestamp(localNow) + "\r\n";

    /// <summary>
    /// Lines end in CRLF and keep a fixed key order: STATUS, TIMESTAMP, REASON.
    /// </summary>
    private static string Failure(DateTime localNow, string reason)
        => "STATUS=FAILED\r\nTIMESTAMP=" + Timestamp(localNow) + "\r\nREASON=" + OneLine(reason) + "\r\n";

    /// <summary>
    /// REASON を 1 行に収める。タブと改行は空白 1 つに畳み、前後の空白を除く。
    /// </summary>
    private static string OneLine(string text)
    {
        var sb = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var c in text)
        {
            if (c is '\t' or '\n' or '\r')
            {
                // Leading whitespace is dropped, and runs of tab or newline collapse into one
                // space. For example, "a\r\n\tb" becomes "a b".
                pendingSpace = sb.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(c);
        }
        return sb.ToString().Trim();
    }
}
