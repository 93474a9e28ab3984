/*
 * Runs the main editing window for the list of monitored sites. Sites live in memory, and any site
 * added but not yet saved is tracked by ID as pending. Form fields are read into a clone of the
 * selected Site, validated, then copied back, and only non-pending sites are written through the
 * store. The window also captures a baseline screenshot, lets the user drag exclusion rectangles
 * over its preview (mapped between display and image pixels), runs checks over all stored sites
 * and shows the results. The _loading flag keeps list rebuilds from re-entering the selection
 * handler, and _previewGeneration drops stale preview loads.
 */
using System.Globalization;
using DalleVel.Core.Checks;
using DalleVel.Core.Models;
using DalleVel.Core.Validation;
using DalleVel.Services;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using System.Linq;
using Windows.Foundation;

namespace DalleVel.Views;

public sealed partial class MainWindow : Window
{
    private readonly AppServices _services;
    /// <summary>
    /// Holds both persisted and pending sites in display order; PersistedSites filters out the
    /// pending ones before every write to the store.
    /// </summary>
    private readonly List<Site> _sites = [];
    /// <summary>
    /// IDs of sites created by Add and not yet saved. Add reuses an existing pending entry rather
    /// than creating another, so this set holds at most one ID.
    /// </summary>
    private readonly HashSet<string> _pendingIds = [];
    /// <summary>
    /// Working copy of the selected site's exclusion rectangles, in image pixels. Entries are
    /// copied in LoadSite and copied out in ReadForm, so drawing never changes the Site until the
    /// form is read back.
    /// </summary>
    private readonly List<PixelRect> _rects = [];
    private readonly ImageCoordinateMapper _mapper = new();
    /// <summary>
    /// Starts true so selection changes raised while the constructor and RefreshList populate the
    /// list are ignored by SiteList_SelectionChanged.
    /// </summary>
    private bool _loading = true;
    private bool _allowClose;
    /// <summary>
    /// Guards StartupCheckBox_Changed so that setting IsChecked from code does not register or
    /// unregister startup again.
    /// </summary>
    private bool _startupReady;
    private bool _dragging;
    private Point _dragStart;
    /// <summary>
    /// Incremented by every preview load; a load that finishes after a newer one has started sees a
    /// different value and discards its result.
    /// </summary>
    private int _previewGeneration;
    /// <summary>
    /// Pixel size of the loaded baseline image. Zero means no preview is shown, which makes
    /// Rect_Pressed ignore drags.
    /// </summary>
    private int _pixelWidth;
    private int _pixelHeight;
    /// <summary>
    /// The open info window, if any; cleared on its Closed event so the next click creates a fresh
    /// one.
    /// </summary>
    private ConsentWindow? _info;

    public MainWindow(AppServices services)
    {
        InitializeComponent();
        AppIdentity.Apply(this);
        _services = services;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1180, 840));
        // Routes the title-bar close through the exit confirmation instead of closing at once.
        AppWindow.Closing += OnAppClosing;
        // Centering waits for the first activation, and the handler unsubscribes itself so it runs
        // only once.
        Activated += OnActivatedOnce;
        _sites.AddRange(services.Store.LoadSites());
        LoadSettingsForm(services.Store.LoadSettings());
        LoadStartupCheck();
        // Selects the first site, or clears the editor when the stored list is empty.
        RefreshList(_sites.FirstOrDefault()?.Id);
        _loading = false;
    }

    private void OnActivatedOnce(object? sender, WindowActivatedEventArgs args)
    {
        Activated -= OnActivatedOnce;
        WindowPlacement.Center(this, 1180, 840);
    }

    private void LoadStartupCheck()
    {
        // Called before IsRegistered is read, so the checkbox shows the state that holds after
        // that call.
        StartupRegistration.RefreshTargetIfRegistered();
        _startupReady = false;
        StartupCheckBox.IsChecked = StartupRegistration.IsRegistered;
        _startupReady = true;
    }

    /// <summary>
    /// On failure the checkbox is reset to the real registration state with the guard lowered, so
    /// the reset does not trigger another attempt, and then the error message is shown.
    /// </summary>
    private async void StartupCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_startupReady) return;
        try
        {
            if (StartupCheckBox.IsChecked == true)
                StartupRegistration.Register();
            else
                StartupRegistration.Unregister();
        }
        catch (Exception ex)
        {
            _startupReady = false;
            StartupCheckBox.IsChecked = StartupRegistration.IsRegistered;
            _startupReady = true;
            await ShowDialog("スタートアップ登録", ex.Message);
        }
    }

    /// <summary>
    /// Setting ItemsSource to null and back makes the list re-read _sites, because a plain List
    /// raises no change notifications. If selectId is null or not found, nothing is selected and
    /// the editor is cleared. LoadSite runs after _loading is lowered.
    /// </summary>
    private void RefreshList(string? selectId)
    {
        _loading = true;
        SiteList.ItemsSource = null;
        SiteList.ItemsSource = _sites;
        SiteList.SelectedItem = _sites.FirstOrDefault(site => site.Id == selectId);
        _loading = false;

        if (SiteList.SelectedItem is Site selected) LoadSite(selected);
        else ClearEditor();
    }

    private void SiteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // When leaving a pending site, its form input is copied into the Site so the input
        // survives switching away. Unsaved edits to an already saved site are not copied and are
        // lost.
        if (e.RemovedItems.FirstOrDefault() is Site removed && _pendingIds.Contains(removed.Id))
        {
            RememberPendingForm(removed);
        }
        if (SiteList.SelectedItem is Site selected) LoadSite(selected);
        else ClearEditor();
    }

    private void LoadSite(Site site)
    {
        NameBox.Text = site.Name;
        UrlBox.Text = site.Url;
        EnabledBox.IsChecked = site.Enabled;
        StatusBox.Value = site.ExpectedStatus;
        BodyFlagBox.IsChecked = site.UseBodyContains;
        BodyBox.Text = site.BodyContains;
        ShotFlagBox.IsChecked = site.UseScreenshotCompare;
        // The threshold is clamped only for display; a stored 0 shows as 1 and a stored 150 shows
        // as 100.
        ThresholdBox.Value = Math.Clamp(site.MatchThresholdPercent, 1, 100);
        ViewportWidthBox.Text = site.ViewportWidth?.ToString(CultureInfo.InvariantCulture) ?? "";
        ViewportHeightBox.Text = site.ViewportHeight?.ToString(CultureInfo.InvariantCulture) ?? "";
        _rects.Clear();
        // Each rectangle is copied so that edits in the editor do not alter the site's own list
        // before saving.
        _rects.AddRange(site.ExcludeRects.Select(rect => new PixelRect
        {
            X = rect.X, Y = rect.Y, W = rect.W, H = rect.H
        }));
        RebuildRectRows();
        SetSiteEditorEnabled(true);
        // Fire-and-forget; LoadPreviewAsync handles its own errors and stale completions.
        _ = LoadPreviewAsync(site.Id);
    }

    /// <summary>
    /// Resets fields to the same defaults a new site gets (status 200, threshold 95) and disables
    /// the editor.
    /// </summary>
    private void ClearEditor()
    {
        NameBox.Text = "";
        UrlBox.Text = "";
        EnabledBox.IsChecked = false;
        StatusBox.Value = 200;
        BodyFlagBox.IsChecked = false;
        BodyBox.Text = "";
        ShotFlagBox.IsChecked = false;
        ThresholdBox.Value = 95;
        ViewportWidthBox.Text = "";
        ViewportHeightBox.Text = "";
        _rects.Clear();
        RebuildRectRows();
        ClearPreview();
        SetSiteEditorEnabled(false);
    }

    private void SetSiteEditorEnabled(bool enabled)
    {
        // RunButton.IsEnabled doubles as the not-busy flag, since SetBusy clears it, so the editor
        // stays locked during a capture or run.
        SiteEditor.IsEnabled = enabled && RunButton.IsEnabled;
        EmptySiteHint.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The registration limit applies only when no pending entry exists. With two saved sites and
    /// the store not unlocked, a dialog blocks adding. An existing pending entry is selected
    /// instead of creating a second one.
    /// </summary>
    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        Site? pending = _sites.FirstOrDefault(site => _pendingIds.Contains(site.Id));
        int savedCount = _sites.Count(site => !_pendingIds.Contains(site.Id));
        if (pending is null && !_services.Store.IsSiteLimitUnlocked() && savedCount >= 2)
        {
            await ShowDialog("登録制限中", "登録制限中です。（i）からパスワードを入力し、制限を解除してください。", "OK", primary: true);
            return;
        }

        if (pending is null)
        {
            pending = new Site
            {
                Id = Guid.NewGuid().ToString("D"),
                Name = "",
                Url = "",
                Enabled = true,
                ExpectedStatus = 200,
                MatchThresholdPercent = 95
            };
            _pendingIds.Add(pending.Id);
            _sites.Add(pending);
            RefreshList(pending.Id);
        }
        else if (SiteList.SelectedItem != pending)
        {
            SiteList.SelectedItem = pending;
        }

        // Layout is updated first so the scroll viewer knows the new content before jumping to the
        // top without animation.
        EditorScroll.UpdateLayout();
        EditorScroll.ChangeView(0, 0, null, true);
    }

    private void Info_Click(object sender, RoutedEventArgs e)
    {
        if (_info is not null)
        {
            _info.Activate();
            return;
        }
        // Opened without requiring acceptance, unlike a startup consent flow.
        _info = new ConsentWindow(requireAcceptance: false, store: _services.Store);
        _info.Closed += (_, _) => _info = null;
        _info.Activate();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        ShowExitConfirm();
    }

    private void OnAppClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Closing goes through only after ExitYes_Click has set _allowClose; every other close is
        // cancelled and shows the overlay.
        if (_allowClose) return;
        args.Cancel = true;
        ShowExitConfirm();
    }

    private void ShowExitConfirm()
    {
        ExitOverlay.Visibility = Visibility.Visible;
        ExitNoButton.Focus(FocusState.Programmatic);
    }

    private void ExitNo_Click(object sender, RoutedEventArgs e)
    {
        ExitOverlay.Visibility = Visibility.Collapsed;
    }

    private void ExitYes_Click(object sender, RoutedEventArgs e)
    {
        // Must be set before Close so that OnAppClosing lets this close proceed.
        _allowClose = true;
        Close();
    }

    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape only dismisses the exit overlay while it is visible; otherwise the key is left
        // unhandled.
        if (e.Key != Windows.System.VirtualKey.Escape || ExitOverlay.Visibility != Visibility.Visible) return;
        ExitOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    /// <summary>
    /// A pending site is discarded without touching the store. A saved site also has its baseline
    /// image deleted and the persisted list rewritten. Afterwards the first saved site is selected,
    /// falling back to any remaining (pending) site, or an empty editor.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SiteList.SelectedItem is not Site site) return;
        bool pending = _pendingIds.Contains(site.Id);
        string label = string.IsNullOrWhiteSpace(site.Name) ? "未保存のサイト" : site.Name;
        var confirmed = new ContentDialog
        {
            Title = pending ? "入力を破棄" : "サイトを削除",
            Content = pending ? $"{label} はまだ保存されていません。破棄します。" : $"{label} を削除します。基準画像も消します。過去の実行結果は保持期限まで残します。",
            PrimaryButtonText = pending ? "破棄" : "削除",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        // The default button is Cancel, so pressing Enter does not delete.
        if (await confirmed.ShowAsync() != ContentDialogResult.Primary) return;
        if (!pending) _services.Store.DeleteBaseline(site.Id);
        _sites.Remove(site);
        _pendingIds.Remove(site.Id);
        if (!pending) _services.Store.SaveSites(PersistedSites());
        RefreshList(_sites.FirstOrDefault(item => !_pendingIds.Contains(item.Id))?.Id ?? _sites.FirstOrDefault()?.Id);
    }

    /// <summary>
    /// SaveSelected both validates and writes. On failure its error lines are joined into one
    /// dialog.
    /// </summary>
    private async void SaveSite_Click(object sender, RoutedEventArgs e)
    {
        if (SiteList.SelectedItem is not Site) return;
        if (SaveSelected(out List<string> errors))
        {
            await ShowDialog("保存しました", "サイトの設定を書き込みました。");
        }
        else if (errors.Count > 0)
        {
            await ShowDialog("保存できません", string.Join(Environment.NewLine, errors));
        }
    }

    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        if (SaveSettings(out List<string> errors))
        {
            await ShowDialog("保存しました", "アプリ設定を書き込みました。");
        }
        else
        {
            await ShowDialog("保存できません", string.Join(Environment.NewLine, errors));
        }
    }

    /// <summary>
    /// Capturing a baseline requires a saved site. The current form and settings are saved first so
    /// the capture uses exactly what is shown. Settings are then reloaded from the store and the
    /// viewport is resolved from the site or the defaults.
    /// </summary>
    private async void SaveBaseline_Click(object sender, RoutedEventArgs e)
    {
        if (SiteList.SelectedItem is not Site site)
        {
            await ShowDialog("基準画像", "先にサイトを選んでください。");
            return;
        }
        if (_pendingIds.Contains(site.Id))
        {
            await ShowDialog("基準画像", "このサイトはまだ保存されていません。「サイトを保存」で作成してから取得してください。");
            return;
        }
        if (!SaveSelected(out List<string> errors))
        {
            await ShowDialog("基準画像", string.Join(Environment.NewLine, errors));
            return;
        }
        if (!SaveSettings(out List<string> settingErrors))
        {
            await ShowDialog("基準画像", string.Join(Environment.NewLine, settingErrors));
            return;
        }

        AppSettings settings = _services.Store.LoadSettings();
        // Looked up again by Id after SaveSelected has refreshed the list.
        Site saved = _sites.First(item => item.Id == site.Id);
        (int width, int height) = CheckOrchestrator.ResolveViewport(saved, settings);
        SetBusy(true);
        ShowResultCard();
        ResultTitle.Text = "基準画像";
        ResultSummary.Text = $"{saved.Name} キャプチャ中…";
        CaptureStrip.Children.Clear();
        try
        {
            PageCaptureResult result = await _services.Capture.CaptureAsync(
                saved.Url,
                width,
                height,
                settings.UserAgent,
                settings.CaptureSettleMs,
                settings.CaptureTimeoutSeconds,
                CancellationToken.None);
            // A failed capture or missing PNG data leaves the existing baseline untouched; the
            // finally block still releases the capture and clears busy.
            if (!result.Success || result.PngBytes is null)
            {
                await ShowDialog("基準画像", result.Error ?? "キャプチャに失敗しました。");
                return;
            }

            // The new baseline replaces the preview; existing exclusion rectangles are kept and
            // redrawn over it.
            _services.Store.SaveBaseline(saved.Id, result.PngBytes);
            await LoadPreviewAsync(saved.Id);
            await ShowDialog("基準画像", "今のページを撮って、基準画像にしました。除外矩形はドラッグで追加できます。");
        }
        finally
        {
            _services.Capture.Release();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Refuses to run while the selected site is pending. Otherwise it saves the selected site (if
    /// any) and the settings, then checks every site loaded back from the store, not just the
    /// selected one.
    /// </summary>
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (SiteList.SelectedItem is Site selectedBeforeSave && _pendingIds.Contains(selectedBeforeSave.Id))
        {
            await ShowDialog("チェックを始めません", "このサイトはまだ保存されていません。「サイトを保存」で作成してからチェックしてください。");
            return;
        }

        if (SiteList.SelectedItem is not null && !SaveSelected(out List<string> siteErrors))
        {
            await ShowDialog("チェックを始めません", string.Join(Environment.NewLine, siteErrors));
            return;
        }

        if (!SaveSettings(out List<string> settingErrors))
        {
            await ShowDialog("チェックを始めません", string.Join(Environment.NewLine, settingErrors));
            return;
        }

        AppSettings settings = _services.Store.LoadSettings();
        IReadOnlyList<Site> sites = _services.Store.LoadSites();
        SetBusy(true);
        ShowResultCard();
        ResultTitle.Text = "この実行";
        ResultSummary.Text = "チェックしています…";
        CaptureStrip.Children.Clear();
        try
        {
            // Created on the UI thread, so Progress<T> posts each update back to it and the
            // summary text can be set directly.
            var progress = new Progress<CheckProgress>(update =>
            {
                ResultSummary.Text = update.Message;
            });
            IReadOnlyList<SiteCheckResult> results = await _services.RunAsync(settings, sites, progress, CancellationToken.None);
            ShowRun(results);
        }
        catch (Exception ex)
        {
            // A failure of the whole run is recorded as the last status and shown in the summary
            // line rather than in a dialog.
            _services.Store.SaveLastStatus(LastStatusFile.ForException(DateTime.Now, ex.Message));
            ResultSummary.Text = ex.Message;
        }
        finally
        {
            _services.Capture.Release();
            SetBusy(false);
        }
    }

    private void ShowResultCard()
    {
        ResultCard.Visibility = Visibility.Visible;
        SetResultOpen(true);
    }

    private void ResultToggle_Click(object sender, RoutedEventArgs e)
    {
        // Toggles based on the current visibility of the result area.
        SetResultOpen(ResultScroll.Visibility != Visibility.Visible);
    }

    private void SetResultOpen(bool open)
    {
        ResultScroll.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        ResultToggleButton.Content = open ? "▽ 閉じる" : "△ 開く";
    }

    private void ShowRun(IReadOnlyList<SiteCheckResult> results)
    {
        // The summary is chosen in order. Zero results means no targets, which must be tested
        // first because All is true on an empty list. All skipped means no enabled sites.
        // Otherwise the failed count decides; for example, 5 results with 2 failed reads "5 件中 2
        // 件が異常です。".
        int failed = results.Count(result => result.Overall == CheckStatuses.Failed);
        _services.Store.SaveLastStatus(LastStatusFile.ForResults(results, DateTime.Now));
        ShowResultCard();
        ResultSummary.Text = results.Count == 0
            ? "チェック対象のサイトがありません"
            : results.All(result => result.Overall == CheckStatuses.Skipped)
                ? "有効なサイトがありません"
                : failed == 0 ? $"{results.Count} 件を確認しました。異常はありません。" : $"{results.Count} 件中 {failed} 件が異常です。";

        CaptureStrip.Children.Clear();
        foreach (SiteCheckResult result in results)
        {
            CaptureStrip.Children.Add(ResultWindow.SitePanel(result));
        }
    }

    /// <summary>
    /// Returns true with no errors when nothing is selected. Form errors stop the save before the
    /// Site is touched. After copying, the limit is checked for a pending site, then every
    /// persisted site plus the selected one is revalidated with name-prefixed messages. Only when
    /// all pass is the pending flag dropped, the list written and refreshed.
    /// </summary>
    private bool SaveSelected(out List<string> errors)
    {
        errors = [];
        if (SiteList.SelectedItem is not Site selected) return true;

        Site edited = ReadForm(selected, errors);
        errors.AddRange(SettingsValidator.ValidateSite(edited));
        if (errors.Count > 0) return false;

        // Copied before the limit check, so a blocked pending site still keeps its input.
        Copy(edited, selected);
        // For example, with two saved sites, a pending third and the store locked, the save is
        // refused.
        if (_pendingIds.Contains(selected.Id) && !_services.Store.IsSiteLimitUnlocked() && PersistedSites().Count >= 2)
        {
            errors.Add("登録制限中です。（i）からパスワードを入力し、制限を解除してください。");
            return false;
        }

        List<string> allErrors = _sites
            .Where(item => item.Id == selected.Id || !_pendingIds.Contains(item.Id))
            .SelectMany(item => SettingsValidator.ValidateSite(item).Select(error => $"{item.Name}: {error}"))
            .ToList();
        if (allErrors.Count > 0)
        {
            errors = allErrors;
            return false;
        }

        _pendingIds.Remove(selected.Id);
        _services.Store.SaveSites(PersistedSites());
        RefreshList(selected.Id);
        return true;
    }

    private void RememberPendingForm(Site site)
    {
        // Errors are discarded here, so a non-integer viewport entry is stored as null on the
        // pending site.
        Copy(ReadForm(site, []), site);
    }

    private List<Site> PersistedSites()
    {
        return _sites.Where(site => !_pendingIds.Contains(site.Id)).ToList();
    }

    private Site ReadForm(Site source, List<string> errors)
    {
        // Starting from a clone keeps the Id and any fields the form does not show. Name and URL
        // are trimmed; body text is kept as typed.
        Site site = source.Clone();
        site.Name = NameBox.Text.Trim();
        site.Url = UrlBox.Text.Trim();
        site.Enabled = EnabledBox.IsChecked == true;
        site.ExpectedStatus = ReadNumber(StatusBox, 200);
        site.UseBodyContains = BodyFlagBox.IsChecked == true;
        site.BodyContains = BodyBox.Text;
        site.UseScreenshotCompare = ShotFlagBox.IsChecked == true;
        site.MatchThresholdPercent = ReadNumber(ThresholdBox, 95);
        site.ViewportWidth = ParseOptional(ViewportWidthBox.Text, "ビューポート幅", out string? widthError);
        site.ViewportHeight = ParseOptional(ViewportHeightBox.Text, "ビューポート高さ", out string? heightError);
        if (widthError is not null) errors.Add(widthError);
        if (heightError is not null) errors.Add(heightError);
        site.ExcludeRects = _rects.Select(rect => new PixelRect
        {
            X = rect.X, Y = rect.Y, W = rect.W, H = rect.H
        }).ToList();
        return site;
    }

    /// <summary>
    /// Empty number boxes fall back to fixed defaults. Nothing is written when validation reports
    /// any error.
    /// </summary>
    private bool SaveSettings(out List<string> errors)
    {
        AppSettings settings = new()
        {
            StartupDelaySeconds = ReadNumber(DelayBox, 60),
            ShiftTolerancePx = ReadNumber(ShiftBox, 12),
            ColorTolerance = ReadNumber(ColorBox, 16),
            DefaultViewport = new ViewportSize { Width = ReadNumber(DefaultWidthBox, 1280), Height = ReadNumber(DefaultHeightBox, 720) },
            RunsRetentionDays = ReadNumber(RetentionBox, 14),
            HttpTimeoutSeconds = ReadNumber(HttpTimeoutBox, 30),
            CaptureTimeoutSeconds = ReadNumber(CaptureTimeoutBox, 45),
            CaptureSettleMs = ReadNumber(SettleBox, 1500),
            UserAgent = UserAgentBox.Text.Trim(),
            HideStartupResult = HideStartupResultBox.IsChecked == true,
            UseResultEmail = ResultEmailBox.IsChecked == true,
            SmtpHost = SmtpHostBox.Text.Trim(),
            SmtpPort = ReadNumber(SmtpPortBox, 587),
            SmtpUseSsl = SmtpSslBox.IsChecked == true,
            SmtpUser = SmtpUserBox.Text.Trim(),
            SmtpPassword = SmtpPasswordBox.Password,
            SmtpFrom = SmtpFromBox.Text.Trim(),
            SmtpTo = SmtpToBox.Text.Trim()
        };
        errors = SettingsValidator.ValidateSettings(settings).ToList();
        if (errors.Count > 0) return false;
        _services.Store.SaveSettings(settings);
        return true;
    }

    private void LoadSettingsForm(AppSettings settings)
    {
        DelayBox.Value = settings.StartupDelaySeconds;
        ShiftBox.Value = settings.ShiftTolerancePx;
        ColorBox.Value = settings.ColorTolerance;
        DefaultWidthBox.Value = settings.DefaultViewport.Width;
        DefaultHeightBox.Value = settings.DefaultViewport.Height;
        RetentionBox.Value = settings.RunsRetentionDays;
        HttpTimeoutBox.Value = settings.HttpTimeoutSeconds;
        CaptureTimeoutBox.Value = settings.CaptureTimeoutSeconds;
        SettleBox.Value = settings.CaptureSettleMs;
        UserAgentBox.Text = settings.UserAgent;
        HideStartupResultBox.IsChecked = settings.HideStartupResult;
        ResultEmailBox.IsChecked = settings.UseResultEmail;
        SmtpHostBox.Text = settings.SmtpHost;
        SmtpPortBox.Value = settings.SmtpPort;
        SmtpSslBox.IsChecked = settings.SmtpUseSsl;
        SmtpUserBox.Text = settings.SmtpUser;
        SmtpPasswordBox.Password = settings.SmtpPassword;
        SmtpFromBox.Text = settings.SmtpFrom;
        SmtpToBox.Text = settings.SmtpTo;
    }

    /// <summary>
    /// Example: select site A, then B, before A's image decodes. A takes generation 1 and B takes
    /// 2, so when A finishes, 1 differs from 2 and its result is dropped. The file is decoded to
    /// learn its pixel size for the mapper, while BitmapImage loads it separately for display.
    /// </summary>
    private async Task LoadPreviewAsync(string siteId)
    {
        int generation = ++_previewGeneration;
        string path = _services.Store.BaselinePath(siteId);
        if (!File.Exists(path))
        {
            if (generation == _previewGeneration) ClearPreview();
            return;
        }

        try
        {
            BgraImage image = await PngImages.FromFileAsync(path);
            if (generation != _previewGeneration) return;
            _pixelWidth = image.Width;
            _pixelHeight = image.Height;
            BaselineImage.Source = new BitmapImage(new Uri(path));
            PreviewHint.Visibility = Visibility.Collapsed;
            RebuildOverlays();
        }
        catch (Exception ex)
        {
            // A failure from a superseded load is ignored so it does not wipe a newer preview.
            if (generation != _previewGeneration) return;
            ClearPreview();
            PreviewHint.Text = $"基準画像を表示できません。 {ex.Message}";
            PreviewHint.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Zeroing the pixel size also disables rectangle drawing until a baseline loads.
    /// </summary>
    private void ClearPreview()
    {
        _pixelWidth = 0;
        _pixelHeight = 0;
        BaselineImage.Source = null;
        RectCanvas.Children.Clear();
        PreviewHint.Text = "「基準画像を取得する」を押すと、ここに今の画面が出ます。";
        PreviewHint.Visibility = Visibility.Visible;
    }

    private void Rect_Pressed(object sender, PointerRoutedEventArgs e)
    {
        // No drag starts without a baseline. The pointer is captured so moves and the release
        // outside the canvas still arrive here.
        if (_pixelWidth <= 0) return;
        _dragging = true;
        _dragStart = e.GetCurrentPoint(RectCanvas).Position;
        RectCanvas.CapturePointer(e.Pointer);
    }

    /// <summary>
    /// Each move redraws the saved overlays, then adds a live rectangle in display coordinates. Min
    /// and Abs normalise it, so dragging up or left works too.
    /// </summary>
    private void Rect_Moved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        RebuildOverlays();
        Point now = e.GetCurrentPoint(RectCanvas).Position;
        var rectangle = new Rectangle
        {
            Stroke = (Brush)Application.Current.Resources["NgInkBrush"],
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 180, 35, 24)),
            Width = Math.Abs(now.X - _dragStart.X),
            Height = Math.Abs(now.Y - _dragStart.Y),
            IsHitTestVisible = false
        };
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rectangle, Math.Min(now.X, _dragStart.X));
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(rectangle, Math.Min(now.Y, _dragStart.Y));
        RectCanvas.Children.Add(rectangle);
    }

    private void Rect_Released(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        RectCanvas.ReleasePointerCapture(e.Pointer);
        // The mapper is refreshed with the current canvas size before converting, since the canvas
        // may have been resized since the last redraw.
        UpdateMapper();
        Point now = e.GetCurrentPoint(RectCanvas).Position;
        // If the mapper rejects either corner, the live rectangle is cleared by the redraw and
        // nothing is added.
        if (!_mapper.TryPointerToPixel(_dragStart, out int x0, out int y0)
            || !_mapper.TryPointerToPixel(now, out int x1, out int y1))
        {
            RebuildOverlays();
            return;
        }

        // Example: corners mapped to (300,40) and (120,200) give X 120, Y 40, W 180, H 160.
        PixelRect pixels = new()
        {
            X = Math.Min(x0, x1),
            Y = Math.Min(y0, y1),
            W = Math.Abs(x1 - x0),
            H = Math.Abs(y1 - y0)
        };
        // Rectangles narrower or shorter than 4 pixels are dropped; a drag from (100,50) to
        // (102,80) gives W 2 and adds nothing.
        if (pixels.W >= 4 && pixels.H >= 4) _rects.Add(pixels);
        RebuildRectRows();
        RebuildOverlays();
    }

    /// <summary>
    /// Each remove button carries its row index in Tag. Indexes go stale when the list changes, so
    /// every change to _rects rebuilds all rows.
    /// </summary>
    private void RebuildRectRows()
    {
        RectRows.Children.Clear();
        for (int index = 0; index < _rects.Count; index += 1)
        {
            PixelRect rect = _rects[index];
            Grid row = new() { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock label = new()
            {
                Text = $"x {rect.X}  y {rect.Y}  幅 {rect.W}  高さ {rect.H}",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["InkBrush"]
            };
            Button remove = new()
            {
                Content = "削除",
                Style = (Style)Application.Current.Resources["QuietButton"],
                Tag = index
            };
            remove.Click += RemoveRect_Click;
            Grid.SetColumn(remove, 1);
            row.Children.Add(label);
            row.Children.Add(remove);
            RectRows.Children.Add(row);
        }
    }

    private void RemoveRect_Click(object sender, RoutedEventArgs e)
    {
        // The bounds check ignores clicks whose index no longer fits the list.
        if (sender is Button { Tag: int index } && index >= 0 && index < _rects.Count)
        {
            _rects.RemoveAt(index);
            RebuildRectRows();
            RebuildOverlays();
        }
    }

    /// <summary>
    /// Clears the canvas, including any live drag rectangle, and redraws every stored rectangle
    /// converted from image pixels to display coordinates.
    /// </summary>
    private void RebuildOverlays()
    {
        RectCanvas.Children.Clear();
        UpdateMapper();
        foreach (PixelRect rect in _rects)
        {
            Rect display = _mapper.ToDisplay(rect);
            Rectangle rectangle = new()
            {
                Width = display.Width,
                Height = display.Height,
                Stroke = (Brush)Application.Current.Resources["NgInkBrush"],
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 180, 35, 24)),
                IsHitTestVisible = false
            };
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rectangle, display.X);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(rectangle, display.Y);
            RectCanvas.Children.Add(rectangle);
        }
    }

    /// <summary>
    /// Feeds the mapper the image pixel size and the canvas's current rendered size; both are
    /// needed for conversions either way.
    /// </summary>
    private void UpdateMapper()
    {
        _mapper.PixelWidth = _pixelWidth;
        _mapper.PixelHeight = _pixelHeight;
        _mapper.BoxWidth = RectCanvas.ActualWidth;
        _mapper.BoxHeight = RectCanvas.ActualHeight;
    }

    private void SetBusy(bool busy)
    {
        RunButton.IsEnabled = !busy;
        SaveSettingsButton.IsEnabled = !busy;
        // The editor is enabled only when not busy and a site is selected.
        SiteEditor.IsEnabled = !busy && SiteList.SelectedItem is Site;
    }

    private static void Copy(Site from, Site to)
    {
        to.Name = from.Name;
        to.Url = from.Url;
        to.Enabled = from.Enabled;
        to.ExpectedStatus = from.ExpectedStatus;
        to.UseBodyContains = from.UseBodyContains;
        to.BodyContains = from.BodyContains;
        to.UseScreenshotCompare = from.UseScreenshotCompare;
        to.MatchThresholdPercent = from.MatchThresholdPercent;
        to.ViewportWidth = from.ViewportWidth;
        to.ViewportHeight = from.ViewportHeight;
        // The list is shared by reference; callers pass the fresh list built by ReadForm.
        to.ExcludeRects = from.ExcludeRects;
    }

    private static int ReadNumber(Microsoft.UI.Xaml.Controls.NumberBox box, int fallback)
    {
        // An empty NumberBox reports NaN, which yields the fallback; otherwise the value is
        // rounded, so 12.4 becomes 12.
        return double.IsNaN(box.Value) ? fallback : (int)Math.Round(box.Value);
    }

    /// <summary>
    /// Blank text gives null with no error. Text that is not an integer gives null plus a message
    /// naming the field. Surrounding spaces are allowed, so " 1280 " parses to 1280.
    /// </summary>
    private static int? ParseOptional(string text, string label, out string? error)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            error = null;
            return null;
        }
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            error = $"{label}は整数で入力してください。";
            return null;
        }
        error = null;
        return value;
    }

    /// <summary>
    /// The dialog has only a close button. When primary is set, that button takes the PrimaryButton
    /// style from the application resources.
    /// </summary>
    private async Task ShowDialog(string title, string message, string closeText = "閉じる", bool primary = false)
    {
        ContentDialog dialog = new()
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = closeText,
            XamlRoot = Content.XamlRoot
        };
        if (primary) dialog.CloseButtonStyle = (Style)Application.Current.Resources["PrimaryButton"];
        await dialog.ShowAsync();
    }
}
