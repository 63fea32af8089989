/*
 * Drives two groups of account-bound behaviour on the main window: upgrade "moments" and
 * own-device contact-key custody. The moment methods show or hide upgrade banners based on the
 * monetization flag, free plan, relay usage and device cap, and store the last auto-show time per
 * moment in a JSON sidecar file. The native tester methods build an identity proof and a
 * received-transfer journal, and return null or a failed journal rather than throwing. The
 * own-device-key methods capture the account generation and a key context first, then re-check
 * them after async work, so that a sign-out or account switch stops late saves and requests.
 * Roster-driven triggers are each debounced to one attempt per 15 seconds.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SkiaSharp;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Monetization;
using QRCoder;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Shows the second-device success banner only when the auto-show policy allows it. The banner
    /// is shown first, then the session counter is raised and the timestamp is saved, so the next
    /// policy check sees both.
    /// </summary>
    private void MaybeShowSecondDeviceSuccess() {
        // A null _planState turns ?.SalesLive into null, and null != true, so a missing plan state
        // counts as sales not live.
        if (SecondDeviceBanner == null || !FeatureFlags.Monetization || !IsFreePlan() || _planState?.SalesLive != true)
            return;
        // prev stays null when the sidecar has no "second_device" entry or cannot be read, which
        // lets the policy treat the moment as never shown.
        DateTimeOffset? prev = LoadMomentTimestamps().TryGetValue("second_device", out var p) ? p : null;
        if (!VellaTor.Core.Monetization.UpgradeMomentPolicy.CanAutoShow(
                DateTimeOffset.UtcNow, prev, _sessionAutoShownMoments, IsHealthyForUpsell(), true).Show)
            return;
        SecondDeviceBanner.ShowLocalized("second_device", "success_banner", "Moment_SecondDeviceConnected");
        _sessionAutoShownMoments++;
        RecordMomentShown("second_device", DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Matches substrings in any case, so a state such as "UploadFailed" or "NetworkError" blocks
    /// the upsell.
    /// </summary>
    private bool IsHealthyForUpsell() {
        // "Transferring" is explicitly healthy (first-second upload must not block the
        // success upsell); failures/errors still veto it.
        return !_lastSyncState.Contains("fail", StringComparison.OrdinalIgnoreCase)
            && !_lastSyncState.Contains("error", StringComparison.OrdinalIgnoreCase);
    }
    private double RelayUsagePercent() {
        var q = _lastRelayQuota;
        // Gives 0 when there is no quota or EffectiveBytes is 0 or less. The result is clamped to
        // 0..100, so 9 of 10 GB gives 90 and 12 of 10 GB gives 100.
        return q == null || q.EffectiveBytes <= 0 ? 0 : Math.Clamp(q.UsedBytes * 100.0 / q.EffectiveBytes, 0, 100);
    }
    private void ShowFolderDetailMoment(bool hasIssues) {
        if (FolderDetailUpgradeBanner == null) return;
        // The banner needs reported issues as well as the 80% threshold. At 79.9% usage, or with
        // no issues, it is hidden.
        if (FeatureFlags.Monetization && hasIssues && IsFreePlan() && RelayUsagePercent() >= 80)
            FolderDetailUpgradeBanner.ShowLocalized("relay_limit_hit", "folder_detail", "Moment_RelayNearFull");
        else
            FolderDetailUpgradeBanner.Hide();
    }
    /// <summary>
    /// Uses the percentage the caller passes in, not RelayUsagePercent, so the caller decides which
    /// quota figure applies.
    /// </summary>
    private void UpdateRelayUpgradeBanner(double percentUsed) {
        if (RelayUpgradeBanner == null) return;
        if (FeatureFlags.Monetization && IsFreePlan() && percentUsed >= 80)
            RelayUpgradeBanner.ShowLocalized("relay_limit_hit", "relay_card", "Moment_RelayNearFull");
        else
            RelayUpgradeBanner.Hide();
    }
    private void UpdateRelayGetMoreSpaceButton() {
        if (RelayGetMoreSpaceButton == null) return;
        RelayGetMoreSpaceButton.IsVisible = FeatureFlags.Monetization && IsFreePlan();
    }
    private void RelayGetMoreSpaceClicked(object sender, RoutedEventArgs e) {
        // Records the click with the relay_card surface and the relay_limit_hit moment, then opens
        // the plans screen with the same surface name.
        ProductAnalytics.CaptureDeduplicated("upgrade_moment_clicked", "relay_card",
            new Dictionary<string, object> { ["moment"] = "relay_limit_hit" });
        OpenPlansScreen("relay_card");
    }
    private void ShowManageRelayMoment() {
        if (ManageRelayUpgradeBanner == null) return;
        // Free-plan users always see this banner; only its copy key changes. For example, 45%
        // usage selects "Moment_RelayMoreSpace" and 85% selects "Moment_RelayNearFull".
        if (FeatureFlags.Monetization && IsFreePlan())
            ManageRelayUpgradeBanner.ShowLocalized("relay_limit_hit", "manage_relay",
                ManageRelayMomentKey(RelayUsagePercent()));
        else
            ManageRelayUpgradeBanner.Hide();
    }

    /// <summary>Copy key: 80% usage or more = a near-full moment
    /// ("Moment_RelayNearFull"); below it = an invitation for more space
    /// ("Moment_RelayMoreSpace").</summary>
    internal static string ManageRelayMomentKey(double percentUsed) =>
        percentUsed >= 80 ? "Moment_RelayNearFull" : "Moment_RelayMoreSpace";
    private void ShowAddDeviceMoment() {
        if (AddDeviceUpgradeBanner == null) return;
        // The banner is hidden unless monetization is on and the plan is at its device cap,
        // whatever the tier.
        if (!FeatureFlags.Monetization || !IsAtDeviceCap(_planState)) {
            AddDeviceUpgradeBanner.Hide();
            return;
        }
        // The free tier reuses the "second_device" moment. Paid tiers use "device_cap" and pass
        // the plan's device limit as the format argument.
        if (IsFreePlan())
            AddDeviceUpgradeBanner.ShowLocalized(
                "second_device", "add_device", "Moment_DeviceCapFree");
        else
            // Stay tier-aware at higher tiers.
            AddDeviceUpgradeBanner.ShowLocalized(
                "device_cap", "add_device", "Moment_DeviceCapAtLimitFmt", _planState.Limits.Devices);
    }

    /// <summary>
    /// Never throws. A missing file, an unreadable file, malformed JSON or a JSON null all give an
    /// empty dictionary.
    /// </summary>
    private Dictionary<string, DateTimeOffset> LoadMomentTimestamps() {
        try {
            if (File.Exists(UpgradeMomentsSidecarPath))
                return JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(File.ReadAllText(UpgradeMomentsSidecarPath)) ?? new();
        } catch { }
        return new();
    }
    /// <summary>
    /// Read-modify-write of the whole sidecar keeps the timestamps of other moments. A failed write
    /// is ignored, so that moment has no saved time and may auto-show again.
    /// </summary>
    private void RecordMomentShown(string moment, DateTimeOffset whenUtc) {
        try {
            var dict = LoadMomentTimestamps();
            dict[moment] = whenUtc;
            File.WriteAllText(UpgradeMomentsSidecarPath, JsonSerializer.Serialize(dict));
        } catch { }
    }
    /// <summary>
    /// Returns null unless the window is open, the user has not signed out on purpose, and the
    /// configured tester profile path equals profilePath exactly (ordinal comparison).
    /// </summary>
    internal async Task<NativeTesterIdentityProof> GetNativeTesterIdentityProofAsync(
        string challenge, string profilePath, DateTimeOffset processStartedAtUtc)
    {
        if (_isClosing || _signedOutDeliberately ||
            !LauncherRuntimeOptions.TryGetNativeTesterIdentityConfiguration(out var expectedPath, out _, out _) ||
            !string.Equals(expectedPath, profilePath, StringComparison.Ordinal))
            return null;
        // The generation is captured before any await, so a proof fetched for an account that was
        // switched away mid-flight can be discarded.
        var generation = _accountGeneration.Capture();
        var endpoint = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        endpoint = RelayEndpointResolver.ResolveApiBaseUrl(endpoint).TrimEnd('/');
        var session = _auth.ReadAccountSession();
        var localDeviceId = _deviceId;
        // Needs a non-blank access token that has not expired, a real device id, and a session
        // whose device id matches this device exactly.
        if (session == null || string.IsNullOrWhiteSpace(session.AccessToken) ||
            session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow ||
            AuthTokenService.IsPlaceholderDeviceId(localDeviceId) ||
            !string.Equals(session.DeviceId, localDeviceId, StringComparison.Ordinal))
            return null;
        try {
            // The liveness callback lets the service check generation and window state while the
            // fetch is in progress, not only at the end.
            var result = await NativeTesterIdentityService.FetchAsync(
                endpoint, session.AccessToken, localDeviceId,
                () => IsLiveAndCurrent(generation), CancellationToken.None);
            // Checked again after the await, because the account may have changed while the fetch
            // ran.
            if (result == null || !IsLiveAndCurrent(generation)) return null;
            return new NativeTesterIdentityProof(
                Environment.ProcessId, processStartedAtUtc, profilePath, endpoint, challenge,
                result.Value.Item1, true, result.Value.Item2, result.Value.Item3, result.Value.Item4);
        } catch {
            // Any exception becomes null, so callers only ever see a proof or null.
            return null;
        }
    }

    /// <summary>
    /// A null transferId lists every owned record without hashes ("inventory"). A given id verifies
    /// that one file by hash and size ("transfer"). Every refusal returns ok=false with no rows.
    /// </summary>
    private async Task<NativeTesterRecipientJournal> ReadNativeTesterJournalAsync(
        TransferOperationContext context, string transferId)
    {
        var mode = transferId == null ? "inventory" : "transfer";
        var startedAt = DateTimeOffset.UtcNow;
        try {
            var owned = _receivedStore.ForOwner(context);
            // Inventories of more than 1000 records are refused outright, not cut short.
            if (transferId == null && owned.Count > 1000)
                return new NativeTesterRecipientJournal(mode, false, startedAt,
                    Array.Empty<NativeTesterRecipientRow>());
            IReadOnlyList<ReceivedTransferRecord> records = transferId != null
                ? owned.Where(row => string.Equals(row.Id, transferId, StringComparison.Ordinal)).ToList()
                : owned;
            // A duplicated id is refused as ambiguous. No match at all falls through and returns
            // ok=true with zero rows.
            if (transferId != null && records.Count > 1)
                return new NativeTesterRecipientJournal(mode, false, startedAt,
                    Array.Empty<NativeTesterRecipientRow>());
            var rows = new List<NativeTesterRecipientRow>();
            foreach (var row in records) {
                string hash = null;
                long? hashedSize = null;
                if (transferId != null) {
                    // The file must be a physical child of the received folder before it is
                    // hashed. Any failure aborts the whole journal.
                    if (!NativeTesterIdentityService.IsPhysicalChildFile(ResolveReceivedFolder(null), row.LocalPath))
                        return new NativeTesterRecipientJournal(mode, false, DateTimeOffset.UtcNow,
                            Array.Empty<NativeTesterRecipientRow>());
                    var hashed = await NativeTesterIdentityService.HashSmallFileAsync(row.LocalPath, CancellationToken.None);
                    // The hashed length must equal the recorded size. For example, a 2048-byte
                    // record whose file hashes at 2000 bytes fails the journal.
                    if (hashed == null || hashed.Value.Item2 != row.SizeBytes)
                        return new NativeTesterRecipientJournal(mode, false, DateTimeOffset.UtcNow,
                            Array.Empty<NativeTesterRecipientRow>());
                    hash = hashed.Value.Item1;
                    hashedSize = hashed.Value.Item2;
                }
                // OwnerGeneration.Value throws when it is null, and the catch below turns that
                // into a failed journal.
                rows.Add(new NativeTesterRecipientRow(row.Id, row.FileName, row.SizeBytes, row.LocalPath,
                    hash, hashedSize, row.Ack.ToString(), row.OwnerAccountId, row.RelayBaseUrl,
                    row.OwnerDeviceId, row.OwnerGeneration.Value));
            }
            return new NativeTesterRecipientJournal(mode, true, DateTimeOffset.UtcNow, rows);
        } catch {
            return new NativeTesterRecipientJournal(mode, false, DateTimeOffset.UtcNow,
                Array.Empty<NativeTesterRecipientRow>());
        }
    }

    // Queue an own-device-key approval request on the UI thread, but only while
    // the window is open and the captured account generation is still current.
    private void NoteOwnDeviceKeyApprovalRequired(bool fromUserAction) {
        // The generation is captured on the calling thread and compared when the posted work runs,
        // so work queued before a sign-out becomes a no-op.
        var generation = _accountGeneration.Capture();
        Dispatcher.UIThread.Post(() => {
            if (_isClosing || !_accountGeneration.IsCurrent(generation)) return;
            // The request is started without being awaited; the Observed wrapper is what logs its
            // failures.
            _ = RequestOwnDeviceKeyApprovalObservedAsync(fromUserAction);
        });
    }

    /// <summary>
    /// Catches every exception from the approval request, logs it and sends it to telemetry, so a
    /// fire-and-forget caller never sees an unobserved fault.
    /// </summary>
    private async Task RequestOwnDeviceKeyApprovalObservedAsync(bool fromUserAction, bool fromActivation = false) {
        try {
            await RequestOwnDeviceKeyApprovalAsync(fromUserAction, fromActivation);
        } catch (Exception ex) {
            DiagLog.Fail("CONTACT-CLIPBOARD", "own-device-key-request", "request unavailable", ex);
            Telemetry.CaptureError(
                "This device needs the account's contact key set from another device, but the approval request threw.", ex);
        }
    }

    // Contact-clipboard coordinator bound to the captured own-device-key context;
    // every guarded action re-checks that context under the account generation.
    private ContactClipboardCoordinator OwnDeviceKeyCoordinator(OwnDeviceKeyContext context) => new(
        GetOrCreateContactClipboardSecurityStore(CancellationToken.None),
        new ContactClipboardWireClient(context.Server, context.Token, context.Device, BuildAccountBearerClient),
        context.Server, context.Participant,
        ct => CheckOwnDeviceKeyContext(context, ct),
        action => _accountGeneration.TryExecuteIfCurrent(context.Generation, () => {
            // The context is checked inside the generation gate, so a stale key, server or
            // participant throws before the action runs.
            CheckOwnDeviceKeyContext(context, CancellationToken.None);
            return action();
        }),
        TryLoadOwnDeviceKeyPairForCustody,
        async innerCt => await EnsureOwnDeviceKeyCustodyProvenBestEffortAsync(
            context.Server, context.Token, context.E2eKey, innerCt));

    // Custody-presence probe: returns this device's key pair only when it is
    // already stored; never throws.
    private VellaTor.Core.Crypto.DeviceKeyPair TryLoadOwnDeviceKeyPairForCustody() {
        // Returns null when this process does not hold custody, or the window is closing, or
        // account teardown is under way.
        if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing || Volatile.Read(ref _accountTeardownInProgress)) return null;
        try {
            // Creates the store on first use and caches it in _folderKeyStore for later calls.
            var store = _folderKeyStore ?? (_folderKeyStore = FolderKeyStore.Create());
            // Only load the key pair when one already exists; never create it here.
            return store.HasDeviceKeyPair() ? store.GetOrCreateDeviceKeyPair() : null;
        } catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    // Publish this device's E2E key, then prove custody of it when the server
    // asks for a proof. Best effort: failures are logged and swallowed, only a
    // requested cancellation propagates.
    private async Task EnsureOwnDeviceKeyCustodyProvenBestEffortAsync(
        string serverUrl, string accessToken, string e2ePublicKey, CancellationToken cancellationToken) {
        // A blank server, token, device id or public key skips the whole preflight silently.
        if (string.IsNullOrWhiteSpace(serverUrl) ||
            string.IsNullOrWhiteSpace(accessToken) ||
            string.IsNullOrWhiteSpace(_deviceId) ||
            string.IsNullOrWhiteSpace(e2ePublicKey))
            return;
        try {
            using var http = BuildAccountBearerClient(accessToken, TimeSpan.FromSeconds(20));
            // Removing the header first ensures exactly one X-Device-Id value, even if the client
            // factory already added one.
            http.DefaultRequestHeaders.Remove("X-Device-Id");
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", _deviceId);
            using var published = await http.PostAsJsonAsync(serverUrl.TrimEnd('/') + "/me/device-e2e-key",
                new { device_e2e_public_key = e2ePublicKey,
                      client_contact_between_devices_confirmed = true,
                      client_contact_between_devices_required = true,
                      client_drift_local_barrier_accepted = true },
                cancellationToken);
            // Only a successful publish whose response asks for a proof feeds the
            // custody proof.
            var canProveCustody = published.IsSuccessStatusCode &&
                await DeviceKeyProofClient.ReadCustodyProofRequiredAsync(published, cancellationToken);
            // When canProveCustody is false, the custody proof is never attempted.
            if (canProveCustody)
                await DeviceKeyProofClient.TryProveCustodyAsync(
                    http, serverUrl.TrimEnd('/'), _deviceId, OwnDeviceKeyProofFactory(),
                    cancellationToken);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // Only cancellation of this token is rethrown. An OperationCanceledException from the
            // 20-second client timeout goes to the logging catch below.
            throw;
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            DiagLog.Step("OWN-KEY", $"custody proof preflight skipped ({ex.GetType().Name})");
            OwnDeviceKeyImportTelemetry.Error(OwnDeviceKeyTelemetryScope("preflight"),
                "custody-preflight", "own-device custody proof preflight failed", ex);
        }
    }

    // Telemetry scope = verified account, this device, event path.
    private string OwnDeviceKeyTelemetryScope(string path) =>
        $"{_verifiedUserId}|{_deviceId}|{path}";

    // After a roster refresh, try to fulfil pending own-device grant requests.
    // Debounced to one attempt per 15 s.
    private void TriggerAutoOwnDeviceGrantsFromRosterIfNeeded(
        IReadOnlyList<AccountDeviceInfo> accountDevices) {
        // Skips all work while closing or during account teardown, before the roster is scanned.
        if (_isClosing || Volatile.Read(ref _accountTeardownInProgress)) return;
        // Cheap pre-filter (not an authority): is there any active peer with a
        // published key and no recorded custody?
        var anyCandidate = accountDevices.Any(d =>
            !d.IsRevoked && !d.IsThisDevice && !d.IsServerAgent &&
            d.HasContactKeyCustody != true && !string.IsNullOrWhiteSpace(d.E2ePublicKey));
        if (!anyCandidate) return;
        // TickCount64 is monotonic, so changes to the wall clock cannot defeat the debounce.
        var nowTicks = Environment.TickCount64;
        var last = Volatile.Read(ref _lastAutoOwnDeviceGrantRosterTicks);
        // A value of 0 means never attempted. For example, last=100000 and now=110000 differ by
        // 10000, which is under 15000, so this attempt is skipped.
        if (last != 0 && unchecked(nowTicks - last) < 15_000) return;
        // The stamp is written before the work starts, so roster refreshes that arrive together
        // see it and skip.
        Volatile.Write(ref _lastAutoOwnDeviceGrantRosterTicks, nowTicks);
        // Started without being awaited; this trigger does not wait for or observe the result.
        FulfillPendingOwnDeviceGrantsBestEffortAsync();
    }

    // After a roster refresh, try to import a grant for this device when it has
    // no recorded custody and another active peer has a published key.
    // Debounced to one attempt per 15 s, independent of the request trigger.
    private void TriggerAutoOwnDeviceGrantImportFromRosterIfNeeded(
        IReadOnlyList<AccountDeviceInfo> accountDevices) {
        // Unlike the grant trigger, this also requires this process to hold custody, because the
        // import writes this device's key material.
        if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing || Volatile.Read(ref _accountTeardownInProgress)) return;
        var ownDevice = accountDevices.FirstOrDefault(d => !d.IsRevoked && d.IsThisDevice);
        var hasOtherActiveWithKey = accountDevices.Any(d => !d.IsRevoked && !d.IsThisDevice && !d.IsServerAgent && !string.IsNullOrWhiteSpace(d.E2ePublicKey));
        // A roster without this device, or without another active non-agent peer that has a key,
        // gives no grant to import from.
        if (ownDevice == null || !hasOtherActiveWithKey) return;
        // Already confirmed custodied → nothing to repair.
        if (ownDevice.HasContactKeyCustody == true) return;
        long nowTicks = Environment.TickCount64;
        long lastImportTicks = Volatile.Read(ref _lastAutoOwnDeviceGrantImportRosterTicks);
        // Uses its own timestamp field, so a recent grant attempt does not hold back an import,
        // and the reverse.
        if (lastImportTicks != 0 && unchecked(nowTicks - lastImportTicks) < 15_000) return;
        Volatile.Write(ref _lastAutoOwnDeviceGrantImportRosterTicks, nowTicks);
        TryImportAutoOwnDeviceGrantBestEffortAsync();
    }

    // Throws when the captured own-device-key context is no longer current.
    private void CheckOwnDeviceKeyContext(OwnDeviceKeyContext context, CancellationToken ct) {
        // The checks run in order: cancellation, process custody, participant bearer, then the
        // current E2E key. Any failure throws.
        ct.ThrowIfCancellationRequested();
        if (!MacOwnKeyCustody.IsCurrentProcessCustody())
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        ReadPreparedParticipantBearer(context.Server, context.Owner, context.Device,
            context.Generation, context.Participant);
        // If this device's E2E public key changed after the context was captured, the session is
        // treated as changed.
        if (TryGetOwnE2ePublicKey() != context.E2eKey)
            throw new ManualTransferE2eException("manual_e2e_session_changed");
    }

    // Generation-gated durable save — a sign-out or account switch during the
    // relay IO prevents the save.
    private bool SaveOwnDeviceKeyRequest(OwnDeviceKeyContext context, OwnDeviceKeyRequestRecord record) =>
        _accountGeneration.TryExecuteIfCurrent(context.Generation, () => {
            // Checked again inside the gate, so the record is saved only for the same account
            // generation and an unchanged key context.
            CheckOwnDeviceKeyContext(context, CancellationToken.None);
            return OwnDeviceKeyRequestRecord.Save(context.Directory, record);
        });

    private async Task RequestOwnDeviceKeyApprovalAsync(bool fromUserAction, bool fromActivation = false) {
        // Returns immediately while another request holds the gate; nothing is queued here.
        if (!MacOwnKeyCustody.IsCurrentProcessCustody() || _isClosing || _ownDeviceKeyGate.Busy) return;
        // Automatic attempts are rate-limited; user actions and activation are not.
        var now = DateTimeOffset.UtcNow;
        // For example, an automatic attempt that comes sooner than OwnDeviceKeyApprovalAutoRetry
        // after the last stamped attempt is dropped.
        if (!fromUserAction && !fromActivation && now - _ownDeviceKeyApprovalLastAutoAttempt
            < OwnDeviceKeyApprovalAutoRetry) return;
        // User and activation attempts also update the stamp, so they push back the next automatic
        // attempt.
        _ownDeviceKeyApprovalLastAutoAttempt = now;
        try {
            await _ownDeviceKeyGate.TryRunAsync(
                () => RaiseOwnDeviceKeyRequestAsync(fromUserAction, fromActivation, now));
        } finally {
            // Runs in finally, so a queued activation still runs when the gated request throws.
            RunQueuedOwnDeviceKeyActivation();
        }
    }
}
