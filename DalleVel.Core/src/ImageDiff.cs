using System.Threading.Tasks;
using DalleVel.Core.Models;

namespace DalleVel.Core.Checks;

public sealed class ImageDiffResult
{
    /// <summary>
    /// 寸法が一致しない場合は false。その場合 <see cref="MatchPercent"/> は信頼できない。
    /// </summary>
    public bool SizeMatches { get; init; }

    /// <summary>
    /// 除外矩形を差し引いた後に比較できる画素があるか。
    /// 除外矩形が画面全体を覆う設定だと false になり、一致率は未定義のまま残る。
    /// </summary>
    public bool HasComparablePixels { get; init; }

    /// <summary>
    /// ずらし許容範囲内の全組み合わせのうち最も一致した値。
    /// </summary>
    public double MatchPercent { get; init; }

    public int BaselineWidth { get; init; }

    public int BaselineHeight { get; init; }

    public int ActualWidth { get; init; }

    public int ActualHeight { get; init; }
}

/// <summary>
/// 2 枚の <see cref="BgraImage"/> を比較して一致率（%）を求める。≥ 閾値で OK。
/// </summary>
public static class ImageDiff
{
    public static ImageDiffResult Compare(
        BgraImage baseline,
        BgraImage actual,
        IReadOnlyList<PixelRect> excludeRects,
        int shiftTolerancePx,
        int colorTolerance)
    {
        if (baseline.Width != actual.Width || baseline.Height != actual.Height)
        {
            return new ImageDiffResult
            {
                SizeMatches = false,
                BaselineWidth = baseline.Width,
                BaselineHeight = baseline.Height,
                ActualWidth = actual.Width,
                ActualHeight = actual.Height,
            };
        }

        int width = baseline.Width;
        int height = baseline.Height;

        // 除外マスクは全ずらし位置で共通。ずらし位置ごとに再計算しない。
        bool[] excluded = new bool[width * height];
        // Rects are clamped to the image, and a negative W or H counts as 0, so out-of-range rects
        // are harmless.
        foreach (var rect in excludeRects)
        {
            int x0 = Math.Clamp(rect.X, 0, width);
            int y0 = Math.Clamp(rect.Y, 0, height);
            int x1 = Math.Clamp(rect.X + Math.Max(rect.W, 0), 0, width);
            int y1 = Math.Clamp(rect.Y + Math.Max(rect.H, 0), 0, height);
            for (int y = y0; y < y1; y++)
            {
                int row = y * width;
                for (int x = x0; x < x1; x++)
                {
                    excluded[row + x] = true;
                }
            }
        }

        // A tolerance of n tries (2n+1)² offsets. For example, n = 2 gives 25 calls to Score.
        int shift = Math.Max(0, shiftTolerancePx);

        // 各 dy を並列に評価し、一致率が最も高い (Match, Compared) を残す。
        // 比率は割り算ではなく掛け算で比較する。
        long bestMatch = 0;
        long bestCompared = 0;
        bool found = false;
        var gate = new object();
        Parallel.For(-shift, shift + 1, dy =>
        {
            for (int dx = -shift; dx <= shift; dx++)
            {
                var (match, compared) = Score(
                    baseline.Pixels, actual.Pixels, excluded, width, height, dx, dy, colorTolerance);
                if (compared != 0)
                {
                    lock (gate)
                    {
                        // Cross-multiplying compares match/compared ratios exactly, without
                        // floating-point rounding. Ties keep whichever offset arrived first, which
                        // can vary between runs.
                        if (!found || match * bestCompared > bestMatch * compared)
                        {
                            found = true;
                            bestMatch = match;
                            bestCompared = compared;
                        }
                    }
                }
            }
        });

        // This happens when every offset had zero comparable pixels, for example when exclusions
        // cover the whole overlap.
        if (!found || bestCompared == 0)
        {
            return new ImageDiffResult
            {
                SizeMatches = true,
                HasComparablePixels = false,
                BaselineWidth = width,
                BaselineHeight = height,
                ActualWidth = width,
                ActualHeight = height,
            };
        }

        return new ImageDiffResult
        {
            SizeMatches = true,
            HasComparablePixels = true,
            MatchPercent = bestMatch * 100.0 / bestCompared,
            BaselineWidth = width,
            BaselineHeight = height,
            ActualWidth = width,
            ActualHeight = height,
        };
    }

    /// <summary>
    /// base の (x, y) に actual の (x+dx, y+dy) を対にして一致する画素を数える。
    /// 比較するのは、ずらした先が画像内に収まり、かつ除外マスクにかかっていない画素。
    /// 色味の差の判定に α は含めない。
    /// </summary>
    private static (long Match, long Compared) Score(
        byte[] baseline,
        byte[] actual,
        bool[] excluded,
        int width,
        int height,
        int dx,
        int dy,
        int colorTolerance)
    {
        // These bounds keep y+dy and x+dx inside the image. For example, with height 100 and dy =
        // -3, y runs from 3 to 99.
        int yStart = Math.Max(0, -dy);
        int yEnd = Math.Min(height, height - dy);
        int xStart = Math.Max(0, -dx);
        int xEnd = Math.Min(width, width - dx);

        long match = 0;
        long compared = 0;
        for (int y = yStart; y < yEnd; y++)
        {
            int baseRow = y * width;
            int actualRow = (y + dy) * width;
            for (int x = xStart; x < xEnd; x++)
            {
                // Exclusion is judged at the baseline coordinate only, not at the shifted actual
                // one.
                if (excluded[baseRow + x])
                {
                    continue;
                }
                compared++;
                int bi = (baseRow + x) * 4;
                int ai = (actualRow + x + dx) * 4;
                // Pixels are BGRA with 4 bytes each. Only B, G and R are compared, and each must
                // be within the tolerance.
                if (Math.Abs(baseline[bi] - actual[ai]) <= colorTolerance &&
                    Math.Abs(baseline[bi + 1] - actual[ai + 1]) <= colorTolerance &&
                    Math.Abs(baseline[bi + 2] - actual[ai + 2]) <= colorTolerance)
                {
                    match++;
                }
            }
        }
        return (match, compared);
    }
}
