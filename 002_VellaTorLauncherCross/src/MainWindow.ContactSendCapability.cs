/*
 * Applies batches of folder-membership changes and works out, and caches, which contact-transfer
 * features the relay supports. ApplyMembershipChangeAsync sends a batch to the mutation service,
 * then refreshes the contact projection, the picker, the seat capacity and the access drawer, and
 * ends by choosing one toast from the report. RefreshContactSendCapabilityAsync reads the relay's
 * capability endpoint and caches one answer per feature, each with its own expiry, then pushes the
 * answers into the manual-send view. A generation token and a relay-URL check make a probe that
 * has been overtaken drop its results. Roster refreshes rebuild the send targets and the name,
 * email and id lookups, and offer rows read those lookups to work out sender labels.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Sentry;
using QRCoder;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// When set, the capability probe uses the client this returns in place of CreateRelayClient.
    /// The probe disposes that client after one request, so each call must return a fresh instance.
    /// </summary>
    internal Func<HttpClient>? ContactCapabilityClientFactoryOverride { get; set; }

    /// <summary>
    /// Returns without doing anything when no mutation service is configured. Every await is
    /// followed by EnsureFolderOperationContext(context), so the later steps run against the same
    /// operation context that started the request.
    /// </summary>
    private async Task ApplyMembershipChangeAsync(
        MembershipChangeRequest request,
        TransferOperationContext context,
        IMembershipPickerViewModel? picker)
    {
        if (_membershipMutations is null) return;
        // Display names are captured from the roster before the mutation runs, so the messages can
        // still name recipients that the refresh later drops. A user id with no roster entry maps
        // to an empty string.
        var namesSnapshot = _contactStore.Current;
        // Distinct matters here: ToDictionary throws on a duplicate key, and one batch can hold
        // several operations for the same contact, for example grants on two folders.
        var recipientNames = request.Operations
            .Select(op => op.ContactUserId).Distinct(StringComparer.Ordinal)
            .ToDictionary(
                id => id,
                id => namesSnapshot.Contacts.FirstOrDefault(c =>
                    string.Equals(c.ContactUserId, id, StringComparison.Ordinal))?.DisplayLabel ?? string.Empty,
                StringComparer.Ordinal);
        // The URL is resolved and checked before any mutation is sent, so a bad setting changes
        // nothing on the server.
        var serverUrl = ResolveContactApiServerUrl();
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }
        // The open picker's revision goes with the batch. The report uses it to say whether the
        // batch was refused as concurrent with another change.
        var report = await _membershipMutations.ApplyAsync(serverUrl, request, _openPickerRevision).ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // A concurrent refusal returns before any refresh, because nothing was applied.
        if (report.WasRejectedAsConcurrent)
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_Busy"));
            return;
        }

        // A roster refresh is forced so membership reflects the server. The boolean result is kept
        // because it later decides whether the save can be confirmed.
        var projectionRefreshed = await RefreshContactProjectionAsync(forceRosterRefresh: true).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
        var existingMembers = ExistingMemberNotice.For(
            report, _contactStore.Current, _contactStore.Health, recipientNames);
        // ReferenceEquals makes sure that only the picker instance captured at request time is
        // reconciled. If the user closed it, or opened a different picker, nothing is folded into
        // the new one.
        if (ReferenceEquals(MembershipPickerHost.Model, picker) && MembershipPickerHost.IsVisible && picker is not null)
        {
            // The picker is still open: fold the batch into the picker held at request time.
            MembershipPickerReconciliation.Apply(picker, report, _contactStore.Current, _contactStore.Health);
            MembershipPickerHost.ShowExistingMemberNotices(existingMembers, report.AllSatisfied);
        }
        else if (existingMembers.Count > 0)
        {
            // The picker is gone, so the existing-member notes are shown as a toast.
            ShowToast(Loc.T("Access_Toast_Title"), string.Join(
                Environment.NewLine, existingMembers.Select(n => n.Message)));
        }
        // Seat capacity is refreshed after every batch, because grants and revokes can change how
        // many collaborator seats are in use.
        await RefreshParticipantCapacityAsync().ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // Only results with the Applied outcome are passed to the drawer refresh. Results with any
        // other outcome are left out, even when the report counts them as satisfied.
        var appliedChanges = new MembershipChangeRequest(report.Results
            .Where(result => result.Outcome == MembershipMutationOutcome.Applied)
            .Select(result => result.Operation)
            .ToArray());
        await RefreshFolderAccessDrawerAfterMembershipChangeAsync(appliedChanges, recipientNames, projectionRefreshed)
            .ConfigureAwait(true);
        EnsureFolderOperationContext(context);

        // This report's own refresh outcome decides whether the change can be confirmed.
        if (!projectionRefreshed)
        {
            Telemetry.CaptureNotice(
                "Access mutation completed without a confirmed account projection refresh",
                "folder-access",
                new[] { "membership-save-projection-refresh-failed" });
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_RefreshFailed"));
            return;
        }

        // From here on, the order of the checks sets which message wins: a failed refresh, then
        // full success, then a plan-change seat refusal, then any other seat refusal, then the
        // generic partial or none-applied toast.
        if (report.AllSatisfied)
        {
            // The no-notice happy path. When member notes were shown in the picker, they
            // already carry the verdict, so no toast is added.
            if (existingMembers.Count == 0)
            {
                // On full success with no member notes, the picker is closed, but only if it is
                // still the same instance that made the request.
                if (ReferenceEquals(MembershipPickerHost.Model, picker) && MembershipPickerHost.IsVisible)
                    CloseMembershipPicker();
                var currentFolders = _contactStore.Current.Folders;
                // A toast is warranted when an applied grant is on a folder the caller bills, and
                // the activation policy says the invite needs a free seat. That depends on the
                // plan state and on whether the contact already holds a seat in the current
                // folders.
                var pendingInviteActivation = appliedChanges.Operations.Any(op =>
                    op.Operation == MembershipOperation.Grant
                    && PendingMembershipActivationPolicy.CallerBillsFolder(currentFolders, op.FolderId, _verifiedUserId)
                    && PendingMembershipActivationPolicy.ShouldWarnInviteNeedsSeat(
                        _planState,
                        true,
                        PendingMembershipActivationPolicy.HoldsSeat(currentFolders, op.ContactUserId, _verifiedUserId)));
                ShowToast(Loc.T("Access_Toast_Title"),
                    pendingInviteActivation
                        ? Loc.TF("Contacts_InviteNeedsFreeSeat", _planState.Limits.ActiveCollaborators)
                        : Loc.T("Access_Toast_Saved"));
                // The funnel and analytics events fire only on this success path. Partial or
                // failed batches never count as a share.
                Diagnostics.Funnel.Event("folder_shared");
                // Bucketed count only — no folder or member names.
                ProductAnalytics.Capture("feature_used", new Dictionary<string, object?>
                {
                    ["feature"] = "folder_sharing",
                    ["count_bucket"] = ProductAnalytics.CountBucket(report.SatisfiedCount),
                });
            }
            return;
        }

        // The plan-change reason is checked before the generic seat refusal. That way it gets its
        // own message instead of opening the upgrade flow.
        if (report.Results.Any(result => string.Equals(result.ReasonCode, "collaborator_limit_plan_change", StringComparison.Ordinal)))
        {
            ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Contacts_Error_SeatsPlanChange"));
            return;
        }

        if (report.Results.Any(result => ContactWireErrorCodes.IsSeatRefusal(result.ReasonCode)))
        {
            // Any other seat refusal opens the capacity upgrade prompt with serverConfirmed set,
            // and no toast is shown.
            TryOpenCollaboratorCapacityUpgrade(serverConfirmed: true);
            return;
        }

        // For example, 2 of 5 satisfied gives the Partial text with 2 and 5, while 0 of 5 gives
        // NoneApplied.
        var message = report.SatisfiedCount == 0
            ? Loc.T("Access_Toast_NoneApplied")
            : Loc.TF("Access_Toast_Partial", report.SatisfiedCount, report.Results.Count);
        ShowToast(Loc.T("Access_Toast_Title"), message);
        // Each unsatisfied result is logged with its operation, contact id, folder id and outcome.
        // The reason code is added in parentheses only when present.
        foreach (var unsatisfied in report.Results.Where(r => !r.IsSatisfied))
            AppendUserLog($"[access] {unsatisfied.Operation.Operation} for {unsatisfied.Operation.ContactUserId} on {unsatisfied.Operation.FolderId}: {unsatisfied.Outcome}" +
                (string.IsNullOrWhiteSpace(unsatisfied.ReasonCode) ? string.Empty : $" ({unsatisfied.ReasonCode})"));
    }

    /// <summary>
    /// Failed or Unauthenticated probe states take priority. An unknown capability (null) reports
    /// the probe state, such as Loading. A confirmed capability defers to the offer source's own
    /// state for this context, and a refused one reports NotSupported.
    /// </summary>
    private TransferSourceRefreshState ContactOfferSourceStateFor(TransferOperationContext context) =>
        _contactCapabilityState is TransferSourceRefreshState.Failed or TransferSourceRefreshState.Unauthenticated
            ? _contactCapabilityState
            : _contactSendCapability is null
                ? _contactCapabilityState
                : _contactSendCapability is true
                    ? _contactOfferSource.StateFor(context)
                    : TransferSourceRefreshState.NotSupported;

    // Skipped while the QA roster fixture is pinned; otherwise rebuilds the send targets and lookups.
    private void RefreshContactSendTargets(IReadOnlyList<ContactListItem> contacts)
    {
        // While the QA roster fixture is pinned, roster updates leave the send targets and lookups
        // untouched.
        if (_qaSendRosterFixture) return;
        _contactSendTargets.Clear();
        // The name, email and user-id lookups are built from every contact, whatever its status.
        // Only active contacts become send targets below.
        _contactDisplayNames = ContactNameDirectory.Build(contacts);
        _contactEmails = ContactNameDirectory.BuildEmails(contacts);
        // User ids are compared ordinally, and blank ids are skipped, so IsKnownContact can never
        // match an empty id.
        _contactUserIds = contacts
            .Where(contact => !string.IsNullOrWhiteSpace(contact.ContactUserId))
            .Select(contact => contact.ContactUserId!)
            .ToHashSet(StringComparer.Ordinal);
        var health = _contactStore.Health;
        foreach (var contact in contacts.Where(c => c.Status == ContactStatus.Active))
            _contactSendTargets.Add(SendContactTargetViewModel.ForContact(contact, health));
        // The rebuilt targets go to the view, and then the clipboard, offer and batch rows are
        // relabelled from the new lookups.
        _manualSendView?.LoadContactTargets(_contactSendTargets);
        RefreshContactClipboardDisplayLabels();
        RefreshContactOfferDisplayMetadata();
        RefreshContactBatchSentDisplayMetadata();
        RefreshContactBatchIncomingDisplayMetadata();
    }

    /// <summary>
    /// Re-read the render-time fields of held offers against the clock so expiry is visible with
    /// no new HTTP request.
    /// </summary>
    private void RefreshContactOfferClocks()
    {
        // One timestamp is taken for all rows, so every row judges expiry against the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        foreach (var offer in _contactOffers)
            offer.RefreshTimeDependentPresentation(now);
        // The clipboard offer rows are re-read the same way.
        foreach (var offer in _contactClipboardOfferRows.Values)
            offer.RefreshTimeDependentPresentation(now);
    }

    private void RefreshContactOfferDisplayMetadata()
    {
        // Only file offers with a sender id are relabelled. Any other offer is left as it is.
        if (_contactOffers.Count == 0) return;
        var changed = false;
        for (var i = 0; i < _contactOffers.Count; i++)
        {
            var offer = _contactOffers[i];
            if (!offer.IsFile || string.IsNullOrWhiteSpace(offer.SenderUserId)) continue;

            var counterpartUserId = offer.SenderUserId;
            var localNickname = LookupContactNickname(counterpartUserId);
            // A roster nickname overrides both the display name and the resolved name. Without
            // one, both keep the values the offer already has, so only the email and known-contact
            // flag can change.
            var name = !string.IsNullOrWhiteSpace(localNickname) ? localNickname : offer.SenderDisplayName;
            var email = LookupContactEmail(counterpartUserId);
            var knownContact = IsKnownContact(counterpartUserId);
            var resolvedName = !string.IsNullOrWhiteSpace(localNickname)
                ? localNickname
                : offer.ResolvedSenderName;
            // A row is rebuilt only when one of these four values differs. If the roster renames a
            // sender, the row is replaced; if nothing changed, the list stays untouched.
            if (name != offer.SenderDisplayName || resolvedName != offer.ResolvedSenderName ||
                email != offer.SenderEmail || knownContact != offer.SenderIsKnownContact)
            {
                // Keep the row's Id identical so existing file items merge-update in place.
                _contactOffers[i] = new ContactOfferViewModel
                {
                    Id = offer.Id,
                    FileName = offer.FileName,
                    SenderDisplayName = name,
                    ResolvedSenderName = resolvedName,
                    SenderEmail = email,
                    SenderIsKnownContact = knownContact,
                    SizeText = offer.SizeText,
                    ExpiresText = offer.ExpiresText,
                    ExpiresAtUtc = offer.ExpiresAtUtc,
                    NoteText = offer.NoteText,
                    NoteExpanded = offer.NoteExpanded,
                    ContentKind = offer.ContentKind,
                    ClipboardContentType = offer.ClipboardContentType,
                    CreatedText = offer.CreatedText,
                    IsAwaitingDecision = offer.IsAwaitingDecision,
                    IsAcknowledgementRetry = offer.IsAcknowledgementRetry,
                    IsPreparationRecovery = offer.IsPreparationRecovery,
                    CanArchive = offer.CanArchive,
                    DecisionDeadlineUnixMs = offer.DecisionDeadlineUnixMs,
                    SizeBytes = offer.SizeBytes,
                    ContentHash = offer.ContentHash,
                    SenderUserId = offer.SenderUserId,
                    IsBusy = offer.IsBusy,
                    CanAccept = offer.CanAccept,
                    SecurityReviewAvailable = offer.SecurityReviewAvailable,
                    StatusText = offer.StatusText,
                };
                changed = true;
            }
        }

        // The offer list is reloaded and the transfer projection published once, after all rows
        // are checked, and only when at least one row changed.
        if (!changed) return;
        LoadAllContactOffers();
        PublishTransferProjection(CaptureTransferContext());
    }

    private string LookupContactNickname(string? counterpartUserId) =>
        ContactNameDirectory.Lookup(_contactDisplayNames, counterpartUserId);

    // Participant-id prefix -> the account's roster nickname.
    private string LookupContactNameByUserIdPrefix(string userIdPrefix) =>
        ContactNameDirectory.LookupByPrefix(_contactDisplayNames, userIdPrefix);

    /// <summary>
    /// A sender with no email in the roster yields an empty string, never null.
    /// </summary>
    private string LookupContactEmail(string? counterpartUserId) =>
        ContactNameDirectory.Lookup(_contactEmails, counterpartUserId) ?? string.Empty;

    // True only for a user id that is in the current roster.
    private bool IsKnownContact(string? counterpartUserId) =>
        !string.IsNullOrWhiteSpace(counterpartUserId) &&
        _contactUserIds.Contains(counterpartUserId);

    /// <summary>
    /// forceProbe makes a request even when every cached answer is still usable.
    /// </summary>
    private async Task RefreshContactSendCapabilityAsync(string serverUrl, bool forceProbe = false)
    {
        var probeContext = CaptureTransferContext();
        // Starting a new generation marks any probe still running as stale. Current() also
        // requires the captured relay URL to equal serverUrl, ignoring case, so a probe for an old
        // relay cannot write state.
        var probeGeneration = _contactCapabilityGeneration.Begin();
        bool Current() => _contactCapabilityGeneration.IsCurrent(probeGeneration) &&
            string.Equals(probeContext.RelayBaseUrl, serverUrl, StringComparison.OrdinalIgnoreCase);
        if (!Current()) return;
        var hasEndpoint = RelayEndpointResolver.TryCreateCapabilityUri(serverUrl, out var versionUri);
        // When there is no usable capability URI, or the relay changed since the cached answers,
        // every answer and negative expiry is cleared. The send option is then disabled on the UI
        // thread before anything else runs.
        if (!hasEndpoint || !string.Equals(_contactSendCapabilityServerUrl, serverUrl, StringComparison.OrdinalIgnoreCase))
        {
            _contactSendCapability = null;
            _contactClipboardCapability = null;
            _contactClipboardImagesCapability = null;
            _contactClipboardV2Capability = null;
            _fileNotesCapability = null;
            _fileNotesCapabilityNegativeUntil = default;
            _ownClipboardCommentCapability = null;
            _ownClipboardCommentCapabilityNegativeUntil = default;
            _contactCapabilityState = TransferSourceRefreshState.Loading;
            _contactSendCapabilityServerUrl = serverUrl;
            await Dispatcher.UIThread.InvokeAsync(() => _manualSendView?.SetContactSendAvailable(false));
        }
        if (!Current()) return;
        if (!hasEndpoint)
        {
            // An unusable relay address is marked Failed without any HTTP request. The telemetry
            // notice is reported once per episode.
            _contactCapabilityState = TransferSourceRefreshState.Failed;
            // One episode for the unusable address, so repeated probes do not report it again.
            if (_contactCapabilityUnreadableEpisode.ShouldReport("invalid-relay-uri"))
                Telemetry.CaptureNotice("Contact-transfer capability probe is waiting for a valid absolute relay address.", "contact-transfers", new[] { "relay-capabilities-invalid-uri" });
            await RefreshTransfersSourceHealthAsync();
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // ContactSendCapabilityAnswer decides, at this instant, whether each cached answer can
        // still be used. A null result means that feature needs a new probe. Clipboard answers use
        // a general expiry, while the others use a negative-answer expiry.
        _contactSendCapability = ContactSendCapabilityAnswer.Usable(_contactSendCapability, _contactSendCapabilityNegativeUntil, now);
        var clipboardAnswer = ContactSendCapabilityAnswer.ExpiringAnswer(
            _contactClipboardCapability,
            _contactClipboardCapabilityExpiresAtUtc,
            now);
        var clipboardProbeRequired = clipboardAnswer is null;
        _fileNotesCapability = ContactSendCapabilityAnswer.Usable(_fileNotesCapability, _fileNotesCapabilityNegativeUntil, now);
        var fileNotesProbeRequired = _fileNotesCapability is null;
        _ownClipboardCommentCapability = ContactSendCapabilityAnswer.Usable(
            _ownClipboardCommentCapability,
            _ownClipboardCommentCapabilityNegativeUntil,
            now);
        var ownClipboardCommentProbeRequired = _ownClipboardCommentCapability is null;
        // Fast path: with no force and every answer usable, the cached values are pushed to the
        // view without an HTTP request. The clipboard-images and clipboard-v2 answers have no
        // expiry of their own; they are refreshed together with the clipboard answer.
        if (!forceProbe && _contactSendCapability is not null && !clipboardProbeRequired
            && !fileNotesProbeRequired && !ownClipboardCommentProbeRequired)
        {
            if (!Current()) return;
            _manualSendView?.SetContactSendAvailable(_contactSendCapability.Value);
            _manualSendView?.SetContactClipboardAvailable(
                _contactClipboardCapability == true,
                _contactClipboardImagesCapability == true);
            // Clipboard comments are offered only when both the clipboard and the clipboard-v2
            // capabilities are confirmed true.
            _manualSendView?.SetContactClipboardCommentsAvailable(
                _contactClipboardCapability == true && _contactClipboardV2Capability == true);
            _manualSendView?.SetOwnClipboardCommentsAvailable(_ownClipboardCommentCapability == true);
            _manualSendView?.SetFileNotesAvailable(_fileNotesCapability == true);
            RenderContactBook();
            _contactCapabilityState = TransferSourceRefreshState.Succeeded;
            return;
        }

        if (Current())
        {
            _contactCapabilityState = TransferSourceRefreshState.Loading;
            await RefreshTransfersSourceHealthAsync();
        }
        try
        {
            // The fallback client has a 10-second timeout, and both the client and the response
            // are disposed when the try block ends.
            using var http = ContactCapabilityClientFactoryOverride?.Invoke() ?? CreateRelayClient(string.Empty, TimeSpan.FromSeconds(10));
            using var response = await http.GetAsync(versionUri).ConfigureAwait(true);
            // On an error status, the clipboard answer is cleared only if it had expired. The
            // other cached answers stay as they are. A 401 or 403 response sets Unauthenticated,
            // and any other status sets Failed.
            if (!response.IsSuccessStatusCode)
            {
                if (clipboardProbeRequired && Current())
                    await RetireExpiredContactClipboardCapabilityAsync().ConfigureAwait(true);
                if (Current())
                {
                    _contactCapabilityState = ClassifyContactClipboardStatus(response.StatusCode);
                    await RefreshTransfersSourceHealthAsync();
                }
                return;
            }
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
            // An envelope that cannot be read leaves every cached answer as it was and sets the
            // probe state to Failed.
            if (!ContactWireCapabilities.TryReadCapabilities(json, true, out _))
            {
                // Fail closed -> the feature stays unavailable.
                if (Current())
                {
                    _contactCapabilityState = TransferSourceRefreshState.Failed;
                    DiagLog.Warn("SEND", "relay returned a malformed /version capability envelope");
                    await RefreshTransfersSourceHealthAsync();
                }
                return;
            }
            // Each feature is enabled only if its exact token appears in the capability list. A
            // missing token counts as false, not as unknown.
            var transferAdvertised = ContactWireCapabilities.Advertises(json, "transfers-to-contacts-v1");
            var clipboardAdvertised = ContactWireCapabilities.Advertises(json, "contact-clipboard-v1");
            var fileNotesAdvertised = ContactWireCapabilities.Advertises(json, "file-notes-v1");
            var clipboardImagesAdvertised = ContactWireCapabilities.Advertises(json, "contact-clipboard-images-v1");
            var clipboardV2Advertised = ContactWireCapabilities.Advertises(json, "contact-clipboard-v2");
            var ownClipboardCommentAdvertised = ContactWireCapabilities.Advertises(json, "clipboard-comment-v1");
            // Results are written only if this probe is still current, so a slower request for an
            // older relay or generation is discarded.
            if (!Current()) return;
            _contactSendCapability = transferAdvertised;
            _contactClipboardCapability = clipboardAdvertised;
            _contactClipboardImagesCapability = clipboardImagesAdvertised;
            _contactClipboardV2Capability = clipboardV2Advertised;
            _fileNotesCapability = fileNotesAdvertised;
            _ownClipboardCommentCapability = ownClipboardCommentAdvertised;
            // Negative expiries are set only for features that were not advertised, so a refused
            // feature is not probed again until that expiry passes.
            if (!ownClipboardCommentAdvertised)
                _ownClipboardCommentCapabilityNegativeUntil = ContactSendCapabilityAnswer.NegativeAnswerExpiry(DateTimeOffset.UtcNow);
            if (!fileNotesAdvertised)
                _fileNotesCapabilityNegativeUntil = ContactSendCapabilityAnswer.NegativeAnswerExpiry(DateTimeOffset.UtcNow);
            _contactSendCapabilityServerUrl = serverUrl;
            if (!transferAdvertised)
                _contactSendCapabilityNegativeUntil = ContactSendCapabilityAnswer.NegativeAnswerExpiry(DateTimeOffset.UtcNow);
            // The clipboard expiry is refreshed on every successful read, whether the capability
            // was advertised or not.
            _contactClipboardCapabilityExpiresAtUtc = ContactSendCapabilityAnswer.AnswerExpiry(DateTimeOffset.UtcNow);
            // This probe answer supersedes any earlier clipboard-compatibility failure.
            // Keep it queued on the UI thread with the failure writes so a server recovery
            // cannot complete first and then be overwritten by those stale callbacks.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _manualSendView?.SetContactSendAvailable(transferAdvertised);
                _manualSendView?.SetContactClipboardAvailable(clipboardAdvertised, clipboardImagesAdvertised);
                _manualSendView?.SetContactClipboardCommentsAvailable(clipboardAdvertised && clipboardV2Advertised);
                _manualSendView?.SetOwnClipboardCommentsAvailable(ownClipboardCommentAdvertised);
                _manualSendView?.SetFileNotesAvailable(fileNotesAdvertised);
                RenderContactBook();
            });
            if (!Current()) return;
            _contactCapabilityState = TransferSourceRefreshState.Succeeded;
            await RefreshTransfersSourceHealthAsync();
            DiagLog.Step("SEND", $"relay contact-transfer capability={transferAdvertised}; contact-clipboard capability={clipboardAdvertised}; " +
                $"file-notes capability={fileNotesAdvertised}; clipboard-comment capability={ownClipboardCommentAdvertised}; " +
                $"contact-clipboard-images capability={clipboardImagesAdvertised}");
            // A recovery probe clears the suppression so a future failure may start
            // a new episode without requiring an app restart.
            _contactCapabilityUnreadableEpisode.Clear();
        }
        catch (Exception ex)
        {
            // A stale probe that fails is dropped quietly, with no telemetry and no state change.
            if (!Current()) return;
            if (clipboardProbeRequired && Current())
                await RetireExpiredContactClipboardCapabilityAsync().ConfigureAwait(true);
            DiagLog.Warn("SEND", "could not read relay capabilities: " + ex.GetType().Name);
            // Episodes are keyed by exception type name, so one telemetry notice is sent per type
            // until a successful probe clears the episode.
            if (_contactCapabilityUnreadableEpisode.ShouldReport(ex.GetType().Name))
                Telemetry.CaptureNotice($"Could not read the relay's contact-transfer capabilities ({ex.GetType().Name}: {ex.Message}); send-to-a-contact stays unavailable until a later poll answers.", "contact-transfers", new[] { "relay-capabilities-unreadable", ex.GetType().Name });
            if (Current())
            {
                _contactCapabilityState = TransferSourceRefreshState.Failed;
                await RefreshTransfersSourceHealthAsync();
            }
        }
    }

    /// <summary>
    /// Only 401 and 403 mean the account must authenticate again. Every other non-success status is
    /// a general failure.
    /// </summary>
    private static TransferSourceRefreshState ClassifyContactClipboardStatus(System.Net.HttpStatusCode statusCode) =>
        statusCode == System.Net.HttpStatusCode.Unauthorized || statusCode == System.Net.HttpStatusCode.Forbidden
            ? TransferSourceRefreshState.Unauthenticated
            : TransferSourceRefreshState.Failed;

    private async Task RetireExpiredContactClipboardCapabilityAsync()
    {
        // Only the clipboard and image answers are cleared here. The v2 answer stays cached, but
        // comments remain unavailable while the clipboard answer is null.
        _contactClipboardCapability = null;
        _contactClipboardImagesCapability = null;
        // The enabled-control set must observe the same capability state as the shared
        // state source, or a recovery can briefly offer an unusable button.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _manualSendView?.SetContactClipboardAvailable(false, false);
            RenderContactBook();
        });
    }

    /// <summary>
    /// Polling passes null to the core routine.
    /// </summary>
    private Task PollContactOffersAsync() => PollContactOffersCoreAsync(null);
}
