/*
 * Unit tests ImageDiff.Compare and ScreenshotJudge.Judge on small images from TestSupport.Image.
 * Compare takes the baseline, the actual image, the exclude rectangles, a shift tolerance in
 * pixels and a colour tolerance, as the tests use them. Judge is checked problem by problem, each
 * time changing one input so that the next rule in its order decides the result.
 */
using DalleVel.Core.Checks;
using DalleVel.Core.Models;

namespace DalleVel.Core.Tests;

public sealed class ScreenshotRuleTests
{
    /// <summary>
    /// The byte casts wrap without checking, so x = -2 gives (byte)(-40) = 216.
    /// </summary>
    private static readonly Func<int, int, (byte, byte, byte)> Stripes = (x, y) => ((byte)(x * 20), (byte)(y * 30), 0);

    [Fact]
    public void ImageDiff_IgnoresExcludedPixels()
    {
        var baseline = TestSupport.Image(10, 10, Stripes);
        // The left half, 50 of the 100 pixels, is white, which gives 50%.
        var actual = TestSupport.Image(10, 10, (x, y) => x < 5 ? ((byte)255, (byte)255, (byte)255) : Stripes(x, y));

        Assert.Equal(50.0, ImageDiff.Compare(baseline, actual, [], 0, 0).MatchPercent);
        // The rectangle covers exactly the white half, so only matching pixels remain.
        Assert.Equal(100.0, ImageDiff.Compare(baseline, actual, [new PixelRect { X = 0, Y = 0, W = 5, H = 10 }], 0, 0).MatchPercent);
    }

    [Fact]
    public void ImageDiff_FindsAShiftWithinTheTolerance()
    {
        var baseline = TestSupport.Image(12, 8, Stripes);
        // Content moved right by 2: moved(x) equals baseline(x-2), so a tolerance of 1 falls short
        // and 2 reaches it.
        var moved = TestSupport.Image(12, 8, (x, y) => Stripes(x - 2, y));

        Assert.True(ImageDiff.Compare(baseline, moved, [], 1, 0).MatchPercent < 100.0);
        Assert.Equal(100.0, ImageDiff.Compare(baseline, moved, [], 2, 0).MatchPercent);
    }

    [Fact]
    public void ImageDiff_AllowsColourDifferencesUpToTheTolerance()
    {
        var baseline = TestSupport.Image(4, 4, (x, y) => (100, 100, 100));
        // Red is off by 16 in columns 0–1 and by 17 in columns 2–3; with a tolerance of 16, 8 of
        // 16 pixels match, so the limit is inclusive.
        var actual = TestSupport.Image(4, 4, (x, y) => (x < 2 ? (byte)116 : (byte)117, 100, 100));

        Assert.Equal(50.0, ImageDiff.Compare(baseline, actual, [], 0, 16).MatchPercent);
    }

    [Fact]
    public void ImageDiff_ReportsSizeMismatchAndNothingComparable()
    {
        var baseline = TestSupport.Image(4, 4, Stripes);

        var size = ImageDiff.Compare(baseline, TestSupport.Image(5, 4, Stripes), [], 0, 0);
        Assert.False(size.SizeMatches);
        Assert.Equal((4, 5), (size.BaselineWidth, size.ActualWidth));
        // A rectangle larger than the image, starting off its edge, still covers every pixel,
        // leaving nothing to compare.
        var covered = ImageDiff.Compare(baseline, baseline, [new PixelRect { X = -1, Y = -1, W = 10, H = 10 }], 2, 0);
        Assert.True(covered.SizeMatches);
        Assert.False(covered.HasComparablePixels);
    }

    [Fact]
    public void Judge_ReportsTheFirstProblem_InCaptureBaselineSizeComparableThresholdOrder()
    {
        var site = new Site { MatchThresholdPercent = 50 };
        var settings = new AppSettings { ShiftTolerancePx = 0, ColorTolerance = 0 };
        var image = TestSupport.Image(4, 4, Stripes);
        // Right half replaced by (1,2,3), which differs from Stripes there (R would be 40 or 60),
        // so exactly 50% matches.
        var half = TestSupport.Image(4, 4, (x, y) => x < 2 ? Stripes(x, y) : ((byte)1, (byte)2, (byte)3));
        var captured = new PageCaptureResult { Success = true, Image = image };
        var baseline = new BaselineLoad { Exists = true, Path = "base.png", Image = image };
        ScreenshotCheckResult Judge(BaselineLoad b, PageCaptureResult c) => ScreenshotJudge.Judge(b, c, "now.png", site, settings);

        // The capture is checked first, so the empty baseline does not matter and the capture's
        // own error becomes the detail.
        var noCapture = Judge(new BaselineLoad(), new PageCaptureResult { Success = false, Error = "時間切れ" });
        Assert.Equal((CheckStatuses.CaptureFailed, "時間切れ"), (noCapture.Status, noCapture.Detail));
        // A baseline load error wins once the capture has succeeded.
        var noBaseline = Judge(new BaselineLoad { Exists = true, Error = "壊れています" }, captured);
        Assert.Equal((CheckStatuses.CaptureFailed, "壊れています"), (noBaseline.Status, noBaseline.Detail));
        var size = Judge(baseline, new PageCaptureResult { Success = true, Image = TestSupport.Image(4, 5, Stripes) });
        Assert.Equal(CheckStatuses.CaptureFailed, size.Status);
        Assert.StartsWith("画像サイズが基準と違います（基準 4×4、今回 4×5）", size.Detail);
        // Excluding all 16 pixels is a plain Failed, not CaptureFailed.
        site.ExcludeRects = [new PixelRect { W = 4, H = 4 }];
        Assert.Equal(CheckStatuses.Failed, Judge(baseline, captured).Status);
        site.ExcludeRects = [];
        // Exactly 50% against a threshold of 50 passes, so the threshold is inclusive.
        var atThreshold = Judge(baseline, new PageCaptureResult { Success = true, Image = half });
        Assert.Equal((CheckStatuses.Ok, 50.0), (atThreshold.Status, atThreshold.MatchPercent));
        site.MatchThresholdPercent = 51;
        var below = Judge(baseline, new PageCaptureResult { Success = true, Image = half });
        // The detail shows the percent with one decimal place and the threshold as an integer.
        Assert.Equal((CheckStatuses.Failed, "不一致（50.0% / 閾値 51%）"), (below.Status, below.Detail));
    }
}
