namespace DalleVel.Core.Models;

/// <summary>登録されたチェック対象のサイト。</summary>
public sealed class Site
{
    /// <summary>
    /// The baseline file is named from the Id (Id + ".png"), so changing an Id leaves its baseline
    /// behind.
    /// </summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Url { get; set; } = "";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Kept within 100 to 599 by the validator.
    /// </summary>
    public int ExpectedStatus { get; set; } = 200;

    public bool UseBodyContains { get; set; }

    public string BodyContains { get; set; } = "";

    public bool UseScreenshotCompare { get; set; }

    /// <summary>
    /// Kept within 1 to 100 by the validator.
    /// </summary>
    public int MatchThresholdPercent { get; set; } = 95;

    /// <summary>両方が指定されたときだけ既定ビューポートの代わりに使う。</summary>
    public int? ViewportWidth { get; set; }

    public int? ViewportHeight { get; set; }

    /// <summary>比較から外す領域（基準画像のピクセル座標）。</summary>
    public List<PixelRect> ExcludeRects { get; set; } = [];

    /// <summary>除外矩形も含めた複製。編集中のフォームが一覧のサイトを書き換えないようにする。</summary>
    public Site Clone()
    {
        // The shallow copy shares only the list; strings and numbers need no deep copy, so the
        // list alone is rebuilt.
        var copy = (Site)MemberwiseClone();
        copy.ExcludeRects = ExcludeRects.Select(rect => new PixelRect
        {
            X = rect.X, Y = rect.Y, W = rect.W, H = rect.H
        }).ToList();
        return copy;
    }
}

/// <summary>ピクセル単位の矩形。</summary>
public sealed class PixelRect
{
    public int X { get; set; }

    public int Y { get; set; }

    public int W { get; set; }

    public int H { get; set; }
}
