using DalleVel.Services;
using Microsoft.UI.Xaml;

namespace DalleVel.Views;

/// <summary>サインイン時の実行の進み具合を 1 行で見せる小さなウィンドウ。閉じると実行を取り消す。</summary>
public sealed partial class ProgressWindow : Window
{
    public ProgressWindow()
    {
        InitializeComponent();
        AppIdentity.Apply(this);
    }

    public void SetMessage(string message)
    {
        // Each message replaces the previous one, so only the latest line is shown.
        MessageText.Text = message;
    }
}
