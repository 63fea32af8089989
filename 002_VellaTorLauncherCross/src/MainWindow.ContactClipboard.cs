/*
 * Runs the manual contact-key reset from the settings screen: a confirmation dialog, then the
 * reset inside the own-device key gate, then a localized status line. The core step resolves the
 * own-device key context, tries to prove key custody, and asks the coordinator to reset; on
 * success it clears the contact clipboard security state. Failure codes become localized text, and
 * a quarantine failure first reads the quarantine end time so the message can say when it lifts. A
 * flag keeps a second reset from starting while one is open.
 */
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private async void OnResetContactKeysRequested(object? sender, EventArgs e)
    {
        // A repeat request while a reset is open, or after the window starts closing, is ignored;
        // the finally block clears the flag so a later attempt can run.
        if (_contactKeyResetInFlight || _isClosing)
            return;

        _contactKeyResetInFlight = true;
        try
        {
            var dialog = new ResetContactKeysDialog();
            await dialog.ShowDialog(this);
            if (!dialog.Confirmed || _isClosing)
                return;

            _settingsView.SetContactKeyResetStatus(Loc.T("ResetContactKeys_Working"), busy: true);
            // The failure text stays as the default; when the gate returns false, the failure text
            // is shown whatever the callback set.
            var message = Loc.T("ResetContactKeys_Failed");
            var hasCustodyAndPublicationIntent = await _ownDeviceKeyGate.TryRunAsync(async () =>
            {
                message = await ResetContactKeysCoreAsync();
            });
            // The window may close during any await, so the status view is touched only while it
            // is still open.
            if (_isClosing)
                return;

            _settingsView.SetContactKeyResetStatus(
                hasCustodyAndPublicationIntent
                    ? message
                    : Loc.T("ResetContactKeys_Failed"),
                busy: false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Diagnostics.DiagLog.Fail(
                "CONTACT-CLIPBOARD",
                "manual-contact-key-reset",
                "threw",
                ex);
            if (!_isClosing)
                _settingsView.SetContactKeyResetStatus(Loc.T("ResetContactKeys_Failed"), busy: false);
        }
        finally
        {
            _contactKeyResetInFlight = false;
        }
    }

    private async Task<string> ResetContactKeysCoreAsync()
    {
        var context = await ResolveOwnDeviceKeyContextAsync();
        // With no resolvable context, the user is told this device is not the key holder.
        if (context is null)
            return Loc.T("ResetContactKeys_NotHolder");
        // Custody proof is best effort, so the reset continues after it returns.
        await EnsureOwnDeviceKeyCustodyProvenBestEffortAsync(
            context.Server,
            context.Token,
            context.E2eKey,
            CancellationToken.None);

        var coordinator = OwnDeviceKeyCoordinator(context);
        var outcome = await coordinator.ResetContactKeysAsync(CancellationToken.None);
        if (outcome.Succeeded)
        {
            Diagnostics.DiagLog.Ok(
                "CONTACT-CLIPBOARD",
                "manual contact key reset published new keys");
            // The cached clipboard security state is dropped once new keys are published.
            _contactClipboardSecurity.Clear();
            return Loc.T("ResetContactKeys_Done");
        }

        Diagnostics.DiagLog.Notice(
            "CONTACT-CLIPBOARD",
            "manual contact key reset failed code=" + outcome.ErrorCode,
            "desktop-manual-contact-key-reset-failed",
            outcome.ErrorCode ?? "unknown");
        return await ContactKeyResetFailureTextAsync(outcome.ErrorCode, coordinator);
    }

    internal static string ContactKeyResetFailureText(
        string? errorCode, DateTimeOffset? quarantineEndsAtUtc)
    {
        // For example, "contact_keys_quarantined" with an end time yields the quarantine text with
        // that time as local short date and time in the current culture; without a time it gives
        // the no-time wording; both holder codes map to the not-holder text; null or any other
        // code gives the generic failure.
        return errorCode switch
        {
            "contact_keys_quarantined" when quarantineEndsAtUtc is { } endsAt =>
                Loc.TF("ResetContactKeys_Quarantined",
                    endsAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)),
            "contact_keys_quarantined" =>
                Loc.T("ResetContactKeys_QuarantinedNoTime"),
            "contact_key_reset_requires_holder" or "device_key_approval_required" =>
                Loc.T("ResetContactKeys_NotHolder"),
            _ => Loc.T("ResetContactKeys_Failed"),
        };
    }

    private static async Task<string> ContactKeyResetFailureTextAsync(
        string? errorCode,
        Services.ContactClipboard.ContactClipboardCoordinator coordinator)
    {
        DateTimeOffset? endsAt = null;
        // Only a quarantine failure needs the extra read for its end time.
        if (errorCode == "contact_keys_quarantined")
        {
            try
            {
                endsAt = await coordinator.GetQuarantineEndsAtAsync(CancellationToken.None);
            }
            catch (Exception ex) when (
                ex is System.Net.Http.HttpRequestException
                    or System.Threading.Tasks.TaskCanceledException
                    or System.Text.Json.JsonException)
            {
                // A network, cancellation or JSON failure leaves endsAt null, which selects the
                // no-time quarantine wording.
                Diagnostics.DiagLog.Warn(
                    "CONTACT-CLIPBOARD",
                    "quarantine end read failed type=" + ex.GetType().Name);
            }
        }

        return ContactKeyResetFailureText(errorCode, endsAt);
    }
}
