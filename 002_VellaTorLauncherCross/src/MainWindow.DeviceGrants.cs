using Avalonia.Controls;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross;

// Key set grants between the account's own devices: the approving side seals and shows the code,
// the joining side compares it and imports; fresh accounts publish their first key set.
public partial class MainWindow
{
    /// <summary>The account this device minted anonymously in this session, until its first key set is granted.</summary>
    private EmailVerifyOutcome? _freshlyMintedAccount;

    /// <summary>
    /// Shows a device grant's security code. With <paramref name="safetyNumberAvailable"/> this is
    /// the joining device, which compares the code and answers whether it matched; otherwise the
    /// approving device shows it, closing the window once the joiner imported the grant when the
    /// grant id and relay are known.
    /// </summary>
    private async Task<bool> ShowContactDeviceGrantCodeAsync(
        string securityCode,
        bool safetyNumberAvailable = false,
        bool suggestFolders = false,
        bool showComparisonFailureMessage = true,
        Guid? joinRequestId = null,
        string? serverUrl = null,
        bool assumeRequesterVisible = true,
        bool isKeyRequest = false,
        Guid? recoveredContactDeviceGrantRequestId = null,
        string? recoveredContactDeviceGrantOrigin = null,
        string? recoveredContactDeviceJoiningDeviceName = null)
    {
        // This build has no folder suggestion after a matched code; the flag is accepted for callers.
        _ = suggestFolders;
        var matched = await CaptureOwnDeviceKeyBeforeAccountGrantAsync(
            securityCode,
            requireConfirmation: safetyNumberAvailable,
            closeWhenJoinerCompletes: joinRequestId ?? recoveredContactDeviceGrantRequestId,
            grantServerUrl: serverUrl ?? recoveredContactDeviceGrantOrigin,
            // A requester not assumed on screen is named in the code window.
            joiningDeviceName: assumeRequesterVisible ? null : recoveredContactDeviceJoiningDeviceName,
            approvedExistingDevice: isKeyRequest);
        if (safetyNumberAvailable && !matched && showComparisonFailureMessage)
            ShowFailureToast(Loc.T("Main_ToastTitle_Device"), Loc.T("ContactSecurity_Mismatch"));
        return matched;
    }

    /// <summary>
    /// Approves a join (or key) request with the account's key set: sealed to the joining device's
    /// key and the request approved on the relay (Granted, with the code to show). When the
    /// account has no key set anywhere yet, NoGrantNeeded lets the plain approval go ahead.
    /// </summary>
    private async Task<ContactClipboardDeviceGrantOutcome> ApproveJoinWithContactCustodyAsync(
        PendingJoinRequest request,
        string fingerprint,
        string server,
        string token,
        CancellationToken cancellationToken,
        bool retryProtectedStorage,
        bool bearerBound)
    {
        if (string.IsNullOrWhiteSpace(request.JoiningE2ePublicKey))
            return new(ContactClipboardDeviceGrantStatus.NoGrantNeeded, null);
        // The fingerprint on screen must be the one of the key the grant is sealed to.
        if (!string.IsNullOrEmpty(fingerprint)
            && !string.Equals(PairingFingerprint.TryFromPublicKeyBase64(request.JoiningE2ePublicKey), fingerprint, StringComparison.Ordinal))
            return new(ContactClipboardDeviceGrantStatus.Failed, "fingerprint_mismatch");
        if (!Guid.TryParse(request.JoinRequestId, out var joinRequestId))
            return new(ContactClipboardDeviceGrantStatus.Failed, "invalid_request");
        DiagLog.Step("JOIN", $"device grant joinRequest={request.JoinRequestId} retryStorage={retryProtectedStorage} bearerBound={bearerBound}");
        ContactSecurityStore store;
        try
        {
            store = GetOrCreateContactClipboardSecurityStore(cancellationToken);
        }
        catch (ContactSecurityStorageUnavailableException ex)
        {
            return new(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable", Cause: ex.Cause);
        }
        using var wire = new ContactClipboardWireClient(server, token, _deviceId, BuildAccountBearerClient);
        var own = await wire.GetOwnKeySetAsync(cancellationToken);
        if (!own.Succeeded || own.Value is null || !Guid.TryParse(own.Value.ParticipantId, out var participant))
            return new(ContactClipboardDeviceGrantStatus.Failed, own.Error?.Code ?? "security_unavailable");
        var local = store.LoadKeySet(ContactClipboardCanonical.NormalizeRelayOrigin(server), participant);
        local.DisposeKeySet();
        if (local.Status == ContactSecurityLoadStatus.Missing && own.Value.State != "current")
            return new(ContactClipboardDeviceGrantStatus.NoGrantNeeded, null);
        if (local.Status == ContactSecurityLoadStatus.Unavailable)
            return new(ContactClipboardDeviceGrantStatus.Failed, "security_unavailable", Cause: "key_set_unreadable");
        var coordinator = new ContactClipboardCoordinator(store, wire, server, participant, null, null, TryLoadOwnDeviceKeyPairForCustody);
        var granted = await coordinator.GrantJoiningDeviceAsync(joinRequestId, request.JoiningDeviceId, request.JoiningE2ePublicKey,
            auto: false, cancellationToken);
        if (!granted.Succeeded) return granted;
        // The grant is the approval: the relay request is approved here, not by the caller.
        var approved = await new InviteService(server, string.Empty, AppendLog).ApproveJoinRequestAsync(request.JoinRequestId, token, cancellationToken);
        return approved.IsSuccess
            ? granted
            : new(ContactClipboardDeviceGrantStatus.Failed, approved.ReasonCode ?? "approve_failed", JoinRequestId: joinRequestId);
    }

    /// <summary>Retries the pending approval after protected key storage was unavailable.</summary>
    private async Task RetryJoinGrantStorageAsync()
    {
        if (_joinGrantStorageRetryRequestId is not { } requestId
            || !string.Equals(requestId, _pendingJoinRequestId, StringComparison.Ordinal))
            return;
        ApproveJoinRetryStorageButton.IsEnabled = false;
        await ApprovePendingJoinAsync(approve: true, retryProtectedStorage: true);
    }

    /// <summary>
    /// Recovers this device's account keys so the pending approval can seal a grant; once it
    /// returned for the same request, Allow waits for the compared box.
    /// </summary>
    private async Task RecoverJoinGrantKeysAsync()
    {
        var requestId = _joinGrantRecoveryRequestId;
        if (!_joinGrantRecoveryRequired || requestId is null) return;
        ApproveJoinKeyRecoveryButton.IsEnabled = false;
        try
        {
            await RecoverOwnAccountKeysAsync();
        }
        finally
        {
            ApproveJoinKeyRecoveryButton.IsEnabled = true;
        }
        if (!string.Equals(requestId, _pendingJoinRequestId, StringComparison.Ordinal)) return;
        _joinGrantRecoveryReturned = true;
        ApproveJoinRecoveryComparedCheckBox.IsVisible = true;
        ApproveJoinAllowButton.IsEnabled = JoinGrantRecoveryAllowsApproval();
    }

    /// <summary>Publishes this device's E2E key (and its custody proof) with the given bearer.</summary>
    private async Task PublishOwnKeyBundleAsync(string server, DeviceKeyPair? devicePair, string bearer, CancellationToken cancellationToken)
    {
        using (devicePair)
        {
            if (devicePair is null) return;
            await EnsureOwnDeviceKeyCustodyProvenBestEffortAsync(server, bearer, devicePair.ExportPublicKeyBase64(), cancellationToken);
        }
    }

    /// <summary>Key custody upkeep: prove this device's key, then seal grants other devices of the account asked for.</summary>
    private async Task RunOwnDeviceKeyCustodyMaintenanceAsync(string server, string token, string e2eKey, CancellationToken cancellationToken)
    {
        await EnsureOwnDeviceKeyCustodyProvenBestEffortAsync(server, token, e2eKey, cancellationToken);
        await FulfillPendingOwnDeviceGrantsBestEffortAsync(server, token, cancellationToken);
    }

    /// <summary>
    /// After an approved join, imports the account key set the approving device sealed for this
    /// request: the code is compared first unless already confirmed. True when keys are ready here
    /// (imported, or the account has none yet).
    /// </summary>
    private async Task<bool> ImportJoinedContactCustodyAsync(
        string serverUrl,
        string accessToken,
        string userId,
        string inviteOrRequestId,
        string[] folderIds,
        Func<bool> isStillCurrent,
        CancellationToken cancellationToken)
    {
        try
        {
            using var wire = new ContactClipboardWireClient(serverUrl, accessToken, _deviceId, BuildAccountBearerClient);
            var own = await wire.GetOwnKeySetAsync(cancellationToken);
            if (!own.Succeeded || own.Value is null || !Guid.TryParse(own.Value.ParticipantId, out var participant)) return false;
            if (own.Value.State != "current") return true;
            if (!Guid.TryParse(inviteOrRequestId, out var joinRequestId) || !isStillCurrent()) return false;
            var store = GetOrCreateContactClipboardSecurityStore(cancellationToken);
            var coordinator = new ContactClipboardCoordinator(store, wire, serverUrl, participant, null, null, TryLoadOwnDeviceKeyPairForCustody);
            _folderKeyStore ??= FolderKeyStore.Create();
            using var deviceKey = _folderKeyStore.GetOrCreateDeviceKeyPair();
            var inspected = await coordinator.InspectJoiningDeviceGrantAsync(joinRequestId, deviceKey.ExportPublicKeyBase64(), cancellationToken);
            if (inspected.SecurityCode is not { } code || !isStillCurrent()) return false;
            if (!inspected.ConfirmationRecorded)
            {
                if (!await ShowContactDeviceGrantCodeAsync(code, safetyNumberAvailable: true) || !isStillCurrent()
                    || !coordinator.ConfirmInspectedJoiningDeviceGrant(joinRequestId, code))
                    return false;
            }
            var imported = await coordinator.ImportJoiningDeviceGrantAsync(joinRequestId, deviceKey, code, cancellationToken, isStillCurrent);
            DiagLog.Step("JOIN", $"contact custody import user={userId} folders={folderIds.Length} status={imported.Status} code={imported.ErrorCode ?? "-"}");
            return imported.Succeeded;
        }
        catch (Exception ex) when (ex is ContactSecurityStorageUnavailableException or HttpRequestException
                                       or System.Security.Cryptography.CryptographicException)
        {
            DiagLog.Warn("JOIN", "contact custody import failed type=" + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>Remembers the account this device just minted, so its first key set can be granted once the session lands.</summary>
    private void NoteAnonymousAccountMinted(EmailVerifyOutcome minted) => _freshlyMintedAccount = minted;

    /// <summary>
    /// When <paramref name="userId"/> is the account this device minted in this session, starts
    /// its first key set (this is the account's only device). True when that grant applied.
    /// </summary>
    private bool GrantFreshAccountKeyCustodyIfMinted(string userId)
    {
        if (_freshlyMintedAccount is not { } minted || !string.Equals(minted.UserId, userId, StringComparison.OrdinalIgnoreCase))
            return false;
        _freshlyMintedAccount = null;
        _ = GrantFreshKeyCustodyAsync(minted, "mint");
        return true;
    }

    /// <summary>A fresh e-mail account's keys are only created where this process holds key custody.</summary>
    private bool FreshEmailGrantApplies() =>
        MacOwnKeyCustody.IsCurrentProcessCustody() && !_isClosing && !Volatile.Read(ref _accountTeardownInProgress);

    private Task<bool> GrantFreshEmailAccountKeyCustodyAsync(EmailVerifyOutcome value) => GrantFreshKeyCustodyAsync(value, "email");

    /// <summary>
    /// Creates and publishes the account's first key set when the relay holds none; an account
    /// whose keys exist elsewhere gets them from its other devices instead. Never throws.
    /// </summary>
    private async Task<bool> GrantFreshKeyCustodyAsync(EmailVerifyOutcome session, string reason)
    {
        try
        {
            using var wire = new ContactClipboardWireClient(session.ServerUrl, session.AccessToken, session.DeviceId, BuildAccountBearerClient);
            var own = await wire.GetOwnKeySetAsync(CancellationToken.None);
            if (!own.Succeeded || own.Value is null || own.Value.State == "current"
                || !Guid.TryParse(own.Value.ParticipantId, out var participant))
                return false;
            var coordinator = new ContactClipboardCoordinator(GetOrCreateContactClipboardSecurityStore(CancellationToken.None), wire,
                session.ServerUrl, participant, null, null, TryLoadOwnDeviceKeyPairForCustody);
            var (keys, error) = await coordinator.EnsureLocalKeySetForManualTransferAsync(CancellationToken.None);
            var granted = keys is not null;
            if (!granted && error == "local_rekey_required")
                granted = (await coordinator.TryAutoRecoverRekeyRequiredAsync(CancellationToken.None)).Succeeded;
            DiagLog.Step("CONTACT-CLIPBOARD", $"fresh account key custody reason={reason} granted={granted}");
            return granted;
        }
        catch (Exception ex) when (ex is ContactSecurityStorageUnavailableException or HttpRequestException or InvalidOperationException)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", $"fresh account key custody failed reason={reason} type={ex.GetType().Name}");
            return false;
        }
    }
}
