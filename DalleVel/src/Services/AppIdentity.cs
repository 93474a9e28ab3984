using Microsoft.UI.Xaml;

namespace DalleVel.Services;

/// <summary>ウィンドウの題名と、初回起動時に同意を求める文書。</summary>
public static class AppIdentity
{
    public const string DisplayName = "サイト表示確認ツール（DalleVel）";

    /// <summary>
    /// The folder named here must match the store path in AppServices, and the deletion promise
    /// matches PurgeOldRuns.
    /// </summary>
    public const string ConsentDocument =
        "サイト表示確認ツール（DalleVel）について\n\n" +
        "このツールは、登録したサイトが正しく表示されているかを確認します。\n\n" +
        "・登録した URL にアクセスし、HTTP のステータスと、指定した文字列が本文に含まれるかを確認します。\n" +
        "・画像比較を使うサイトは、ページを画面に描画して撮影し、基準画像と比べます。\n" +
        "・チェックは手動で実行するほか、設定するとサインイン時に自動で実行します。\n\n" +
        "保存するもの\n" +
        "・設定、登録したサイト、基準画像、実行ごとの撮影画像、最終結果ファイル、メールの送信記録は、" +
        "このパソコンの %LOCALAPPDATA%\\DalleVel フォルダにだけ保存します。\n" +
        "・実行ごとの撮影画像は、設定した保持日数を過ぎると削除します。\n\n" +
        "送信するもの\n" +
        "・チェックのために、登録した URL へアクセスします。\n" +
        "・結果メールは、メールの設定をしたときだけ、指定した SMTP サーバーから指定した宛先へ送ります。\n" +
        "・これ以外に、情報を外部へ送ることはありません。\n\n" +
        "内容を確認し、同意する場合は「同意する」にチェックを入れて OK を押してください。";

    public static void Apply(Window window)
    {
        window.Title = DisplayName;
    }
}
