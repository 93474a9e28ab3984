using DalleVel.Core.Models;

namespace DalleVel.Core.Checks;

public static class BodyContainsChecker
{
    /// <summary>
    /// 応答済み・期待ステータス一致・本文取得済みの場合のみ検査対象。
    /// それ以外はスキップ扱い（文字列が見つからない以前に参照元が取れていないため）。
    /// </summary>
    public static BodyCheckResult Evaluate(Site site, HttpFetchResult fetch, HttpCheckResult http)
    {
        if (!site.UseBodyContains)
        {
            return new BodyCheckResult { Status = CheckStatuses.Skipped };
        }

        if (!http.Ok)
        {
            // Status is null only when the transport failed, so it separates "no response" from
            // "wrong status".
            var reason = http.Status is null
                ? "応答がないため文字列チェックをスキップしました。"
                : "ステータスが期待と異なるため文字列チェックをスキップしました。";
            return new BodyCheckResult { Status = CheckStatuses.Skipped, Detail = reason };
        }

        if (!string.IsNullOrEmpty(fetch.BodyDecodeError))
        {
            return new BodyCheckResult { Status = CheckStatuses.Failed, Detail = fetch.BodyDecodeError };
        }

        if (fetch.Body is null)
        {
            return new BodyCheckResult { Status = CheckStatuses.Failed, Detail = "本文を取得できませんでした。" };
        }

        // The match is ordinal: it is case-sensitive and ignores culture.
        return fetch.Body.Contains(site.BodyContains, StringComparison.Ordinal)
            ? new BodyCheckResult { Status = CheckStatuses.Ok }
            : new BodyCheckResult { Status = CheckStatuses.Failed, Detail = "指定文字列が本文にありません。" };
    }
}
