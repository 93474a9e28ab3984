using DalleVel.Core.Models;

namespace DalleVel.Core.Checks;

public static class HttpChecker
{
    public static HttpCheckResult Evaluate(HttpFetchResult fetch, int expectedStatus)
    {
        if (!fetch.TransportOk)
        {
            return new HttpCheckResult { Ok = false, Error = fetch.Error ?? "通信に失敗しました。" };
        }

        // A missing status becomes 0, which never equals a normal expected status.
        var status = fetch.StatusCode ?? 0;
        if (status != expectedStatus)
        {
            // The "Location:" marker is matched by LastStatusFile.SiteReason, so the text must not
            // change.
            var location = string.IsNullOrWhiteSpace(fetch.Location) ? "" : " Location: " + fetch.Location;
            return new HttpCheckResult { Ok = false, Status = status, Error = $"ステータス {status}（期待 {expectedStatus}）。{location}".Trim() };
        }

        return new HttpCheckResult { Ok = true, Status = status };
    }
}
