using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
// VellaTor.Core.Diagnostics.Telemetry is fully qualified at use sites to
// avoid colliding with VellaTor.Launcher.Cross.Services.Diagnostics.
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private async void FolderDetailActionClicked(object? sender, RoutedEventArgs e)
    {
        // Ignores unknown tags, disabled buttons and clicks when no folder detail is open.
        if (sender is not Button button || !TryGetFolderDetailAction(button.Tag, out var action) ||
            !button.IsEnabled || string.IsNullOrWhiteSpace(_folderDetailOpenFolderId)) return;

        // The open folder id is copied because the field can change during the awaits below. The
        // folder may be null.
        var folderId = _folderDetailOpenFolderId;
        var folder = _folders.FirstOrDefault(f => f.FolderId == folderId);
        switch (action)
        {
            case FolderStatusActionId.CheckAgain:
                // Priority order: root binding refusal, then a blocked or unreadable local path,
                // else a plain resync. With no folder found it goes straight to a resync.
                if (HasRootBindingRefusal(folderId))
                    await RecheckRootBindingAsync(folderId);
                else if (folder is not null &&
                         (_tccBlockedFolderPaths.Contains(folder.LocalPath) ||
                          FolderPathAccessProbe.Shared.IsBlockedByPermissionOrStall(folder.LocalPath) ||
                          _folderViewModels.FirstOrDefault(vm => vm.FolderId == folderId)?.StatusDiagnosis?.Code == "folder.local_unreadable"))
                    await RecheckFolderAccessAndResumeAsync(folderId);
                else
                    RequestFolderResync(folderId);
                // Redraws the panel so it shows the state after the recheck.
                PopulateFolderDetail(folderId);
                break;
            case FolderStatusActionId.OpenDevices:
            case FolderStatusActionId.OpenFolderScope:
                // The detail overlay is hidden before the scope overlay opens, so the two are
                // never shown together.
                FolderDetailOverlay.IsVisible = false;
                await OpenScopeOverlayAsync(folderId, false);
                break;
            case FolderStatusActionId.StopSyncingHere:
                FolderDetailOverlay.IsVisible = false;
                OpenRemoveFolderOverlay(folderId);
                break;
            case FolderStatusActionId.OpenFolder:
                // Nothing happens when the folder is not in the list. A toast appears only when
                // opening is attempted and fails.
                if (folder is not null && !FolderOpener.TryOpen(folder.LocalPath))
                {
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        $"Could not open folder from folder detail: {folder.LocalPath}",
                        "folder-open-ui", new[] { "folder-open-failed-folder-detail" });
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Folders_OpenFolderFailed"));
                }
                break;
            case FolderStatusActionId.ReviewNameProblems:
                FolderDetailNameProblemsSection.BringIntoView();
                break;
            case FolderStatusActionId.ReviewLocalChanges:
                CloseFolderDetailClicked(sender, e);
                await ReviewFolderLocalChangesAsync(folderId);
                break;
            case FolderStatusActionId.ShowConflictCopies:
                ReviewFolderConflictsClicked(sender, e);
                break;
            case FolderStatusActionId.OpenRecovery:
                await OpenRecoverDeletedDialogAsync(folderId);
                PopulateFolderDetail(folderId);
                break;
            case FolderStatusActionId.ReselectFolder:
                await RebindFolderToExistingLocalCopyAsync(folderId);
                PopulateFolderDetail(folderId);
                break;
            case FolderStatusActionId.CopyDiagnostics:
                // Copies nothing when there is no clipboard or no technical detail text.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                var details = _folderViewModels.FirstOrDefault(vm => vm.FolderId == folderId)?.StatusDiagnosis?.TechnicalDetails;
                if (clipboard is not null && !string.IsNullOrWhiteSpace(details))
                    await ClipboardCopy.TrySetTextAsync(clipboard, details);
                break;
        }
    }

    // Auto-grant fulfiller (NON-BLOCKING): sign + upload any backlog of
    // own-device grants (registered with auto_grant=true). Always on: the
    // byte-identical session MIK wrap is auto-completable and would only sit
    // pending without it. Serialized via _autoOwnDeviceGrantInFlight. Fail
    // closed on any error. Never throws.
    private async Task FulfillPendingOwnDeviceGrantsBestEffortAsync(
        string? serverUrl = null, string? accessToken = null, CancellationToken cancellationToken = default)
    {
        if (!VellaTor.Launcher.Cross.Services.MacOwnKeyCustody.IsCurrentProcessCustody()) return;
        // The teardown flag is read with Volatile so a value set on another thread is seen here.
        if (_isClosing || System.Threading.Volatile.Read(in _accountTeardownInProgress)) return;
        // Only one fulfil runs at a time: a caller that finds the flag already set returns at once
        // instead of waiting. The flag is set here, after the earlier returns, so every return
        // from here on goes through the finally that clears it.
        if (Interlocked.CompareExchange(ref _autoOwnDeviceGrantInFlight, 1, 0) != 0) return;
        try
        {
            // The account generation is captured before any await. The checks after each await
            // compare against it, so work begun for one account stops if the account changes
            // meanwhile.
            var generation = _accountGeneration.Capture();
            var device = _deviceId;
            // With no argument and no stored URL this becomes empty and the next line returns.
            // Trailing slashes are removed before the base URL is resolved.
            var server = (serverUrl ?? _auth.ServerUrl ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(device)) return;
            server = VellaTor.Launcher.Cross.Services.RelayEndpointResolver.ResolveApiBaseUrl(server);
            // In this build the verified userId is the account's canonical id
            // (see PopulateAdminButtonVisibility/gifts), so `_verifiedUserId` is
            // also the requester's OWN contact user id for participant
            // resolution. Participant resolution uses the canonical account
            // bearer AUTHORITATIVELY (server-sourced owner, never adopted from
            // the local file), so no device-bound login standing credential is
            // consumed. [B2]
            string? boundAccount = _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId;
            var ownUserId = boundAccount?.Trim();
            // The resolved server is checked again together with the owner id. The verified id is
            // used first, then the stored session owner.
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(ownUserId)) return;

            // Own-device-key discharge: unwrap = ECDH against OUR device key.
            // Disposed in finally. (Linux/native transfer receives use an
            // account-bearer contact E2E wrap by the relay's authenticated
            // canonical owner, never a client-selected owner-authorized header
            // or foreign TB-User-Id. macOS revision contract:
            // spec/contracts/16-macos-apple-data-protection-keys.md)
            // MIK custody is mandatory in every build (revision contract 15,
            // F4): no bare-file fallback; a granting admin without usable
            // custody fails closed upstream, so nothing to wrap against here.
            // The contacts wrap handle uses the MACOS-DEK (v2.9.6) envelope:
            // key material lives only in device-DEK-AEAD'd cache rows, never in
            // host Keychain/Security.framework (prompt-free contacts gifts).
            var ownDevicePair = TryLoadOwnDeviceKeyPairForCustody();
            // No own device key pair means there is nothing to unwrap against, so the run ends
            // quietly.
            if (ownDevicePair is null) return;
            try
            {
                // A token from the caller is used as given. Only when none is passed is the
                // account bearer resolved.
                var token = string.IsNullOrWhiteSpace(accessToken)
                    ? await ResolveAccountBearerAsync(server)
                    : accessToken;
                if (string.IsNullOrWhiteSpace(token)) return;
                // Closing, an account switch or lost custody may happen during the token await, so
                // all three are checked again before more network work.
                if (_isClosing || !_accountGeneration.IsCurrent(generation) ||
                    !VellaTor.Launcher.Cross.Services.MacOwnKeyCustody.IsCurrentProcessCustody()) return;
                // F3 (release-readiness): resolve our OWN participant id for
                // THIS account. Participant ids are per-room; the old take-
                // first-accepted query targeted a possibly-foreign grant in a
                // multi-contact account and 422-looped forever without
                // fulfilling this device's own grants.
                Guid selfParticipant = await ResolveOwnParticipantAsync(server, token, ownUserId, cancellationToken);
                // Same re-check after the participant lookup await.
                if (_isClosing || !_accountGeneration.IsCurrent(generation) ||
                    !VellaTor.Launcher.Cross.Services.MacOwnKeyCustody.IsCurrentProcessCustody()) return;
                var store = GetOrCreateContactClipboardSecurityStore(cancellationToken);
                // ALWAYS on: MIK custody is mandatory, so own-device grants
                // always run — never gated on auto_fulfill_supported (Rust
                // contract: ready-signal and host-inbox fallback are retired).
                var keyMaterialEvidence = store.LoadKeySet(
                    VellaTor.Core.Crypto.ContactClipboardCanonical.NormalizeRelayOrigin(server), selfParticipant);
                // The key set is loaded only to read its status and is disposed at once. KeySet
                // may be null. Nothing is fulfilled unless the status is Ready.
                keyMaterialEvidence.KeySet?.Dispose();
                if (keyMaterialEvidence.Status != ContactSecurityLoadStatus.Ready) return;
                var fulfilled = await new ContactClipboardCoordinator(
                        store,
                        new ContactClipboardWireClient(server, token, device, BuildAccountBearerClient),
                        server, selfParticipant,
                        beginReceiverMutation: null,
                        tryEnterReceiverTransferAdoptionBarrier: null,
                        pendingWrapDeviceKeyProvider: TryLoadOwnDeviceKeyPairForCustody)
                    .FulfillPendingOwnDeviceGrantsAsync(ownDevicePair, cancellationToken);
                // Log and telemetry are written only when at least one grant was fulfilled. A zero
                // count leaves no trace.
                if (fulfilled > 0)
                {
                    DiagLog.Ok("CONTACT-CLIPBOARD", $"fulfilled {fulfilled} own-device auto-grant(s)");
                    // Subsystem soundness: the MIK-authorized fulfill discharged
                    // our own device's pending grant(s). Union-recovered (BEK)
                    // expected; archival is never declared. Count-only.
                    VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyImportTelemetry
                        .Succeeded(OwnDeviceKeyTelemetryScope("fulfil"));
                }
            }
            finally
            {
                // Runs on every exit once the pair is loaded, including the empty-token return and
                // exceptions, so the device key is always disposed.
                ownDevicePair.Dispose();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Teardown — not a fulfill error. Throw-free.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // TRANSIENT background recency skip — never a credential action and
            // never a login/account-validity signal. Strict redaction: typed
            // Step (sync thread); presence/type only, no token or server URL.
            DiagLog.Step("CONTACT-CLIPBOARD",
                $"background auto-grant fulfill skipped ({ex.GetType().Name})");
            // Every failure except cancellation and OutOfMemoryException is logged, reported and
            // swallowed here. A failed run just ends, and a later call can try again once the flag
            // is cleared.
            VellaTor.Launcher.Cross.Services.ContactClipboard.OwnDeviceKeyImportTelemetry.Error(
                OwnDeviceKeyTelemetryScope("fulfil"), "background-fulfill",
                "own-device key background auto-grant fulfill failed", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _autoOwnDeviceGrantInFlight, 0);
        }
    }
}
