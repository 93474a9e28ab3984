namespace DalleVel.Core.Models;

/// <summary>
/// チェック状態文字列。<see cref="SiteCheckResult.Overall"/> / <see cref="BodyCheckResult.Status"/> /
/// <see cref="ScreenshotCheckResult.Status"/> は <see cref="string"/> で運ぶため、
/// 判定・設定を行うコードはこの定数を使う（"failed" のような生リテラルを散らさない）。
/// </summary>
public static class CheckStatuses
{
    /// <summary>チェック通過。</summary>
    public const string Ok = "ok";

    /// <summary>チェックが実施された結果の不合格（NG）。</summary>
    public const string Failed = "failed";

    /// <summary>未実行。</summary>
    public const string Skipped = "skipped";

    /// <summary>画像キャプチャ段階でチェックを完了できなかった（取得失敗 / 基準画像なし / サイズ不一致）。
    /// 不一致の Failed とは別値。</summary>
    public const string CaptureFailed = "capture_failed";
}
