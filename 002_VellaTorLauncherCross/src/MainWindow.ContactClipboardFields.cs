/*
 * Holds the main window's contact-clipboard state and the helpers that read and update it. Most
 * maps are keyed by offer id or contact identity with ordinal comparison, so keys that differ only
 * in case are separate entries. Stale work is rejected in two ways: an offer's action generation
 * must still be current, and the transfer operation context must still be current. History loading
 * runs off the UI thread; its results are then posted to the dispatcher, which checks the context
 * again before it changes rows, offers or the rendered sends. Best-effort waits for relay
 * connection and UI publication end on a timeout rather than blocking callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Avalonia.Styling;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Network;
using VellaTor.Core.Relay;
using VellaTor.Core.Sync;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using QRCoder;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    // Contact-based clipboard work is tied to both a window action generation
    // and a durable offer identity. A stale user action or completed apply must
    // not remove another row or report another contact's outcome.
    private long _contactClipboardActionSequence;

    private VellaTor.Launcher.Cross.State.AccountUiState? _lastAccountBadgeState;

    private VellaTor.Launcher.Cross.State.SearchIdentity? _lastSearchApplyIdentity;

    private bool _contactClipboardIncomingRefreshPending;

    private Dictionary<string, (Guid DeviceId, string Name)> _contactClipboardContactsById = new(StringComparer.Ordinal);

    private Dictionary<string, ContactClipboardOfferLabel> _contactClipboardOfferLabels = new(StringComparer.Ordinal);

    private Dictionary<string, string> _contactClipboardOfferOwners = new(StringComparer.Ordinal);

    private Dictionary<string, long> _contactClipboardOfferStatusRevision = new(StringComparer.Ordinal);

    private Dictionary<string, string> _contactClipboardOfferReceipt = new(StringComparer.Ordinal);

    private Dictionary<string, int> _contactClipboardOfferProgress = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardReceiptObservation> _contactClipboardReceipts = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, (VellaTor.Launcher.Cross.Services.TransferOperationContext Context, string State, CancellationTokenSource Cancellation, string Endpoint, string LocalPeerKey, string RemotePeerKey, string PreparationId)> _contactClipboardProtocolReceiptTasks = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, (VellaTor.Launcher.Cross.Services.TransferOperationContext Context, string State)> _contactClipboardReceiptRetryState = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, CancellationTokenSource> _contactClipboardReceiptTasks = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, (VellaTor.Launcher.Cross.Services.TransferOperationContext Context, ContactClipboardOfferDto? Offer, string State, string Endpoint, string LocalPeerKey, string RemotePeerKey, string PreparationId)> _contactClipboardReceiptTaskState = new(StringComparer.Ordinal);

    private CancellationTokenSource? _contactClipboardReconcileCancellation;

    private Task? _contactClipboardReconcileTask;

    // Presence casing can vary; setup persistence must not reintroduce an archived contact.
    private HashSet<string> _contactClipboardArchivedContactIds => _contactClipboard.ArchivedPeerIdentities;

    private readonly ConcurrentDictionary<string, ClipboardTransferSecurity> _clipboardInboundSecurityById = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, string> _clipboardInboundOutcomeById = new(StringComparer.Ordinal);

    private readonly HashSet<string> _fileInboundAckedIdentities = new(StringComparer.Ordinal);

    private ContactClipboardCoordinator? _contactClipboard;

    /// <summary>
    /// Read through IsHistory to keep offers that already reached history from being queued for
    /// archived-history status again.
    /// </summary>
    private Dictionary<string, VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardLifecycleProjection> _contactClipboardLifecycles = new(StringComparer.Ordinal);

    private HashSet<string> _contactClipboardArchivedLifetime = new(StringComparer.Ordinal);

    private readonly HashSet<string> _contactClipboardActionInFlightOfferIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Generations are checked per offer id; a generation that has been superseded for that offer
    /// makes RejectStaleContactOfferAction refuse the action.
    /// </summary>
    private readonly VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardActionGeneration _contactClipboardActionGeneration = new();

    private readonly Dictionary<string, CancellationTokenSource> _contactClipboardActiveActionTokens = new(StringComparer.Ordinal);

    /// <summary>
    /// Values are nullable tuples, so an offer id can be present with no generation or source
    /// attached; a missing key and a null entry are different states.
    /// </summary>
    private readonly Dictionary<string, (long Generation, CancellationTokenSource Source)?> _contactClipboardPendingActionTokens = new(StringComparer.Ordinal);

    // Dispatcher checks own row removal; worker checks own identity/clipboard.
    private readonly HashSet<string> _contactClipboardApplyingOffers = new(StringComparer.Ordinal);

    /// <summary>
    /// Offers in this set are passed to the lifecycle policy as awaiting activation when it decides
    /// whether to clear them.
    /// </summary>
    private readonly HashSet<string> _contactClipboardAwaitingActivation = new(StringComparer.Ordinal);

    /// <summary>
    /// Read by LoadContactClipboardHistorySegments under a timeout-linked token; it supplies the
    /// records and sources that are merged into retained incoming rows.
    /// </summary>
    private ContactClipboardHistoryStore _contactClipboardHistory = new();

    private Dictionary<string, bool> _contactClipboardIpPreferences = new(StringComparer.Ordinal);

    private Dictionary<string, string> _contactClipboardOfferStatus = new(StringComparer.Ordinal);

    private Services.ContactClipboard.ContactClipboardRelationshipService _contactClipboardRelationships = new();

    // Treat textless live-updating offers as file rows. Persisted status or
    // bundle buckets better identify newly imported file-plus-clipboard transfers.
    private static bool IsContactClipboardInProgressOffer(ContactClipboardOfferDto offer)
    {
        // True when the offer has no files, or when its canonicalized payload kinds include
        // Clipboard even alongside files. For example, an offer with two files and a Clipboard
        // kind counts as clipboard, while two files with no Clipboard kind do not.
        var isClipboardOnly = offer.Files.Count == 0 || PayloadCategory.CanonicalizeMany(offer.PayloadKinds).Contains(PayloadCategory.Clipboard);
        return VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardLifecyclePolicy.IsInProgressIncoming(
            offer.Direction == ShareOfferDirections.Incoming,
            isClipboardOnly);
    }

    private void MarkContactClipboardOfferInProgress()
    {
        // Network activity is not marked while the ignore-incoming-API-errors window is still
        // open, that is, while its UTC end lies in the future.
        if (_ignoreIncomingApiErrorsUntil > DateTime.UtcNow)
            return;

        // The activity flag is set before the sidebar refresh so that the refresh reads the new
        // in-progress state.
        NetworkActivityState.MarkClipboardInProgress();
        UpdateSidebarNetworkActivity();
    }

    // LAN preference must not turn a Pairing lifecycle into a hardware-link
    // decision. Ethernet/Wi-Fi topology remains an optional secondary proof.
    private static (bool UsePairing, string FallbackCode) ClassifyContactClipboardRoute(
        VellaTor.Core.Network.LocalNetwork.LinkState state)
    {
        // Always returns UsePairing false, whatever the link state; only the fallback code depends
        // on the state.
        return (false, VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardPathRecovery.NoLinkCode(state));
    }

    private Dictionary<string, bool> _contactClipboardClipboardPreferences = new(StringComparer.Ordinal);

    private HashSet<string> _contactClipboardClipboardManualOffAtEpoch = new(StringComparer.Ordinal);

    private Dictionary<string, TransferViewModel> _contactClipboardIncomingHistoryRows = new(StringComparer.Ordinal);

    private VellaTor.Launcher.Cross.State.TransferSourceRefreshState _contactClipboardIncomingState;

    private Dictionary<string, ContactClipboardOfferDto> _contactClipboardOffers = new(StringComparer.Ordinal);

    private Dictionary<string, bool> _contactClipboardOfferCanAccept = new(StringComparer.Ordinal);

    private Dictionary<string, bool> _contactClipboardOfferAckOnly = new(StringComparer.Ordinal);

    private readonly HashSet<string> _contactClipboardOfferActions = new(StringComparer.Ordinal);

    private Dictionary<string, ContactOfferViewModel> _contactClipboardOfferRows = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, CancellationTokenSource> _contactClipboardSendTasks = new(StringComparer.Ordinal);

    /// <summary>
    /// Adds at most one alias per call: the first queued file whose alias lookup returns a second
    /// entry supplies that entry's AliasIdentity, and the loop then stops.
    /// </summary>
    private static void AddCurrentZipAlias(List<QueuedFileTransfer> primary, HashSet<string> aliases, INetworkDiscovery.RemoteDevice peer)
    {
        foreach (var item in primary)
        {
            // Each file is checked on its own in a one-element array, so a two-element result
            // means that item gained a current zip alias.
            var extra = VellaTor.Launcher.Cross.Services.TransferIdentity.WithCurrentZipAlias(new[] { item }, peer);
            if (extra.Length == 2) { aliases.Add(extra[1].AliasIdentity!); break; }
        }
    }

    /// <summary>
    /// An action is rejected when either its generation for this offer id is no longer current or
    /// its transfer context has been superseded; both must hold for the action to proceed.
    /// </summary>
    private bool RejectStaleContactOfferAction(
        ContactClipboardOfferDto offer,
        long actionGeneration,
        VellaTor.Launcher.Cross.Services.TransferOperationContext context) =>
        !_contactClipboardActionGeneration.IsCurrent(offer.OfferId, actionGeneration) ||
        !IsCurrentTransferContext(context);

    // Keep inbound and outbound offers separate. An outbound clipboard request
    // can coexist with an unrelated incoming clipboard offer and must not strand it
    // in a permanent disconnected status.
    // Connecting is handoff to Presence, not expiry by itself.
    private bool ShouldClearContactClipboardOffer(
        ContactClipboardOfferDto offer,
        DateTime now,
        DateTime lastOutboundActivity,
        DateTime lastInboundActivity) =>
        VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardLifecyclePolicy.ShouldClearOffer(
            offer.CreatedAtUnixMs,
            _contactClipboardAwaitingActivation.Contains(offer.OfferId),
            offer.Direction == ShareOfferDirections.Outgoing,
            lastOutboundActivity,
            lastInboundActivity,
            now);

    /// <summary>
    /// Copies retained rows into rows, skipping those outside the retention window and those
    /// already shown as an accepted contact record with the same local id. Rows already present win
    /// on key collisions.
    /// </summary>
    private void MergeIncomingHistoryRows(
        Dictionary<string, TransferViewModel> rows,
        IEnumerable<KeyValuePair<string, TransferViewModel>> retainedRows)
    {
        // Durable rows are a retention window; live receivers for the same
        // identity use the shorter eight-second receipt timeout.
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in retainedRows)
        {
            // A CreatedAtUnixMs of zero or less bypasses the retention check, so rows with no
            // known creation time are kept.
            if (entry.Value.CreatedAtUnixMs > 0 &&
                !VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardLifecyclePolicy.Retained(
                    entry.Value.CreatedAtUnixMs,
                    now.ToUnixTimeMilliseconds()))
            {
                continue;
            }

            var retainedClipboardLocalId = entry.Value.HistorySource is ClipboardHistorySource.Local local
                ? local.LocalId
                : (Guid?)null;
            // A local clipboard row counts as a duplicate when some maintained row is an
            // AcceptedContact source whose record LocalId equals it; the accepted row is kept
            // instead.
            var retainedOfferDuplicate = retainedClipboardLocalId.HasValue &&
                rows.Values.Any(maintained =>
                    maintained.HistorySource is ClipboardHistorySource.AcceptedContact accepted &&
                    accepted.Record.LocalId == retainedClipboardLocalId.Value);
            if (retainedOfferDuplicate)
            {
                continue;
            }

            // TryAdd leaves an existing entry for the same key untouched.
            rows.TryAdd(entry.Key, entry.Value);
        }
    }

    /// <summary>
    /// A null read throws InvalidOperationException; a non-null empty array is returned as is. If
    /// the reader throws, local ownership is not marked.
    /// </summary>
    private static byte[] RequireWholeClipboardRead(Func<byte[]?> reader)
    {
        var payload = reader() ?? throw new InvalidOperationException("Clipboard is empty.");
        // Ownership evidence is taken only after the platform provider has returned.
        VellaTor.Core.Clipboard.ClipboardSelectionOwnership.MarkConfirmedLocalOwner();
        return payload;
    }

    /// <summary>
    /// Acts only on a Button whose Tag is a string; that tag becomes the settings tab before the
    /// pending settings sections are scheduled and redrawn.
    /// </summary>
    private void OnSettingsTabClicked(object? s, RoutedEventArgs e)
    {
        if (s is Button { Tag: string tag })
        {
            SettingsTab = tag;
            SchedulePayloadSettingsInit();
            SchedulePairHostsSettingsInit();
            ScheduleAppSettingsInit();
            ScheduleContactClipboardPreferenceLoad();
            UpdateSettingsSelectedButtons();
            UpdateSettingsContent();
            UpdateIncomingFolderDisplay();
            // The update-state refresh starts only when settings are open and the tag is
            // "advanced" in any letter case; it runs fire-and-forget.
            if (IsSettingsOpen && string.Equals(tag, "advanced", StringComparison.OrdinalIgnoreCase))
                _ = RefreshDesktopUpdateStateAsync();
            // This branch compares the tag with ordinal ==, so only exactly "account" matches,
            // whereas "clipboard" below is compared ignoring case.
            if (tag == "account")
            {
                RefreshAccountBadge();
                _ = LoadContactClipboardSetupAsync();
                // Backup reads legacy stored account fields. Keep it on the
                // account page even if an older Restore Pending phase remains.
                var accountPage = PhaseUi.ShowsSettingsAccountPage(SetupPhase);
                // Entries that are not Controls, such as a null reference, are skipped.
                foreach (var ctl in new[] { SettingsRestoreAccountArea, SettingsRestoreAccountButtonWrap })
                    if (ctl is Control control) control.IsVisible = accountPage;
            }
            else if (string.Equals(tag, "clipboard", StringComparison.OrdinalIgnoreCase))
            {
                _ = LoadContactClipboardSetupAsync();
            }
        }
    }

    /// <summary>
    /// When the context is stale, a failed result surfaces as OperationCanceledException on the
    /// given token and a successful one completes quietly. Otherwise the coordinator delivers the
    /// result; with no coordinator the task is already complete.
    /// </summary>
    private Task DeliverContactOfferActionResultAsync(
        ContactClipboardOfferDto offer,
        string operation,
        bool success,
        VellaTor.Launcher.Cross.Services.TransferOperationContext context,
        string? message,
        CancellationToken token)
    {
        if (!IsCurrentTransferContext(context))
        {
            if (!success)
                throw new OperationCanceledException(token);
            return Task.CompletedTask;
        }

        // Delivery has no local mutation after this point; success cannot soft-cancel.
        return _contactClipboard?.DeliverActionResultAsync(offer, operation, success, message, token) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Matches offers using the participant Guid in its string form, clears that contact's preview
    /// and file-offer zips, and queues archived-history status for each incoming offer from the
    /// contact that is not yet history.
    /// </summary>
    private void DemoteRetainedContactRows(Guid participantId)
    {
        var localId = participantId.ToString();
        ClearContactClipboardPreview(localId);
        ClearContactFileOfferZips(localId);
        // ToArray collects the matches first, so the loop does not enumerate the live offer
        // dictionary while statuses are being queued.
        foreach (var offer in _contactClipboardOffers.Values
                     .Where(item => item.Direction == ShareOfferDirections.Incoming &&
                         ContactClipboardOfferMatchesPeer(item, localId) &&
                         !(_contactClipboardLifecycles.GetValueOrDefault(item.OfferId)?.IsHistory == true))
                     .ToArray())
        {
            QueueContactClipboardStatus(offer.OfferId, key: "send.connection.archived_history", historyClaimed: true);
        }
    }

    /// <summary>
    /// The store read gets a token from CancelContactClipboardHelperActionAfter, which combines the
    /// caller's token with the given timeout.
    /// </summary>
    private ContactClipboardHistoryLoad LoadContactClipboardHistorySegments(
        VellaTor.Launcher.Cross.Services.TransferOperationContext context,
        Guid participantId,
        TimeSpan timeout,
        CancellationToken cancel)
    {
        return CancelContactClipboardHelperActionAfter(
            timeout,
            linkedToken => _contactClipboardHistory.Read(context, participantId, linkedToken),
            cancel);
    }

    /// <summary>
    /// When load is true, history is read on the calling thread for up to thirty seconds with no
    /// outer cancellation. The return value reports only whether that read succeeded; the UI work
    /// is posted and runs later. When load is false it returns false.
    /// </summary>
    private bool TryDemoteRetainedContactRows(
        VellaTor.Launcher.Cross.Services.TransferOperationContext context,
        Guid participantId,
        bool load,
        bool resetFirstPage)
    {
        var history = ContactClipboardHistoryLoad.Empty;
        var historyLoadSucceeded = false;
        if (load)
        {
            history = LoadContactClipboardHistorySegments(
                context,
                participantId,
                TimeSpan.FromSeconds(30),
                CancellationToken.None);
            // A load succeeds only when the history reports no Failure; records and sources are
            // used only in that case.
            historyLoadSucceeded = history.Failure is null;
        }
        Dispatcher.UIThread.Post(() =>
        {
            // The posted work can run after the operation has been superseded; a stale context
            // leaves every row untouched.
            if (!IsCurrentTransferContext(context)) return;
            // A first-page reset drops the cached filter sources for this participant. Otherwise a
            // successful load replaces them, and a failed load leaves the old ones in place.
            if (resetFirstPage)
                _contactClipboardHistoryFilterSourcesByParticipant.Remove(participantId);
            else if (historyLoadSucceeded)
                _contactClipboardHistoryFilterSourcesByParticipant[participantId] = history.Sources;
            // Demotion runs before the merge, so retained rows from the fresh history are added
            // after live offers have been moved to archived status.
            DemoteRetainedContactRows(participantId);
            if (historyLoadSucceeded)
            {
                MergeIncomingHistoryRows(
                    _contactClipboardIncomingHistoryRows,
                    BuildContactClipboardHistoryRows(
                        TimeSpan.FromDays(VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardLifecyclePolicy.RetentionDays),
                        history.Records,
                        history.Sources));
            }
            // Offers are reloaded before the projection is published and sends are rendered, so
            // both read the updated offer set.
            LoadAllContactOffers();
            PublishTransferProjection(context);
            RenderSends(GetVisibleNetworkPeers());
        });
        return historyLoadSucceeded;
    }

    /// <summary>
    /// Asks the coordinator to forget the route lock without awaiting it, and also removes the
    /// participant from the cached route-lock file; errors from the file removal are ignored.
    /// </summary>
    private void ForgetContactClipboardRoute(string participantIdentity)
    {
        _ = _contactClipboard?.ForgetRouteLockAsync(participantIdentity, CancellationToken.None);
        try { VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardRouteLockStore.RemoveAll(CachePath("contact-transfer-route-locks.json"), participantIdentity); } catch { }
    }

    /// <summary>
    /// Network restore is available only when the wake setting is on, no Windows WLAN profile name
    /// is found, setup is idle, and there is a backup peer or a transfer result for the
    /// wake-restore device. Pending work means a non-empty queue or such a result.
    /// </summary>
    private void UpdateWakeRestoreSchedule() =>
        VellaTor.Launcher.Cross.Services.SyncScheduleManager.ScheduleWakeRestore(
            WakeRestoreActive,
            isNetworkRestoreAvailable: () =>
                ReadSettings().RestorePhysicalNetworkAfterWake &&
                !TryGetWindowsWlanProfileName(out _) &&
                !SetupBusy &&
                (CurrentBackupPeer is not null ||
                    results.Any(r => r is VellaTor.Launcher.Cross.Services.ITransferResult t && t.PeerId == WakeRestoreDeviceId)),
            hasPendingWork: () =>
                pendingQueue.Count > 0 ||
                results.Any(r => r is VellaTor.Launcher.Cross.Services.ITransferResult t && t.PeerId == WakeRestoreDeviceId),
            onWake: wasBackupRetryPending =>
        {
            // Both branches refresh contacts on the UI thread with the same options; a pending
            // backup retry additionally retries the pending connection when the primary send is
            // the sync backup queue.
            if (wasBackupRetryPending)
            {
                _ = Dispatcher.UIThread.InvokeAsync(() =>
                {
                    OnRefreshContactsWithOptions(true, false);
                    if (PrimarySendIsSyncBackupQueue())
                    {
                        OnRetryPendingConnectionClicked(null, new RoutedEventArgs());
                    }
                });
            }
            else
            {
                _ = Dispatcher.UIThread.InvokeAsync(() => OnRefreshContactsWithOptions(true, false));
            }
        });

    /// <summary>
    /// Polls IsConnected every 100 ms until the deadline passes, the context is cancelled, or it
    /// stops being current. A one-second timeout gives about ten polls.
    /// </summary>
    private async Task<bool> WaitForRelayConnectionAsync(
        RelayClient client,
        TimeSpan timeout,
        VellaTor.Launcher.Cross.Services.TransferOperationContext? context = null)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline &&
               context?.CancellationToken.IsCancellationRequested != true &&
               (context is null || IsCurrentTransferContext(context)))
        {
            if (client.IsConnected)
                return true;

            // The delay ignores the context token, so a cancellation is noticed at the next loop
            // check, at most about 100 ms later.
            await Task.Delay(100, CancellationToken.None);
        }

        // Cancellation is checked before staleness, and both throw with the context's token
        // instead of returning false.
        if (context?.CancellationToken.IsCancellationRequested == true)
            throw new OperationCanceledException(context.CancellationToken);

        if (context is not null && !IsCurrentTransferContext(context))
            throw new OperationCanceledException(context.CancellationToken);

        // The final check returns true for a connection that arrives just as the deadline passes.
        return client.IsConnected;
    }

    // Notification delivery and durable local rows are already retained;
    // do not let a wedge stop the delivery-ordering loop.
    private static Task AwaitBestEffortUiPublication(Func<Task> publication) => AwaitBestEffortUiPublication(publication, TimeSpan.FromSeconds(10));

    /// <summary>
    /// Races the publication task against the timeout. If the timeout wins, the method returns and
    /// leaves the publication running unobserved. If the publication finishes first, it is awaited
    /// only so that its exception is observed and discarded.
    /// </summary>
    private static async Task AwaitBestEffortUiPublication(Func<Task> publication, TimeSpan timeout)
    {
        var completion = publication();
        var delay = Task.Delay(timeout);
        var completed = await Task.WhenAny(completion, delay);
        if (completed != completion)
            return;

        try { await completion.ConfigureAwait(false); }
        catch (Exception ex) { _ = ex; }
    }

    /// <summary>
    /// Groups an offer's outcome with its message; PromoteHistory and Download default to false
    /// when they are not given.
    /// </summary>
    private readonly record struct ContactClipboardOutcomePublication(
        ContactClipboardOfferDto Offer,
        bool Success,
        string? Message,
        bool PromoteHistory = false,
        bool Download = false);
}
