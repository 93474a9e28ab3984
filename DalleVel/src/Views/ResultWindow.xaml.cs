using DalleVel.Core.Checks;
using DalleVel.Core.Models;
using DalleVel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace DalleVel.Views;

/// <summary>サインイン時の実行で異常があったときの結果。サイトごとの行と撮影画像、メールの通知を出す。</summary>
public sealed partial class ResultWindow : Window
{
    private readonly Action _showMain;

    public ResultWindow(IReadOnlyList<SiteCheckResult> results, Action showMain, string? mailNotice)
    {
        InitializeComponent();
        AppIdentity.Apply(this);
        _showMain = showMain;
        // Only an Overall of Failed is counted; skipped sites are not.
        int failed = results.Count(result => result.Overall == CheckStatuses.Failed);
        SummaryText.Text = $"{results.Count} 件中 {failed} 件が異常です。";
        // The notice is made visible only when one is given.
        if (mailNotice is not null)
        {
            MailNoticeText.Text = mailNotice;
            MailNoticeText.Visibility = Visibility.Visible;
        }
        foreach (SiteCheckResult result in results)
        {
            SitePanels.Children.Add(SitePanel(result));
        }
        // The handler removes itself on first run, so refocusing the window later never moves it
        // back to the center.
        Activated += OnFirstActivate;
    }

    /// <summary>1 サイト分の結果：判定と名前、HTTP・文字列・キャプチャの各行、撮影画像があればその画像。</summary>
    internal static StackPanel SitePanel(SiteCheckResult result)
    {
        // The fixed width gives every site column the same size.
        StackPanel panel = new() { Width = 240, Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{CheckText.OverallLabel(result.Overall)}  {result.Name}",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources[result.Overall == CheckStatuses.Failed ? "NgInkBrush" : "InkBrush"]
        });
        panel.Children.Add(new TextBlock { Text = CheckText.HttpLine(result), Foreground = (Brush)Application.Current.Resources["MutedBrush"], TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = CheckText.BodyLine(result.Body), Foreground = (Brush)Application.Current.Resources["MutedBrush"], TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = CheckText.ScreenshotLine(result.Screenshot), Foreground = (Brush)Application.Current.Resources["MutedBrush"], TextWrapping = TextWrapping.Wrap });
        // The image is added only while the file still exists; a purged run folder or a capture
        // that never happened shows text only.
        if (result.Screenshot.PathActual is { } path && File.Exists(path))
        {
            panel.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri(path)),
                Height = 180,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left
            });
        }
        return panel;
    }

    private void OnFirstActivate(object sender, WindowActivatedEventArgs args)
    {
        Activated -= OnFirstActivate;
        WindowPlacement.Center(this, 880, 640);
    }

    private void ShowMain_Click(object sender, RoutedEventArgs e)
    {
        _showMain();
    }
}
