/*
 * Shows the consent document in one of two modes. When acceptance is required, OK only proceeds
 * while the agree box is checked, and closing through OK sets Accepted. Otherwise the agree box is
 * hidden, OK just closes the window, and an unlock panel lets the user enter a password to lift
 * the site limit held in the supplied LocalStore.
 */
using DalleVel.Core.Storage;
using DalleVel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalleVel.Views;

public sealed partial class ConsentWindow : Window
{
    private readonly bool _requireAcceptance;
    private readonly LocalStore? _store;

    public ConsentWindow(bool requireAcceptance, LocalStore? store = null)
    {
        InitializeComponent();
        _requireAcceptance = requireAcceptance;
        _store = store;
        AppIdentity.Apply(this);
        DocumentText.Text = AppIdentity.ConsentDocument;
        if (!requireAcceptance)
        {
            AgreeBox.Visibility = Visibility.Collapsed;
            OkButton.Content = "閉じる";
            OkButton.IsEnabled = true;
            UnlockPanel.Visibility = Visibility.Visible;
            ShowUnlockState();
        }

        Activated += OnFirstActivate;
    }

    public bool Accepted { get; private set; }

    private void OnFirstActivate(object sender, WindowActivatedEventArgs args)
    {
        // Unsubscribing first means later activations will not re-center a window the user has
        // moved.
        Activated -= OnFirstActivate;
        WindowPlacement.Center(this, 720, 640);
    }

    private void Agree_Changed(object sender, RoutedEventArgs e)
    {
        if (_requireAcceptance)
        {
            OkButton.IsEnabled = AgreeBox.IsChecked == true;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_requireAcceptance && AgreeBox.IsChecked != true)
        {
            return;
        }

        // In the mode without acceptance, Accepted stays false even after OK, so a true value
        // always means the box was checked.
        Accepted = _requireAcceptance;
        Close();
    }

    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
        // Without a store, or once the limit is already unlocked, the button does nothing.
        if (_store is null || _store.IsSiteLimitUnlocked())
        {
            return;
        }

        if (UnlockPassword.Password != "UNLOCK_PASSWORD_PLACEHOLDER")
        {
            UnlockMessage.Text = "パスワードが違います。";
            UnlockMessage.Visibility = Visibility.Visible;
            return;
        }

        // On a match, the store records the unlock, the field is cleared, and the panel is
        // refreshed so that it shows the unlocked text and hides the form.
        _store.UnlockSiteLimit();
        UnlockPassword.Password = "";
        UnlockMessage.Visibility = Visibility.Collapsed;
        ShowUnlockState();
    }

    private void ShowUnlockState()
    {
        // A missing store counts as locked here, so the form remains shown.
        if (_store?.IsSiteLimitUnlocked() == true)
        {
            UnlockStatus.Text = "制限は解除済みです。サイト数の上限はありません。";
            UnlockForm.Visibility = Visibility.Collapsed;
        }
        else
        {
            UnlockStatus.Text = "未解除のとき、保存できるサイトは2件までです。パスワードが一致すると上限はなくなります。";
            UnlockForm.Visibility = Visibility.Visible;
        }
    }
}
