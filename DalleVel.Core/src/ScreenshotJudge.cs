using DalleVel.Core.Models;

namespace DalleVel.Core.Checks;

/// <summary>
/// 画像キャプチャチェックの判定（キャプチャ失敗 / 基準画像がない / 一致率 >= 閾値）。
/// </summary>
public static class ScreenshotJudge
{
    /// <summary>
    /// Checks run in a fixed order (capture, baseline, size, comparable pixels, threshold), and the
    /// first failing one decides the result, so the Detail always names the earliest problem.
    /// </summary>
    public static ScreenshotCheckResult Judge(
        BaselineLoad baseline,
        PageCaptureResult capture,
        string? actualPath,
        Site site,
        AppSettings settings)
    {
        if (!capture.Success || capture.Image is null)
        {
            return new ScreenshotCheckResult
            {
                Status = CheckStatuses.CaptureFailed,
                Detail = capture.Error ?? "キャプチャに失敗しました。",
                PathBaseline = baseline.Exists ? baseline.Path : null,
            };
        }

        // A missing baseline is reported as CaptureFailed rather than Failed, so it is not
        // confused with a real visual mismatch.
        if (baseline.Image is null)
        {
            return new ScreenshotCheckResult
            {
                Status = CheckStatuses.CaptureFailed,
                Detail = baseline.Error ?? "基準画像がありません。",
                PathActual = actualPath,
            };
        }

        var diff = ImageDiff.Compare(
            baseline.Image,
            capture.Image,
            site.ExcludeRects,
            settings.ShiftTolerancePx,
            settings.ColorTolerance);

        // When sizes differ, MatchPercent is not meaningful, so it is left unset here.
        if (!diff.SizeMatches)
        {
            return new ScreenshotCheckResult
            {
                Status = CheckStatuses.CaptureFailed,
                Detail = $"画像サイズが基準と違います（基準 {diff.BaselineWidth}×{diff.BaselineHeight}、今回 {diff.ActualWidth}×{diff.ActualHeight}）。基準画像を取り直してください。",
                PathBaseline = baseline.Path,
                PathActual = actualPath,
            };
        }

        if (!diff.HasComparablePixels)
        {
            return new ScreenshotCheckResult
            {
                Status = CheckStatuses.Failed,
                Detail = "比較できる画素がありません。除外矩形が画面全体を覆っていないか確認してください。",
                PathBaseline = baseline.Path,
                PathActual = actualPath,
            };
        }

        // The threshold test is inclusive: for example, a match of 95.0% passes a threshold of 95.
        if (diff.MatchPercent >= site.MatchThresholdPercent)
        {
            return new ScreenshotCheckResult
            {
                Status = CheckStatuses.Ok,
                MatchPercent = diff.MatchPercent,
                PathBaseline = baseline.Path,
                PathActual = actualPath,
            };
        }

        return new ScreenshotCheckResult
        {
            Status = CheckStatuses.Failed,
            MatchPercent = diff.MatchPercent,
            Detail = $"不一致（{diff.MatchPercent:0.0}% / 閾値 {site.MatchThresholdPercent}%）",
            PathBaseline = baseline.Path,
            PathActual = actualPath,
        };
    }
}
