/*
 * Serves as the application entry point. It admits one running instance, holds first use behind a
 * stored consent, and then either opens the main window or, when launched with --startup, runs an
 * unattended check. In startup mode a progress window counts down a configured delay and the site
 * checks run. A last-status file is then written, the result may be mailed, and the app either
 * exits or stays open on a results window when any site failed. The window fields record what is
 * open, so a second launch can bring the right window forward. One CancellationTokenSource is
 * shared between the startup flow and the progress window's close handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalleVel.Core.Checks;
using DalleVel.Core.Models;
using DalleVel.Services;
using DalleVel.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace DalleVel;

public partial class App : Application
{
    private AppServices? _services;
    private MainWindow? _main;
    private ProgressWindow? _progress;
    private ResultWindow? _result;
    private ConsentWindow? _consentGate;
    private bool _startupMode;
    private CancellationTokenSource? _startupCts;
    /// <summary>
    /// This is true only while CloseProgress closes the progress window itself. OnProgressClosed
    /// uses it to tell that close apart from the user closing the window, which must cancel the
    /// run.
    /// </summary>
    private bool _closingProgress;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The callback handed to SingleInstance goes back through this queue, so BringToFront
        // always runs on the UI thread that owns the windows.
        var queue = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("UI スレッドで起動してください。");
        // If this process does not become primary, it exits at once. The lambda is what this
        // instance runs when it is signalled later.
        if (!SingleInstance.TryBecomePrimary(() => queue.TryEnqueue(BringToFront)))
        {
            Environment.Exit(0);
            return;
        }

        _services = new AppServices();
        // Every argument is compared case-insensitively, including the executable path that
        // GetCommandLineArgs returns first.
        _startupMode = Environment.GetCommandLineArgs()
            .Any(argument => string.Equals(argument, "--startup", StringComparison.OrdinalIgnoreCase));

        // Without stored consent, the session does not start until the consent window closes with
        // acceptance.
        if (!_services.Store.IsConsentAccepted())
        {
            ShowConsentGate();
            return;
        }

        StartSession();
    }

    private void ShowConsentGate()
    {
        _consentGate = new ConsentWindow(true, null);
        _consentGate.Closed += OnConsentGateClosed;
        _consentGate.Activate();
    }

    private void OnConsentGateClosed(object sender, WindowEventArgs args)
    {
        // Accepted is read before the field is cleared. Closing the window without accepting ends
        // the process, and consent is never saved in that case.
        var accepted = _consentGate?.Accepted ?? false;
        _consentGate = null;
        if (!accepted || _services == null)
        {
            Environment.Exit(0);
            return;
        }

        _services.Store.AcceptConsent();
        StartSession();
    }

    private void StartSession()
    {
        if (_services == null)
        {
            return;
        }

        var settings = _services.Store.LoadSettings();
        // Old runs are purged on every session start, using the retention days from settings and
        // local time.
        _services.Store.PurgeOldRuns(settings.RunsRetentionDays, DateTime.Now);
        StartupRegistration.RefreshTargetIfRegistered();

        if (_startupMode)
        {
            RunStartup(settings);
            return;
        }

        ShowMain();
    }

    /// <summary>
    /// Only one window is activated, in this priority: consent, then result, then progress, then
    /// main.
    /// </summary>
    private void BringToFront()
    {
        if (_consentGate != null)
        {
            _consentGate.Activate();
            return;
        }

        if (_result != null)
        {
            _result.Activate();
            return;
        }

        if (_progress != null)
        {
            _progress.Activate();
            return;
        }

        _main?.Activate();
    }

    private void ShowMain()
    {
        if (_services == null)
        {
            return;
        }

        if (_main != null)
        {
            _main.Activate();
            return;
        }

        _main = new MainWindow(_services);
        // Clearing the field on close lets a later ShowMain, such as the callback from the results
        // window, build a fresh window instead of activating a closed one.
        _main.Closed += (_, _) => _main = null;
        _main.Activate();
    }

    private async void RunStartup(AppSettings settings)
    {
        if (_services == null)
        {
            return;
        }

        _progress = new ProgressWindow();
        _progress.Closed += OnProgressClosed;
        _progress.Activate();
        WindowPlacement.MoveToWorkAreaCorner(_progress, 440, 210, 16);

        _startupCts = new CancellationTokenSource();
        // Progress<T> created here posts reports back to the UI thread. The null-conditional
        // covers a progress window the user has already closed.
        var progress = new Progress<CheckProgress>(update => _progress?.SetMessage(update.Message));
        // This stops the catch blocks from overwriting a status file that was already saved from
        // real results.
        var statusWritten = false;

        try
        {
            await WaitAsync(settings.StartupDelaySeconds, _startupCts.Token);
            _progress?.SetMessage("チェックを開始します");

            var sites = _services.Store.LoadSites();
            // With no sites, an empty-results status is still saved and mailed as not successful
            // before the app exits.
            if (sites.Count == 0)
            {
                var emptyStatus = LastStatusFile.ForResults(Array.Empty<SiteCheckResult>(), DateTime.Now);
                WriteLastStatus(emptyStatus);
                statusWritten = true;
                var emptyNotice = await SendStartupResultMailAsync(settings, emptyStatus, false);
                _progress?.SetMessage(emptyNotice ?? "チェック対象のサイトがありません");
                // The final message stays for 1500 ms, or 4000 ms when it is the longer mail
                // notice.
                await Task.Delay(emptyNotice == null ? 1500 : 4000, _startupCts.Token);
                ExitStartup();
                return;
            }

            var results = await _services.RunAsync(settings, sites, progress, _startupCts.Token);
            var status = LastStatusFile.ForResults(results, DateTime.Now);
            WriteLastStatus(status);
            statusWritten = true;

            var success = LastStatusFile.IsSuccess(results);
            var mailNotice = await SendStartupResultMailAsync(settings, status, success);
            var failedCount = results.Count(result => result.Overall == CheckStatuses.Failed);

            if (success)
            {
                _progress?.SetMessage(mailNotice ?? "完了。すべて正常です");
                await Task.Delay(mailNotice == null ? 1500 : 4000, _startupCts.Token);
                ExitStartup();
                return;
            }

            // A run that is not successful but has no Failed results gets the no-valid-sites
            // message and exits without a results window.
            if (failedCount == 0)
            {
                _progress?.SetMessage(mailNotice ?? "有効なサイトがありません");
                await Task.Delay(mailNotice == null ? 1500 : 4000, _startupCts.Token);
                ExitStartup();
                return;
            }

            // When results are hidden, the failure count is shown briefly and the process exits.
            if (settings.HideStartupResult)
            {
                await ExitStartupAfterNoticeAsync($"完了。異常が {failedCount} 件あります", mailNotice);
                return;
            }

            _progress?.SetMessage($"完了。異常が {failedCount} 件あります");
            // The results window opens before CloseProgress runs. Because that close is flagged,
            // it does not cancel, and the process stays alive with the results window.
            ShowResults(results, mailNotice);
            CloseProgress();
        }
        catch (OperationCanceledException)
        {
            // A cancelled run records the cancelled reason only if nothing was saved yet. No mail
            // is sent on this path.
            if (!statusWritten)
            {
                WriteLastStatus(LastStatusFile.ForFailure(DateTime.Now, LastStatusFile.CancelledReason));
            }

            ExitStartup();
        }
        catch (Exception ex)
        {
            string? mailNotice = null;
            // If the exception comes after the status was saved, for example while showing
            // results, the file is left alone and no second mail goes out.
            if (!statusWritten)
            {
                var failureStatus = LastStatusFile.ForException(DateTime.Now, ex.Message);
                WriteLastStatus(failureStatus);
                statusWritten = true;
                mailNotice = await SendStartupResultMailAsync(settings, failureStatus, false);
            }

            if (settings.HideStartupResult)
            {
                await ExitStartupAfterNoticeAsync("チェック中にエラーが発生しました。", mailNotice);
                return;
            }

            // The exception is shown as one synthetic result: failed overall, with the message as
            // the HTTP error and the other checks skipped.
            ShowResults(
                [
                    new SiteCheckResult
                    {
                        Name = "アプリ",
                        Overall = CheckStatuses.Failed,
                        Http = new HttpCheckResult { Ok = false, Error = ex.Message },
                        Body = new BodyCheckResult { Status = CheckStatuses.Skipped },
                        Screenshot = new ScreenshotCheckResult { Status = CheckStatuses.Skipped },
                    },
                ],
                mailNotice);
            CloseProgress();
        }
    }

    private async Task ExitStartupAfterNoticeAsync(string message, string? mailNotice)
    {
        _progress?.SetMessage(mailNotice ?? message);
        // If no token source exists, the delay runs uncancellable.
        var token = _startupCts?.Token ?? CancellationToken.None;
        try
        {
            await Task.Delay(mailNotice == null ? 1500 : 4000, token);
        }
        catch (OperationCanceledException)
        {
            // Closing the progress window cuts the notice short. This also runs inside
            // RunStartup's catch blocks, where a thrown cancellation would end the process.
        }

        ExitStartup();
    }

    /// <summary>
    /// Returns the notice for the progress window, or null when mail is off or the send succeeds.
    /// Missing SMTP settings and send errors are logged to the mail log and returned, never thrown.
    /// Task.Run keeps the synchronous Send off the UI thread.
    /// </summary>
    private async Task<string?> SendStartupResultMailAsync(AppSettings settings, string statusBody, bool success)
    {
        if (_services == null || !settings.UseResultEmail)
        {
            return null;
        }

        if (!ResultMail.IsConfigured(settings))
        {
            var notConfigured = "実行結果のメールは、SMTP の設定が足りないため送りませんでした。";
            _services.Store.AppendMailLog(DateTime.Now, notConfigured);
            return notConfigured;
        }

        _progress?.SetMessage("結果をメールで送っています");
        try
        {
            await Task.Run(() => new SmtpResultMailer().Send(settings, AppIdentity.DisplayName, statusBody, success));
            return null;
        }
        catch (Exception ex)
        {
            var failed = "実行結果のメールを送れませんでした。 " + ex.Message;
            _services.Store.AppendMailLog(DateTime.Now, failed);
            return failed;
        }
    }

    /// <summary>
    /// Counts down against a fixed UTC deadline in steps of at most one second, so the shown value
    /// follows real time even if a delay overruns. With 3 seconds it shows 3, 2, 1 (rounded up),
    /// then returns. Zero or negative values return at once. Being static, it reaches the progress
    /// window through Application.Current.
    /// </summary>
    private static async Task WaitAsync(int seconds, CancellationToken cancellationToken)
    {
        if (seconds <= 0)
        {
            return;
        }

        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var remaining = end - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            (Current as App)?._progress?.SetMessage($"開始まで {(int)Math.Ceiling(remaining.TotalSeconds)} 秒");
            // The last step shrinks to the leftover fraction, so the wait does not overshoot the
            // deadline by up to a second.
            var step = remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1);
            await Task.Delay(step, cancellationToken);
        }
    }

    private void ShowResults(IReadOnlyList<SiteCheckResult> results, string? mailNotice = null)
    {
        // Capture is released before the results window opens, as it is in ExitStartup.
        _services?.Capture.Release();
        _result = new ResultWindow(results, ShowMain, mailNotice);
        _result.Closed += (_, _) => _result = null;
        _result.Activate();
    }

    /// <summary>
    /// Only a close by the user gets past the flag. The run is then cancelled, and RunStartup's
    /// cancellation handler writes the status and exits.
    /// </summary>
    private void OnProgressClosed(object sender, WindowEventArgs args)
    {
        if (_closingProgress)
        {
            return;
        }

        _progress = null;
        _startupCts?.Cancel();
    }

    private void CloseProgress()
    {
        if (_progress == null)
        {
            return;
        }

        // The flag only takes effect if Closed is raised during the Close call. It is reset right
        // afterwards.
        _closingProgress = true;
        _progress.Close();
        _progress = null;
        _closingProgress = false;
    }

    private void WriteLastStatus(string contents)
    {
        _services?.Store.SaveLastStatus(contents);
    }

    private void ExitStartup()
    {
        _services?.Capture.Release();
        CloseProgress();
        // Environment.Exit ends the process directly, including any results or main window.
        Environment.Exit(0);
    }
}
