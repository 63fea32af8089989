/*
 * Refreshes the transfers list on a timer while a recently sent clipboard item is still waiting,
 * and keeps the localized "waiting for approval" hint current. A DispatcherTimer ticks at the fast
 * interval, and each tick asks ShouldLivePollTransfers whether a refresh is due. A busy flag stops
 * refreshes from overlapping, and the last-poll timestamp throttles them to the slower interval
 * once the newest waiting clipboard row is older than the fast window. The hint methods store the
 * device name and flags in fields, so RelocalizeWaitingForApprovalHint can rebuild the text after
 * a culture change until ClearWaitingForApprovalHint drops the name.
 */
using System.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using QRCoder;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private void InitializeTransfersLivePoll()
    {
        var timer = new DispatcherTimer
        {
            Interval = TransfersLivePollInterval
        };
        // The busy flag is set before the await, so a tick that fires during a slow refresh
        // returns instead of starting a second refresh.
        timer.Tick += async (_, _) =>
        {
            var now = DateTimeOffset.UtcNow;
            if (_transfersLivePollBusy || !ShouldLivePollTransfers(
                    _isClosing,
                    Shell.CurrentRoute,
                    WindowState == WindowState.Minimized,
                    _transferViewModels,
                    now,
                    _transfersLivePollLastUtc,
                    _auth.HasLiveAccountSession))
            {
                return;
            }

            _transfersLivePollBusy = true;
            // The timestamp is taken before the refresh, so a failed refresh still counts as a
            // poll for throttling.
            _transfersLivePollLastUtc = now;
            try
            {
                await RefreshTransfersAsync();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so it never escapes the dispatcher and
                // the timer keeps running.
                Telemetry.CaptureError("transfers live poll failed", ex);
            }
            finally
            {
                _transfersLivePollBusy = false;
            }
        };
        Closed += (_, _) => timer.Stop();
        timer.Start();
    }

    /// <summary>
    /// Every input is passed in rather than read from the window, so the decision can be tested on
    /// its own. The session delegate is called only after all cheaper checks pass.
    /// </summary>
    internal static bool ShouldLivePollTransfers(
        bool isClosing,
        string route,
        bool minimized,
        IEnumerable<TransferViewModel> rows,
        DateTimeOffset now,
        DateTimeOffset lastPollUtc,
        Func<bool> hasLiveSession)
    {
        if (isClosing || minimized || !string.Equals(route, TransfersRoute, StringComparison.Ordinal))
        {
            return false;
        }

        // This keeps the newest CreatedAtUtc among qualifying rows. If no row qualifies, including
        // when there are no rows, the value stays null and polling stops.
        DateTimeOffset? newestWaitingSentClipboardUtc = null;
        foreach (var row in rows)
        {
            if (!IsFreshWaitingSentClipboard(row, now)
                || (newestWaitingSentClipboardUtc is not null && row.CreatedAtUtc <= newestWaitingSentClipboardUtc.Value))
            {
                continue;
            }

            newestWaitingSentClipboardUtc = row.CreatedAtUtc;
        }

        if (newestWaitingSentClipboardUtc is null)
        {
            return false;
        }

        var interval = now - newestWaitingSentClipboardUtc.Value <= TransfersLivePollFastWindow
            ? TransfersLivePollInterval
            : TransfersLivePollSlowInterval;
        // The 500 ms slack lets a tick that arrives slightly early still qualify; otherwise, on
        // the fast interval, that refresh would slip a whole period.
        if (now - lastPollUtc < interval - TimeSpan.FromMilliseconds(500))
        {
            return false;
        }

        return hasLiveSession();
    }

    /// <summary>
    /// Rows older than the waiting window stop counting, so polling ends even if a row's status
    /// never leaves Waiting.
    /// </summary>
    internal static bool IsFreshWaitingSentClipboard(TransferViewModel row, DateTimeOffset now)
    {
        return row.IsSent
               && row.ContentKind == TransferContentKind.Clipboard
               && row.Id.StartsWith("clipboard:", StringComparison.Ordinal)
               && row.ActivityStatus == TransferActivityStatus.Waiting
               && now - row.CreatedAtUtc <= TransfersLivePollWaitingWindow;
    }

    /// <summary>
    /// The not-saved text replaces the device-specific text rather than adding to it. The
    /// remove-old-device hint is appended after a single space.
    /// </summary>
    internal static string ComposeWaitingForApprovalHint(string joiningDeviceName, bool removeOldDevice, bool notSaved)
    {
        var status = notSaved
            ? Loc.T("Main_WaitingForApprovalNotSaved")
            : Loc.TF("Main_WaitingForApprovalHint", joiningDeviceName);
        if (!removeOldDevice)
        {
            return status;
        }

        return status + " " + Loc.T("Main_WaitingForApprovalRemoveOldDeviceHint");
    }

    private void SetWaitingForApprovalHint(string joiningDeviceName, bool removeOldDevice, bool notSaved)
    {
        _waitingHintDeviceName = joiningDeviceName;
        _waitingHintRemoveOldDevice = removeOldDevice;
        _waitingHintNotSaved = notSaved;
        // The culture handler is attached only once per window and detached on close, so repeated
        // calls do not stack handlers.
        if (!_waitingHintRelocalizeHooked)
        {
            _waitingHintRelocalizeHooked = true;
            Loc.Instance.CultureChanged += RelocalizeWaitingForApprovalHint;
            Closed += (_, _) => Loc.Instance.CultureChanged -= RelocalizeWaitingForApprovalHint;
        }

        WaitingForApprovalHintText.Text = ComposeWaitingForApprovalHint(joiningDeviceName, removeOldDevice, notSaved);
    }

    private void MarkWaitingForApprovalHintNotSaved()
    {
        if (_waitingHintDeviceName is { } joiningDeviceName)
        {
            SetWaitingForApprovalHint(joiningDeviceName, _waitingHintRemoveOldDevice, notSaved: true);
        }
        else
        {
            // With no stored name, nothing is recorded, so a later culture change leaves this text
            // untranslated.
            WaitingForApprovalHintText.Text = Loc.T("Main_WaitingForApprovalNotSaved");
        }
    }

    private void ClearWaitingForApprovalHint()
    {
        // Clearing the name makes RelocalizeWaitingForApprovalHint do nothing. The flags stay, but
        // the next Set call overwrites them.
        _waitingHintDeviceName = null;
        WaitingForApprovalHintText.Text = string.Empty;
    }

    private void RelocalizeWaitingForApprovalHint()
    {
        // CultureChanged may be raised off the UI thread, so the call is reposted to the UI thread
        // before the text box is touched.
        if (!global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(RelocalizeWaitingForApprovalHint);
            return;
        }

        if (_waitingHintDeviceName is { } joiningDeviceName)
        {
            WaitingForApprovalHintText.Text = ComposeWaitingForApprovalHint(
                joiningDeviceName,
                _waitingHintRemoveOldDevice,
                _waitingHintNotSaved);
        }
    }
}
