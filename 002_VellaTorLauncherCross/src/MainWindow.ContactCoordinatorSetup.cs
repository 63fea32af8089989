/*
 * Keeps the contact-clipboard projection in step with the signed-in account and builds the
 * coordinators that carry contact clipboard work for it. Owner changes and a confirmed lack of
 * clipboard capability empty the per-owner caches and reload offers. Contact user ids are mapped
 * to participant Guids through the account participant binding and the contact store snapshot.
 * Each coordinator is tied to a server, owner, device and generation scope plus a lifecycle token
 * source, so that work begun under a retired account is rejected. Coordinator creation and
 * prepared device-grant recovery each fetch a bearer, resolve the own participant and then sort
 * failures into retired, not-ready or reported outcomes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Embedding;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using VellaTor.Core.Crypto;
using VellaTor.Core.Sync;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Empties every cache keyed to the previous owner, then reloads offers. Unlike the capability
    /// path below, it also drops key confirmations and the contact offer list and returns both
    /// refresh states to Loading.
    /// </summary>
    private void ResetContactTransferProjectionForOwnerChange()
    {
        _contactKeyConfirmations.Clear();
        // Pending clipboard operations are cancelled before the caches they could touch are
        // emptied.
        CancelContactClipboardOperations();
        ContactClipboardCoordinator.ClearCachedOffers();
        _contactClipboardOffers.Clear();
        _contactClipboardOfferRows.Clear();
        _contactClipboardOfferLabels.Clear();
        _contactClipboardOfferStatus.Clear();
        _contactClipboardOfferStatusRevision.Clear();
        _contactClipboardAuthoritativeSafetyStatus.Clear();
        _contactClipboardStorageUnavailableOffers.Clear();
        _contactClipboardProcessedOffers.Clear();
        _contactClipboardOfferCanAccept.Clear();
        _contactClipboardOfferAckOnly.Clear();
        _contactClipboardOfferActions.Clear();
        _contactClipboardUnreadableFormatNoticed.Clear();
        _contactClipboardSecurity.Clear();
        _contactClipboardSentRows.Clear();
        _contactClipboardSentOffers.Clear();
        // Null owners mark the sent and incoming rows as belonging to no account until the next
        // load fills them.
        _contactClipboardRowsOwner = null;
        _contactClipboardIncomingOwner = null;
        // Both sources go back to Loading, so results from the old owner are not shown as current
        // for the new one.
        _contactClipboardSentState = TransferSourceRefreshState.Loading;
        _contactClipboardIncomingState = TransferSourceRefreshState.Loading;
        // The contact offer list is emptied here and rebuilt by the reload on the next line.
        _contactOffers.Clear();
        LoadAllContactOffers();
    }

    /// <summary>
    /// Acts only when clipboard capability is explicitly false. It clears the clipboard caches but
    /// leaves key confirmations, the refresh states and the contact offer list as they are before
    /// reloading offers.
    /// </summary>
    private void ClearContactClipboardProjectionIfUnsupported()
    {
        // Any value other than an explicit false returns with nothing changed.
        if (_contactClipboardCapability != false) return;
        CancelContactClipboardOperations();
        ContactClipboardCoordinator.ClearCachedOffers();
        _contactClipboardOffers.Clear();
        _contactClipboardOfferRows.Clear();
        _contactClipboardOfferLabels.Clear();
        _contactClipboardOfferStatus.Clear();
        _contactClipboardOfferStatusRevision.Clear();
        _contactClipboardAuthoritativeSafetyStatus.Clear();
        _contactClipboardStorageUnavailableOffers.Clear();
        _contactClipboardProcessedOffers.Clear();
        _contactClipboardOfferCanAccept.Clear();
        _contactClipboardOfferAckOnly.Clear();
        _contactClipboardOfferActions.Clear();
        _contactClipboardUnreadableFormatNoticed.Clear();
        _contactClipboardSecurity.Clear();
        _contactClipboardSentRows.Clear();
        _contactClipboardSentOffers.Clear();
        _contactClipboardRowsOwner = null;
        _contactClipboardIncomingOwner = null;
        LoadAllContactOffers();
    }

    /// <summary>
    /// Same resolution with the storage-unavailable flag thrown away, for callers that only need a
    /// yes or no.
    /// </summary>
    private bool TryResolveParticipantId(string contactUserId, out Guid participantId) =>
        TryResolveParticipantIdWithStorageState(contactUserId, out participantId, out _);

    /// <summary>
    /// Only ParticipantResolveFailure.None counts as success; NotReady and Invalid both map to
    /// false.
    /// </summary>
    private bool TryResolveParticipantIdWithStorageState(string contactUserId, out Guid participantId, out bool storageUnavailable) =>
        TryResolveParticipantIdCore(contactUserId, out participantId, out storageUnavailable) == ParticipantResolveFailure.None;

    /// <summary>
    /// The binding and session checks run first and give NotReady, which stands for a transient
    /// account state. The contact lookup can then give Invalid, which stands for bad contact data.
    /// The caller's own user id resolves straight to the binding's participant without looking at
    /// the contact store.
    /// </summary>
    private ParticipantResolveFailure TryResolveParticipantIdCore(string contactUserId, out Guid participantId, out bool storageUnavailable)
    {
        participantId = Guid.Empty;
        storageUnavailable = false;
        // A null id becomes empty and surrounding spaces are removed, so " u1 " is looked up as
        // "u1".
        var user = (contactUserId ?? string.Empty).Trim();
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding is null || !ParticipantBindingLifetimeCurrent(binding)) return ParticipantResolveFailure.NotReady;
        var (session, unavailable) = _auth.ReadCustodyBoundAccountContext();
        // The binding's lifetime is checked again after the custody read, because the binding can
        // be retired while that read runs.
        if (!ParticipantBindingLifetimeCurrent(binding)) return ParticipantResolveFailure.NotReady;
        // Unavailable storage is reported through the out flag while the result stays NotReady, so
        // callers can tell it apart from a session that is simply not ready.
        if (unavailable) { storageUnavailable = true; return ParticipantResolveFailure.NotReady; }
        if (!ParticipantBindingMatchesSession(binding, session)) return ParticipantResolveFailure.NotReady;
        // The owner's own id is answered from the binding alone, so it resolves even when the
        // contact snapshot is stale.
        if (user == binding.Owner) { participantId = binding.Participant; return ParticipantResolveFailure.None; }
        // A contact snapshot that is not Fresh gives NotReady, not Invalid, so a later refresh can
        // still succeed.
        if (_contactStore.Health != ContactSnapshotHealth.Fresh) return ParticipantResolveFailure.NotReady;
        var matches = _contactStore.Current.Contacts.Where(contact => contact.ContactUserId == user).ToArray();
        // Duplicate entries for one user id, an inactive contact, or a participant id that does
        // not parse all give Invalid; the first match is never picked on its own.
        if (matches.Length != 1
            || matches[0].Status != ContactStatus.Active
            || !TryParseParticipantId(matches[0].ParticipantId ?? string.Empty, out participantId))
            return ParticipantResolveFailure.Invalid;
        return ParticipantResolveFailure.None;
    }

    /// <summary>
    /// Accepts only the 32-character "N" form (hex digits, no hyphens) or the 36-character
    /// hyphenated "D" form, and rejects Guid.Empty. Braced 38-character input or any other length
    /// fails without parsing.
    /// </summary>
    private static bool TryParseParticipantId(string value, out Guid participantId)
    {
        participantId = Guid.Empty;
        // Each length check guards its own TryParseExact, so a 36-character string never reaches
        // the "N" parser and the reverse also holds.
        return ((value.Length == 32 && Guid.TryParseExact(value, "N", out participantId)
                || (value.Length == 36 && Guid.TryParseExact(value, "D", out participantId)))
            && participantId != Guid.Empty);
    }

    /// <summary>
    /// Display names are keyed by contact user id, but a participant id stored as a key is tried
    /// first in both its hyphenated and plain forms. Only then is every entry scanned and resolved,
    /// which needs a live binding and a Fresh contact snapshot. Returns null when nothing matches.
    /// </summary>
    private string? LookupContactNameByParticipantId(Guid participantId)
    {
        var canonical = participantId.ToString("D").ToLowerInvariant();
        var unseparated = participantId.ToString("N").ToLowerInvariant();
        if (_contactDisplayNames.TryGetValue(canonical, out var name)
            || _contactDisplayNames.TryGetValue(unseparated, out name))
            return name;
        // Fallback scan: each entry goes through full participant resolution, and the first hit in
        // enumeration order wins.
        foreach (var (contactUserId, displayName) in _contactDisplayNames)
            if (TryResolveParticipantId(contactUserId, out var candidate) && candidate == participantId)
                return displayName;
        return null;
    }

    /// <summary>
    /// A looser reverse lookup that needs a live binding but ignores snapshot health, contact
    /// status and session match. It requires a non-blank user id and exactly one contact with that
    /// participant id, and returns an empty string otherwise.
    /// </summary>
    private string ResolveContactDisplayUserId(Guid participantId)
    {
        var binding = Volatile.Read(ref _accountParticipantBinding);
        if (binding is null || !ParticipantBindingLifetimeCurrent(binding)) return string.Empty;
        var matches = _contactStore.Current.Contacts
            .Where(contact => !string.IsNullOrWhiteSpace(contact.ContactUserId)
                && TryParseParticipantId(contact.ParticipantId ?? string.Empty, out var candidate)
                && candidate == participantId)
            .ToArray();
        return matches.Length == 1 ? matches[0].ContactUserId : string.Empty;
    }

    /// <summary>
    /// A stricter reverse lookup: each contact goes through TryResolveParticipantId, so only
    /// unique, Active contacts in a Fresh snapshot with a session-matched binding count. The
    /// custody context is read once per contact. Zero or several matches give an empty string.
    /// </summary>
    private string ResolveContactUserId(Guid participantId)
    {
        var matches = _contactStore.Current.Contacts
            .Where(contact => TryResolveParticipantId(contact.ContactUserId, out var candidate)
                && candidate == participantId)
            .ToArray();
        return matches.Length == 1 ? matches[0].ContactUserId : string.Empty;
    }

    private VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardCoordinator CreateOwnerBoundContactCoordinator(
        VellaTor.Launcher.Cross.Services.ContactSecurity.ContactSecurityStore store,
        VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardWireClient wire,
        string server,
        string owner,
        string device,
        long generation,
        Guid participant,
        CancellationTokenSource lifecycle)
    {
        // This captured scope is what both wire filters and the coordinator's currency check
        // compare against, so a later account or device switch makes them fail.
        var scope = new TransferOperationContext(server, owner, device, generation);
        // While the scope is current and the offer's dual-channel signal has been seen for this
        // device, the acknowledgement is forced to Success with the outcome's value. Otherwise a
        // Success becomes a transient HttpFailure, and any non-success outcome passes through
        // unchanged.
        wire.QaAcknowledgementFilter = (offer, outcome) =>
            IsCurrentTransferScope(scope, server, owner, device)
            && clipboardSignalSeen(
                _transferDualChannelSignals.TryGetValue(WithScope(offer.OfferId, scope), out var ack) ? ack : null,
                device)
                ? VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardWireResult<ContactClipboardOfferDto>.Success(outcome.Value!)
                : outcome.Kind == VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardWireResultKind.Success
                    ? VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardWireResult<ContactClipboardOfferDto>.TransientFailure(
                        VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardReadinessErrorCode.HttpFailure)
                    : outcome;
        // Incoming pages are turned into a transient HttpFailure once the participant-keyed signal
        // for this scope has been seen for this device. In every other case the wire outcome is
        // returned as it is.
        wire.QaIncomingFilter = outcome =>
            IsCurrentTransferScope(scope, server, owner, device)
            && _transferDualChannelSignals.TryGetValue(WithScope($"participant:{participant:N}", scope), out var localAck)
            && clipboardSignalSeen(localAck, device)
                ? VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardWireResult<ContactClipboardOfferPage>.TransientFailure(
                    VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardReadinessErrorCode.HttpFailure)
                : outcome;
        // Retirement checks throw through ThrowIfContactClipboardLifecycleRetired. The currency
        // predicate requires the lifecycle generation, the captured scope and the coordinator's
        // own check to hold together. Key bundle publishing reads the prepared participant bearer
        // again on each call instead of keeping the token from creation time.
        return new VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardCoordinator(
            store,
            wire,
            server,
            participant,
            cancellationToken => ThrowIfContactClipboardLifecycleRetired(lifecycle, generation, cancellationToken),
            isCurrent => IsCurrentContactClipboardLifecycle(lifecycle, generation)
                         && IsCurrentTransferScope(scope, server, owner, device)
                         && isCurrent(),
            TryLoadOwnDeviceKeyPairForCustody,
            cancellationToken => PublishOwnKeyBundleAsync(server, TryLoadOwnDeviceKeyPairForCustody(),
                ReadPreparedParticipantBearer(server, owner, device, generation, participant), cancellationToken),
            null)
        {
            // Runs just before a receipt is signed and throws if the lifecycle was retired
            // meanwhile, so no receipt is signed for a stale account.
            QaBeforeReceiptSigning = (joinRequestId, cancellationToken) =>
            {
                ThrowIfContactClipboardLifecycleRetired(lifecycle, generation, cancellationToken);
                return Task.CompletedTask;
            }
        };
    }

    /// <summary>
    /// Returns the coordinator only if one was created and the owner lifecycle, when given, has not
    /// been cancelled. A null ownerLifecycle counts as still live, and the miss reason is
    /// discarded.
    /// </summary>
    private async Task<VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardCoordinator?> CreateContactClipboardCoordinatorAsync(
        CancellationToken cancellationToken,
        ContactSecurityReviewOrigin origin = ContactSecurityReviewOrigin.Clipboard,
        CancellationTokenSource? ownerLifecycle = null)
        => (await TryCreateContactClipboardCoordinatorAsync(cancellationToken, origin)).Coordinator is { } created
           && ownerLifecycle?.IsCancellationRequested != true ? created : null;

    /// <summary>
    /// Returns Retired when cancellation, teardown or an account switch overtakes the work, and
    /// NotReady when prerequisites are missing. It returns FailedReported after a logged failure,
    /// and None with a coordinator on success.
    /// </summary>
    private async Task<(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardCoordinator? Coordinator, ContactClipboardCoordinatorMiss Miss)>
        TryCreateContactClipboardCoordinatorAsync(
            CancellationToken cancellationToken,
            ContactSecurityReviewOrigin origin = ContactSecurityReviewOrigin.Clipboard)
    {
        // The lifecycle and generation are captured before any await, so every later
        // IsCurrentContactClipboardLifecycle check can detect an account change that happened
        // during the awaits.
        var lifecycle = CaptureContactClipboardLifecycle(out var accountGeneration);
        if (cancellationToken.IsCancellationRequested || Volatile.Read(ref _accountTeardownInProgress))
            return (null, ContactClipboardCoordinatorMiss.Retired);
        // The capability gate applies only to origins that need clipboard capability; a verified
        // user id is always required.
        if ((ContactSecurityReview.RequiresClipboardCapability(origin) && !ContactSecurityReview.CanOpen(true, _contactClipboardCapability))
            || string.IsNullOrWhiteSpace(_verifiedUserId))
            return (null, ContactClipboardCoordinatorMiss.NotReady);
        // Trailing slashes are trimmed from the entered server before it is resolved to the API
        // base URL.
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        if (string.IsNullOrWhiteSpace(serverUrl))
            return (null, ContactClipboardCoordinatorMiss.NotReady);
        // An override factory skips token and participant resolution. A null coordinator from it
        // counts as FailedReported, and a lifecycle switch during its await gives Retired.
        var ownedFactory = ContactClipboardCoordinatorFactoryOverride;
        if (ownedFactory is not null)
        {
            var coordinator = await ownedFactory(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            return IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration)
                ? (coordinator, coordinator is null ? ContactClipboardCoordinatorMiss.FailedReported : ContactClipboardCoordinatorMiss.None)
                : (null, ContactClipboardCoordinatorMiss.Retired);
        }
        var owner = _verifiedUserId;
        var device = _deviceId;
        // A cached relay token is tried first. The fresh attempt may change auth state only
        // through the supplied predicate, which allows it only while this lifecycle is still
        // current.
        var accessToken = _auth.GetAccountAccessTokenForRelay(serverUrl);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            var attempt = await _auth.ResolveFreshAccountAccessTokenAttemptAsync(
                    serverUrl,
                    BuildSessionCandidateFolders(),
                    cancellationToken,
                    mutate => IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration) && mutate());
            accessToken = attempt.AccessToken;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // Cancellation wins over classification, retirement comes next, and only then is
                // the miss classified from the attempt, the stored session and the current time.
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
                    return (null, ContactClipboardCoordinatorMiss.Retired);
                return (null, ClassifyContactClipboardBearerMiss(attempt, _auth.ReadAccountSession(), DateTimeOffset.UtcNow));
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
            return (null, ContactClipboardCoordinatorMiss.Retired);
        try
        {
            // Participant resolution can throw ManualTransferE2eException, which is handled below.
            var participant = await ResolveOwnParticipantAsync(serverUrl, accessToken, owner, cancellationToken);
            if (!IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration))
                return (null, ContactClipboardCoordinatorMiss.Retired);
            // The account bearer is replaced by the prepared participant-bound bearer, which the
            // wire client then uses.
            accessToken = ReadPreparedParticipantBearer(serverUrl, owner, device, accountGeneration, participant);
            // The security store is created only while the operation is neither cancelled nor
            // retired.
            var store = _contactClipboardSecurityStore.GetOrCreate(() =>
                !cancellationToken.IsCancellationRequested && IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration));
            var wire = new VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardWireClient(serverUrl, accessToken, device, BuildAccountBearerClient);
            return (CreateOwnerBoundContactCoordinator(store, wire, serverUrl, owner, device, accountGeneration, participant, lifecycle), ContactClipboardCoordinatorMiss.None);
        }
        catch (ManualTransferE2eException ex)
        {
            // A changed session gives NotReady so a later attempt can retry; every other code
            // gives FailedReported.
            DiagLog.Warn("CONTACT-CLIPBOARD", "start account-participant unavailable");
            return (null, ex.Code == "manual_e2e_session_changed"
                ? ContactClipboardCoordinatorMiss.NotReady
                : ContactClipboardCoordinatorMiss.FailedReported);
        }
        catch (SecureStoreException ex)
        {
            DiagLog.Fail("CONTACT-CLIPBOARD", "start",
                $"coordinator protected store {ex.State}; existing device custody was preserved", ex);
            return (null, ContactClipboardCoordinatorMiss.FailedReported);
        }
        catch (ContactSecurityStorageUnavailableException ex)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", "start local security storage unavailable (" + ex.Cause + ")");
            return (null, ContactClipboardCoordinatorMiss.FailedReported);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
        {
            // Argument, format and invalid-operation errors that come from cancellation or
            // retirement are logged as skipped steps. Only other errors of these kinds are
            // reported as failures.
            if (IsExpectedContactClipboardRetirement(ex, IsCurrentContactClipboardLifecycle(lifecycle, accountGeneration), cancellationToken))
            {
                DiagLog.Step("CONTACT-CLIPBOARD", "start skipped: operation cancelled or lifecycle retired");
                return (null, ContactClipboardCoordinatorMiss.Retired);
            }
            DiagLog.Fail("CONTACT-CLIPBOARD", "start", "coordinator unavailable", ex);
            return (null, ContactClipboardCoordinatorMiss.FailedReported);
        }
    }

    /// <summary>
    /// A failed call or a null value gives null, which lets callers tell "unknown" apart from an
    /// empty pending set.
    /// </summary>
    private async Task<IReadOnlyCollection<Guid>?> ListPendingJoinRequestIdsAsync(string serverUrl, string accessToken, CancellationToken cancellationToken)
    {
        var result = await new InviteService(serverUrl, string.Empty, AppendLog).ListPendingJoinRequestsAsync(accessToken, cancellationToken);
        return result.IsSuccess && result.Value is not null ? PendingJoinRequestIds(result.Value.Requests) : null;
    }

    /// <summary>
    /// Ids that do not parse are dropped, and the hash set merges duplicates into one entry.
    /// </summary>
    private static IReadOnlyCollection<Guid> PendingJoinRequestIds(IEnumerable<PendingJoinRequest> requests)
        => requests.Select(r => Guid.TryParse(r.JoinRequestId, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).ToHashSet();

    /// <summary>
    /// The flag is held while the code is shown and cleared in finally even if the dialog throws,
    /// so the recovery path is not blocked for good.
    /// </summary>
    private async Task ShowRecoveredContactDeviceGrantCodeAsync(string securityCode)
    {
        _showingRecoveredContactDeviceGrantCode = true;
        try
        {
            await ShowContactDeviceGrantCodeAsync(securityCode, showComparisonFailureMessage: false);
        }
        finally
        {
            _showingRecoveredContactDeviceGrantCode = false;
        }
    }

    /// <summary>
    /// Recovers a device grant that was prepared but not yet confirmed. It shows the security code
    /// once and acknowledges the grant only after the dialog returns. Every exception type it
    /// handles is logged and not thrown on.
    /// </summary>
    private async Task TryShowRecoveredContactDeviceGrantCodeAsync(
        string serverUrl,
        string accessToken,
        IReadOnlyCollection<Guid>? pendingJoinRequestIds,
        CancellationToken cancellationToken)
    {
        var owner = _verifiedUserId;
        var device = _deviceId;
        var lifecycle = CaptureContactClipboardLifecycle(out var generation);
        // Skips when a code is already showing, the own-device key gate is busy, the join approval
        // overlay is open, or no verified owner exists.
        if (_showingRecoveredContactDeviceGrantCode || _ownDeviceKeyGate.Busy
            || ApproveJoinOverlay.IsVisible || string.IsNullOrWhiteSpace(owner)) return;
        try
        {
            var participant = await ResolveOwnParticipantAsync(serverUrl, accessToken, owner, cancellationToken);
            accessToken = ReadPreparedParticipantBearer(serverUrl, owner, device, generation, participant);
            if (!IsCurrentContactClipboardLifecycle(lifecycle, generation))
            {
                DiagLog.Step("CONTACT-CLIPBOARD", "prepared approval recovery skipped: account lifecycle retired");
                return;
            }
            var store = GetOrCreateContactClipboardSecurityStore(cancellationToken);
            var wire = new VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardWireClient(serverUrl, accessToken, device, BuildAccountBearerClient);
            var coordinator = CreateOwnerBoundContactCoordinator(store, wire, serverUrl, owner, device, generation, participant, lifecycle);
            var outcome = await coordinator.ResolvePreparedDeviceGrantAsync(pendingJoinRequestIds, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentContactClipboardLifecycle(lifecycle, generation))
                return;
            // Called again after the await with its result discarded; any exception it raises
            // lands in the catch blocks below.
            ReadPreparedParticipantBearer(serverUrl, owner, device, generation, participant);
            // Only a ConfirmationRequired outcome with a non-blank code leads to a dialog.
            if (outcome.Status != ContactClipboardDeviceGrantStatus.ConfirmationRequired
                || string.IsNullOrWhiteSpace(outcome.SecurityCode))
                return;
            // Checked again because the gate or the overlay may have become active during the
            // awaits above.
            if (_ownDeviceKeyGate.Busy || ApproveJoinOverlay.IsVisible)
                return;
            _showingRecoveredContactDeviceGrantCode = true;
            try
            {
                await ShowContactDeviceGrantCodeAsync(
                    outcome.SecurityCode,
                    showComparisonFailureMessage: false,
                    joinRequestId: outcome.JoinRequestId,
                    serverUrl: serverUrl);
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsCurrentContactClipboardLifecycle(lifecycle, generation))
                    return;
                ReadPreparedParticipantBearer(serverUrl, owner, device, generation, participant);
                // Acknowledgement follows the dialog, so a grant whose code was never shown stays
                // pending. A false result is only logged.
                if (!coordinator.AcknowledgePreparedDeviceGrant())
                    DiagLog.Warn("CONTACT-CLIPBOARD", "device grant code acknowledgement remains pending");
            }
            finally
            {
                _showingRecoveredContactDeviceGrantCode = false;
            }
        }
        catch (ManualTransferE2eException)
        {
            // A participant-resolution failure here is treated as retirement and logged as a step,
            // not a failure.
            DiagLog.Step("CONTACT-CLIPBOARD", "prepared approval recovery retired");
        }
        catch (SecureStoreException ex)
        {
            DiagLog.Fail("CONTACT-CLIPBOARD", "device-grant",
                $"import protected store {ex.State}; no replacement device identity was published", ex);
        }
        catch (ContactSecurityStorageUnavailableException ex)
        {
            DiagLog.Warn("CONTACT-CLIPBOARD", "prepared approval recovery: local security storage unavailable (" + ex.Cause + ")");
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException or CryptographicException)
        {
            // Adds CryptographicException to the handled types, but applies the same split between
            // retirement and real failure as coordinator creation.
            if (IsExpectedContactClipboardRetirement(ex, IsCurrentContactClipboardLifecycle(lifecycle, generation), cancellationToken))
            {
                DiagLog.Step("CONTACT-CLIPBOARD", "prepared approval recovery skipped: cancelled or account lifecycle retired");
                return;
            }
            DiagLog.Fail("CONTACT-CLIPBOARD", "device-grant", "prepared approval recovery unavailable", ex);
        }
    }


    /// <summary>
    /// Acknowledges a specific join request synchronously. It uses only an existing security store
    /// and never creates one, and it returns false when there is no store or the lifecycle is
    /// retired. A fresh wire client and coordinator are built each call with the current prepared
    /// bearer.
    /// </summary>
    private bool AcknowledgeContactDeviceGrant(string serverUrl, string owner, string device, long generation,
        Guid participant, CancellationTokenSource lifecycle, Guid joinRequestId)
    {
        var store = _contactClipboardSecurityStore.Current;
        if (store == null || !IsCurrentContactClipboardLifecycle(lifecycle, generation)) return false;
        var accessToken = ReadPreparedParticipantBearer(serverUrl, owner, device, generation, participant);
        var wire = new VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardWireClient(serverUrl, accessToken, device, BuildAccountBearerClient);
        var coordinator = CreateOwnerBoundContactCoordinator(store, wire, serverUrl, owner, device, generation, participant, lifecycle);
        return coordinator.AcknowledgePreparedDeviceGrant(joinRequestId);
    }
}
