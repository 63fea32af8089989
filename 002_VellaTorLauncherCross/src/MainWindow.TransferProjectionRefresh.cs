using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using SkiaSharp;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.Diagnostics;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using SystemIOPath = System.IO.Path;
using DiagLog = VellaTor.Launcher.Cross.Diagnostics.DiagLog;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private TransferOperationContext EnsureTransferSourceOwner()
    {
        var context = CaptureTransferContext();
        // Same owner: nothing is reset and the sources keep their rows.
        if (_transferSourceOwner is { } ownerContext && ownerContext.Matches(context))
            return context;

        ClearEncryptionRecoveryRequired();
        CancelContactOfferActionsForContextChange();
        // Contact capabilities are cleared only when an owner existed or contact state is
        // non-empty, but the sources below are always reset on an owner change.
        if (_transferSourceOwner is not null || _contactOffers.Count > 0 ||
            _contactClipboardOffers.Count > 0 || _contactClipboardOfferRows.Count > 0 ||
            _contactClipboardSentRows.Count > 0 || _contactSendCapabilityServerUrl is not null)
        {
            ResetContactTransferProjectionForOwnerChange();
            _contactOfferSource.Reset();
            _contactSendCapability = null;
            _contactClipboardCapability = null;
            _contactClipboardImagesCapability = null;
            _fileNotesCapability = null;
            _contactSendCapabilityServerUrl = null;
            _contactSendCapabilityNegativeUntil = DateTimeOffset.MinValue;
            _contactClipboardCapabilityExpiresAtUtc = DateTimeOffset.MinValue;
            _fileNotesCapabilityNegativeUntil = DateTimeOffset.MinValue;
            _contactCapabilityState = TransferSourceRefreshState.Loading;
        }

        _manualTransferSource.Reset();
        _clipboardTransferSource.Reset();
        _shareLinkSource.Reset();
        ResetBatchHistorySources();
        _transferSourceOwner = context;
        _transferFetchPassBegun = false; // a fresh identity starts with no pass of its own behind it
        // Health composes from nothing asked rather than from the previous identity's answers.
        _lastFetchedTransferSources = TransferRefreshSources.NothingAskedYet;
        _transferSourceSettled.Reset();
        _transfersLoadingStallReported = false;
        _transfersLoadingSinceUtc = null;
        return context;
    }
    private bool CommitTransferSource<T>(
        TransferSourceSnapshot<T> source,
        TransferSourceRequest request,
        TransferSourceRefreshState state,
        IEnumerable<T>? rows = null)
    {
        var context = CaptureTransferContext();
        // A refused commit returns false and leaves the last-fetched memory unchanged. The context
        // is captured at commit time, not when the request began.
        if (!source.TryCommit(request, context, state, rows))
            return false;

        // Only the manual, clipboard and share-link sources are recorded here; contact and batch
        // states are read straight from their own sources when health is applied.
        if (ReferenceEquals(source, _manualTransferSource))
            _lastFetchedTransferSources = _lastFetchedTransferSources with { Manual = state };
        else if (ReferenceEquals(source, _clipboardTransferSource))
            _lastFetchedTransferSources = _lastFetchedTransferSources with { Clipboard = state };
        else if (ReferenceEquals(source, _shareLinkSource))
            _lastFetchedTransferSources = _lastFetchedTransferSources with { ShareLinks = state };
        return true;
    }
    private void PublishTransferProjection(TransferOperationContext context)
    {
        // A projection for a context that is no longer current would show another identity's rows,
        // so it is dropped.
        if (!IsCurrentTransferContext(context)) return;
        if (_qaVisualFixtureActive && _qaTransferHistoryFixture)
            return;

        // Both histories go through the receipt commit point: stripping the sidecar on display alone
        // left a receipt for a file that never arrives, and one that expires unseen is besieged.
        NoteUnattributedReceivedHistoryOnce();
        // Each received record is paired with its share link by ordinal Id; with no match the
        // factory gets the default value.
        var receivedRows = _receivedStore.ForOwner(context).Select(
            record => TransferRowFactory.ReceivedTransferRow(
                record, record.FilePath, context,
                _shareLinkSource.RowsFor(context).FirstOrDefault(share =>
                    string.Equals(share.Id, record.ShareLinkId, StringComparison.Ordinal)))
                .With(row =>
            {
                row.CounterpartUserId = record.SenderAccountId;
                row.CounterpartDisplayName = record.SenderDisplayName;
                row.CounterpartServerDeviceId = record.SenderDeviceId;
                // Persisted at commit time from the sender the line verified against, so a reopened
                // row can still tell the network that its preview was withdrawn.
                row.HistoryDigest = record.Digest;
                row.HistorySion = record.Sion;
            }));
        var manualState = _manualTransferSource.StateFor(context);
        var liveManualRows = _manualTransferSource.RowsFor(context);
        var manualSentRows = ManualSentRowsForProjection(
            manualState, liveManualRows,
            () => LastKnownManualSentRows(context));
        // A live file proven to exist attests the source: a name check would be a second derivation
        // of the same fact and fails on compatibility-normalized filenames.
        var incomingTransfers = IncomingRefusalPresentation.AfterVerified(
            ReceiveHistoryProjection(context, PendingIncomingRows(context).Concat(receivedRows))
                .Concat(OutgoingBatchRows(context))
                .Concat(manualSentRows)
                .Concat(_clipboardTransferSource.RowsFor(context))
                .Concat(HydrateShareLinkTransferRows(_shareLinkSource.RowsFor(context)))
                .Concat(ContactClipboardRowsForCurrentOwner(context))
                .DistinctBy(row => row.Id, StringComparer.Ordinal),
            StuckIncomingRows(context)).ToList();
        // A batch fans out into a child per recipient, which would put the same file in the list once
        // per person. The roll-up carries the batch and its recipient count; showing both is a
        // duplicate, and the children stay reachable through it.
        incomingTransfers = BatchSendPresentation.WithoutRecipientTwins(incomingTransfers)
            .OrderByDescending(row => row.CreatedAtUtc).ToList();
        foreach (var transfer in incomingTransfers)
        {
            // Rows without a counterpart get no email lookup and keep whatever email they had.
            if (string.IsNullOrWhiteSpace(transfer.CounterpartUserId)) continue;

            transfer.CounterpartEmail = LookupContactEmail(transfer.CounterpartUserId);
        }

        // A withdrawal the server refused is shown as what actually happened, not as sent.
        foreach (var transfer in incomingTransfers)
        {
            if (!transfer.IsSent) continue;
            // The refused status replaces only a row still reported as pending; any other server
            // status wins.
            if (_refusedWithdrawTransferStatus.TryGetValue(transfer.Id, out var refusedStatus)
                && string.Equals(transfer.Status, "pending", StringComparison.OrdinalIgnoreCase))
            {
                transfer.Status = refusedStatus;
            }
        }

        TransferRows.ApplySnapshot(
            _transferViewModels,
            incomingTransfers,
            matchingOwner: _transferProjectionOwner is { } owner && owner.Matches(context),
            retireScopedAction: static row => row.RetireClipboardHistoryActions());
        // Set after the snapshot so the next projection compares against this one.
        _transferProjectionOwner = context;
        var previewContext = context;
        // One account-lifecycle snapshot shared by every preview load, captured on the UI thread that
        // owns _isClosing: the load tasks then need neither the thread nor the contract, and the
        // lifecycle value can never disagree with itself about which account signed out.
        var accountLifecycle = _auth.CaptureAccountLifecycleToken();
        foreach (var transfer in _transferViewModels)
        {
            transfer.ClipboardPreview.ApplyHistory(transfer.HistorySource, transfer.Status);
            if (!ClipboardHistorySource.OffersPreview(transfer.HistorySource, transfer.Status))
            {
                if (transfer.ClipboardPreview.IsVisible)
                    transfer.ClipboardPreview.Retire();
            }
            else
            {
                // Left to put the option back for a receipt whose clipboard verifiably went elsewhere.
                var historySource = transfer.HistorySource;
                // A preview already on screen is not configured again, so it keeps the loader it
                // was given.
                if (historySource is not null && !transfer.ClipboardPreview.IsVisible)
                {
                    transfer.ClipboardPreview.Configure(
                        cancellationToken => LoadVisibleHistoryPreviewAsync(
                            previewContext, historySource, accountLifecycle, cancellationToken),
                        accountLifecycle);
                }
            }
            // Rows that were expanded before the snapshot get their preview expanded again; the
            // task is not awaited.
            if (transfer.IsDetailsExpanded)
                _ = transfer.ClipboardPreview.SetExpandedAsync(true);
        }
        _transfersView.LoadTransfers(_transferViewModels);
        _manualSendView.LoadRecentSends(_transferViewModels);
        LoadAllContactOffers();
        // Runs last because composition reads _transferViewModels.Count, which must already
        // reflect this projection.
        ApplyTransfersSourceHealth();
    }
    private void RelocalizeTransferProjection()
    {
        // Posted at Background priority, so _isClosing and the context are checked when it runs,
        // not when it is queued.
        Dispatcher.UIThread.Post(() =>
        {
            if (!_isClosing)
            {
                PublishTransferProjection(CaptureTransferContext());
                RelocalizeSingleCollectionStatus();
            }
        }, DispatcherPriority.Background);
    }
    private async Task RefreshTransfersAsync()
    {
        if (_isClosing || _signOutInProgress) return;
        // Runs the pass under the transfers gate; the Locked variant below runs the pass directly
        // without taking it.
        await RunUnderTransfersGateAsync(1, RefreshTransferSourcesPassAsync);
    }
    private async Task RefreshTransfersLockedAsync()
    {
        if (_isClosing || _signOutInProgress) return;
        await RefreshTransfersPassAsync();
    }

    internal static IReadOnlyList<TransferViewModel> ManualSentRowsForProjection(
        TransferSourceRefreshState state,
        IReadOnlyList<TransferViewModel> live,
        Func<IEnumerable<TransferViewModel>> lastKnown)
    {
        // Only a source that has answered, loaded or failed, may be padded with local history;
        // while it is Loading or NotSupported the lastKnown delegate is never called.
        if (state is TransferSourceRefreshState.NotSupported or TransferSourceRefreshState.Loading) return live;

        var shown = live.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
        var rows = live.ToList();
        // Live rows come first and win on a duplicate Id; a local row is added only when the live
        // list lacks its Id, and is flagged IsLastKnownOnly.
        foreach (var row in lastKnown())
        {
            if (!shown.Add(row.Id)) continue; // the relay caught up — the live row stands
            row.IsLastKnownOnly = true;
            rows.Add(row);
        }
        return rows;
    }
    /// <summary>
    /// Cached by context, store version, alias stamp, display names and tick count; the rows are
    /// rebuilt through the delegate when GetOrBuild decides the cache no longer fits.
    /// </summary>
    private IEnumerable<TransferViewModel> LastKnownManualSentRows(TransferOperationContext context)
        => _lastKnownRows.GetOrBuild(
            context, SentHistoryLocalStore.Version, SentHistoryLocalStore.AliasStamp(),
            _contactDisplayNames, Environment.TickCount64,
            () => LastKnownManualSentRows(
                    context, LookupContactNickname,
                    id => ResolveExistingLocalPath(SentFileLocalStore.TryGet(id)))
                .ToList());

    internal static IEnumerable<TransferViewModel> LastKnownManualSentRows(
        TransferOperationContext context, Func<string, string?> lookupNickname,
        Func<string, string?> resolveSentLocalPath)
        => SentHistoryLocalStore.ForOwner(context)
            .Select(transfer => BuildManualTransferRow(
                transfer, isIncoming: false, context.DeviceId,
                lookupNickname, resolveSentLocalPath).Row);

    /// <summary>
    /// Keeps every loaded row and appends only the previous rows whose Id is not loaded. For
    /// example, loaded {A, B} and previous {B, C} give A, B, C, with B taken from loaded.
    /// </summary>
    internal static IReadOnlyList<(DateTimeOffset Time, TransferViewModel Row)> RetainLastKnownTransferRows(
        IEnumerable<(DateTimeOffset Time, TransferViewModel Row)> loaded,
        IEnumerable<(DateTimeOffset Time, TransferViewModel Row)> previous)
    {
        var rows = loaded.ToList();
        var loadedIds = rows.Select(row => row.Row.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var row in previous)
        {
            if (loadedIds.Add(row.Row.Id)) rows.Add(row);
        }
        return rows;
    }

    private void NoteUnattributedReceivedHistoryOnce()
    {
        // An empty read is inconclusive — the receipts file may be unreadable this instant — and must
        // not waste the one note a later real read needs.
        if (_unattributedReceivedHistoryNoted) return;
        var stranded = _receivedStore.Unattributed();
        if (stranded.Count == 0) return;
        // The flag is set only after a non-empty read, so the note is written at most once.
        _unattributedReceivedHistoryNoted = true;
        AppendUserLog(
            $"{stranded.Count} received file(s) were recorded before this build began noting which " +
            "account received them, so they are no longer listed under any account. The files " +
            $"themselves are untouched in {ResolveReceivedFolder()}.");
    }

    /// <summary>
    /// Which pass's fetch results the panel may read. Empty until something has begun a pass under the
    /// current owner: a freshly reset source otherwise reports Loading on its own, and a panel that
    /// waits for the normal pass to be its first will wait forever once a gesture has claimed it.
    /// </summary>
    internal static bool FetchPassAskedFor(
        TransferOperationContext? owner, TransferOperationContext current, bool passBegun)
        => passBegun && owner is { } ownerContext && ownerContext.Matches(current);

    /// <summary>
    /// The results the projection actually used, whether or not they came back clean: the settled
    /// memory decides the screen, not the failure text that rode along.
    /// </summary>
    internal static TransferRefreshSources FetchedTransferSourcesFor(
        TransferOperationContext? owner, TransferOperationContext current,
        TransferRefreshSources lastFetched)
        => owner is { } ownerContext && ownerContext.Matches(current)
            ? lastFetched
            : TransferRefreshSources.NothingAskedYet;

    /// <summary>
    /// The affordance that opens the login dialog is a lie anywhere a request could be refused for not
    /// having one: the window may exist with no session in it. The reducer stays innocent — a token
    /// that left mid-pass means something now, not that the pass carried no encryption failure — so
    /// the signed-out projection is applied here, at the boundary where the account is known.
    /// </summary>
    internal static TransfersState SignedOutTransfersState(TransfersState composed, bool signedIn)
        => !signedIn && composed is TransfersState.NeedsLogin
            or TransfersState.RecoveryRequired
            ? TransfersState.Unauthenticated
            : composed;

    /// <summary>
    /// One decision point. The panel shows the source that decided it, and the status line says who
    /// did not answer — so the warning panel and the text can never disagree.
    /// </summary>
    private void ApplyTransfersSourceHealth()
    {
        var (sentStates, incomingStates) = ContactClipboardSourceStates;
        var context = CaptureTransferContext();
        // Fetched states count only for the current owner; otherwise composition starts from
        // NothingAskedYet. Contact and batch states are always overwritten with their live values.
        var fetchedSources = FetchedTransferSourcesFor(
                _transferSourceOwner, context, _lastFetchedTransferSources) with
        {
            ContactSent = sentStates,
            ContactIncoming = incomingStates,
            ContactOffers = ContactOfferSourceStateFor(context),
            BatchRecovery = BatchRecoveryStateForCurrentProfile(context),
            OwnBatches = _ownBatchHistorySource.StateFor(context),
            ContactBatches = _contactBatchHistorySource.StateFor(context),
        };
        TransferRefreshSources states = fetchedSources;
        // Two channels, one decision: a source that answered is settled even when its payload came back
        // empty, and composition starts from settled data — never from the rows in hand — so the Empty
        // these settle into is earned by the sources rather than walked past by their own absence.
        var (state, unavailableSources) = TransferScreenComposition.ComposeDetailed(
            _transferSourceSettled,
            new TransferSourceSettledMemory.TransferOperationContextKey(
                context.RelayBaseUrl, context.AccountId, context.DeviceId, context.AccountGeneration),
            states, _transferViewModels.Count);
        // Composition is lifecycle-innocent: a token that left mid-pass settles exactly like the
        // signed-in case it came from, because the question of what the pass was asked attests nothing
        // without the lifecycle it was asked under. Only here, where the session is known, does signing
        // out change what the screen means. No bypass: a user without a session does not see the
        // affordance that opens the login dialog painted over a cached list.
        var displayState = SignedOutTransfersState(state, IsSignedIn);
        // Stall reporting reduces the fetched states directly, without the settled memory or the
        // signed-out projection, so a session change cannot hide a source that is still loading.
        ReportTransfersLoadingSources(TransferRefreshStateReducer.Reduce(fetchedSources, _transferViewModels.Count), fetchedSources);
        // Source names are passed only for Partial; every other state gets an empty list.
        var names = displayState == TransfersState.Partial
            ? TransferRefreshStateReducer.UnavailableSourceLocalizationKeys(unavailableSources)
                .Select(Loc.T).ToArray()
            : [];
        _transfersView?.SetScreenState(displayState, names);
    }

    private void ReportTransfersLoadingSources(TransfersState state, TransferRefreshSources sources)
    {
        if (state != TransfersState.Loading)
        {
            _lastTransfersLoadingSources = null;
            _transfersLoadingSinceUtc = null;
            _transfersLoadingWatch.Reset();
            return;
        }

        var stateText = sources.ToString();
        var now = DateTimeOffset.UtcNow;
        // Keeps the time Loading was first seen; it is cleared only when the screen leaves
        // Loading.
        _transfersLoadingSinceUtc ??= now;
        // Elapsed time alone reports a completed fetch that settled into nothing, until it races the
        // next refresh away. The watch holds an observation until something genuinely differs from it.
        _transfersLoadingWatch.Observe(sources, now,
            FetchPassAskedFor(_transferSourceOwner, CaptureTransferContext(), _transferFetchPassBegun));
        var stalled = _transfersLoadingWatch.StalledSources(now, TimeSpan.FromSeconds(30));
        // Logs only when the stalled set differs from the last one logged, so repeated health
        // passes over the same stall add no lines.
        if (stalled.Length > 0 &&
            !string.Equals(stalled, _lastTransfersLoadingSources, StringComparison.Ordinal))
        {
            _lastTransfersLoadingSources = stalled;
            DiagLog.Step("TRANSFERS", $"list still loading after 30 s: {stalled} ({stateText})");
        }
        // The three-minute notice fires at most once per owner: leaving Loading does not clear the
        // flag, only an owner or account change does.
        if (!_transfersLoadingStallReported
            && _transfersLoadingWatch.StalledSources(now, TimeSpan.FromMinutes(3)).Length > 0)
        {
            _transfersLoadingStallReported = true;
            Telemetry.CaptureNotice(
                $"Transfers stayed in its loading state for over three minutes: {stateText}",
                "transfers-sources", "transfers-loading-stalled");
        }
    }

    private Task RefreshTransfersSourceHealthAsync() =>
        Dispatcher.UIThread.InvokeAsync(ApplyTransfersSourceHealth).GetTask();

    /// <summary>
    /// Frees the source-health memory that is meaningless under a new identity before that identity's
    /// refresh is queued: while signed out all four sources are NotSupported, and letting a finished
    /// stopped refresh move the panel to Unauthenticated over the account sign-in is attempting now.
    /// </summary>
    private void ResetTransferSourceHealthForAccountChange()
    {
        _lastFetchedTransferSources = TransferRefreshSources.NothingAskedYet;
        _transferFetchPassBegun = false;
        _transferSourceSettled.Reset();
        _transfersLoadingStallReported = false;
        _transfersLoadingSinceUtc = null;
        _transfersLoadingWatch.Reset();
        // Unlike an owner change, an account change also drops refused-withdraw statuses.
        _refusedWithdrawTransferStatus.Clear();
        _manualTransferSource.Reset();
        _clipboardTransferSource.Reset();
        _shareLinkSource.Reset();
        ResetBatchHistorySources();
        // A null owner makes the next EnsureTransferSourceOwner treat any context as new.
        _transferSourceOwner = null;
        _contactOfferSource.Reset();
        CancelContactOfferActionsForContextChange();
        _contactCapabilityState = TransferSourceRefreshState.Loading;
        ResetContactClipboardSourceHealthForAccountChange();
    }

    private void OnUiDeferredKeyClearCompleted()
    {
        Dispatcher.UIThread.Post(
            () =>
            {
                // Checked when the posted work runs, since the window may close or sign out after
                // it was queued.
                if (_isClosing || !IsSignedIn)
                    return;

                RefreshShareLinksAsync(null, true, null);
            });
    }
}
