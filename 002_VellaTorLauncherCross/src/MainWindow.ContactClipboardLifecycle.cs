/*
 * Handles the lifecycle of contact clipboard offers, both sent and incoming, for the signed-in
 * account. Work that crosses an await first captures the account generation and the current
 * lifecycle token source, then checks them again before it writes results back. That check stops a
 * signed-out or switched account from receiving stale rows. The cancel methods swap in a fresh
 * lifecycle source and clear the per-account caches. The label refresh rebuilds the sent and
 * incoming rows from resolved identities and publishes the projection only when a row changed.
 * Internal override properties and QA entry points let a harness replace the clock, the resolver
 * and the refresh paths, and arm lifecycle scenarios.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Records a batch outcome in the notification outbox, then dispatches it. The upsert runs only
    /// while the context's account generation and batch context are still current. If either is
    /// stale, or the upsert gives no entry, nothing is dispatched. The dispatch gets a guard that
    /// checks both conditions again before each action runs. Its toast callback runs on the UI
    /// thread and shows a toast only when the transfer context is still current and the window is
    /// in the background. Any exception is swallowed, so a failed notification never reaches the
    /// caller.
    /// </summary>
    private async Task PublishBatchNotificationAsync(
        Services.TransferOperationContext context,
        string route,
        string batchId,
        string outcome,
        string senderLabel,
        int originalCount,
        int localCount)
    {
        try
        {
            Services.BatchNotificationEntry? entry = null;
            // The lambda runs under the generation check, so the entry is only assigned when the
            // account is still current. The null test covers the case where the inner context
            // check returned false.
            if (!_accountGeneration.TryExecuteIfCurrent(context.AccountGeneration, () =>
                {
                    if (!ContactBatchContextCurrent(context))
                        return false;
                    entry = _batchNotificationOutbox.Upsert(context, route, batchId, outcome, senderLabel, originalCount, localCount);
                    return true;
                }) ||
                entry is null)
            {
                return;
            }

            // The entry is dispatched by its stable id rather than by reference, so a later upsert
            // of the same batch addresses the same outbox record. No cancellation token is passed.
            // Staleness is handled by the guard delegate instead.
            await _batchNotificationOutbox.DispatchAsync(
                context,
                entry.StableId,
                new BatchCardSink(this, context),
                value => Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsCurrentTransferContext(context) && !IsWindowInForeground())
                    {
                        ShowToast(Core.Localization.Loc.T("Batch_Title"),
                            Core.Localization.Loc.TF("Batch_ReceivedCount", value.LocalVerifiedCount, value.OriginalCount));
                    }
                }).GetTask(),
                action => _accountGeneration.TryExecuteIfCurrent(context.AccountGeneration, () =>
                    ContactBatchContextCurrent(context) && action()),
                System.Threading.CancellationToken.None);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Shows a modal that asks the user to confirm blocking a contact and returns the choice.
    /// Pressing OK gives true. Cancel, or closing the window any other way, gives false. The
    /// offered item is shown in a bordered box only when it contains non-whitespace text.
    /// </summary>
    private async Task<bool> ConfirmContactBlockAsync(string displayName, string? offeredItem = null)
    {
        var okRow = new Button
        {
            Background = new SolidColorBrush(Color.Parse("#C62828")),
            Content = BuildModalButtonRow(Loc.T("Common_OK")),
            Padding = new Avalonia.Thickness(CommandOkButtonHorizontalPadding, 10),
        };
        var cancelRow = new Button
        {
            Background = new SolidColorBrush(Color.Parse("#2D2D2D")),
            Content = BuildModalButtonRow(Loc.T("Common_Cancel")),
            Padding = new Avalonia.Thickness(CommandButtonHorizontalPadding, 10),
        };

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("Contact_BlockMessage"),
            Foreground = new SolidColorBrush(Color.Parse("#FF8585")),
            FontSize = ContactConfirmPrimaryFontSize,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.TF("Contact_BlockImpact", displayName),
            Foreground = new SolidColorBrush(Color.Parse("#CCCCCC")),
            FontSize = ContactConfirmSecondaryFontSize,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        if (!string.IsNullOrWhiteSpace(offeredItem))
        {
            panel.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.Parse("#3E3E42")),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(10),
                Child = new TextBlock
                {
                    Text = offeredItem,
                    Foreground = new SolidColorBrush(Color.Parse("#9CDCFE")),
                    FontSize = ContactConfirmSecondaryFontSize,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
            });
        }
        panel.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 12,
            Children = { okRow, cancelRow },
        });

        var modal = new Window
        {
            Title = Loc.T("Contact_BlockTitle"),
            Width = ContactConfirmModalWidth,
            SizeToContent = SizeToContent.Height,
            MinHeight = ContactConfirmModalMinHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#252526")),
            Content = new ScrollViewer
            {
                MaxHeight = ContactConfirmModalMaxHeight,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new Border
                {
                    Padding = new Avalonia.Thickness(18),
                    Child = panel,
                },
            },
        };

        // With asynchronous continuations, the awaiting caller does not resume inside the Click
        // handler while the modal is still closing.
        var decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        okRow.Click += (_, _) => { decision.TrySetResult(true); modal.Close(); };
        cancelRow.Click += (_, _) => { decision.TrySetResult(false); modal.Close(); };
        // Closing through the window frame still completes the task, with false. After a button
        // click, TrySetResult has already fixed the result, so the false that Close triggers here
        // is ignored.
        modal.Closed += (_, _) => decision.TrySetResult(false);
        await modal.ShowDialog(this);
        // ShowDialog returns only after the window has closed, and by then one of the handlers
        // above has always set the result.
        return await decision.Task;
    }

    /// <summary>
    /// Settable internal hooks. Among those read in this file, the clock, the display identity
    /// resolver and the action refresh override each take precedence over the default path when
    /// they are non-null.
    /// </summary>
    internal Action? ContactClipboardStatusRepaintObserver { get; set; }
    internal Func<IClipboard>? ContactClipboardResolverOverride { get; set; }
    internal Action<Action>? ContactClipboardStatusPostOverride { get; set; }
    internal Func<CancellationToken, Task<ContactClipboardCoordinator>>? ContactClipboardCoordinatorFactoryOverride { get; set; }
    internal Func<Task>? ContactClipboardActionRefreshOverride { get; set; }
    internal Func<CancellationToken, Task>? ContactClipboardPreparedCommitBarrier { get; set; }
    internal Func<CancellationToken, Task>? ContactClipboardLocalCommitBarrier { get; set; }
    internal Func<long>? ContactClipboardNowOverride { get; set; }
    internal Func<Guid, string>? ContactClipboardDisplayIdentityResolverOverride { get; set; }
    internal Func<string, string, IReadOnlyCollection<Guid>, CancellationToken, Task>? RecoveredDeviceGrantStepOverride { get; set; }
    /// <summary>
    /// The override clock wins. Otherwise time comes from the QA scenario clock, which can include
    /// a configured offset.
    /// </summary>
    private long ContactClipboardNowUnixMs() => ContactClipboardNowOverride?.Invoke()
        ?? _contactClipboardQaScenarios.NowUnixMs;

    /// <summary>
    /// Reads the initial QA clock offset, in milliseconds, from the environment. It is used only
    /// when isolated QA storage is on and a QA control port is set. NumberStyles.None accepts plain
    /// digits only, so a sign, whitespace or separators make the parse fail. Values above 31 days
    /// (31 × 24 × 60 × 60 × 1000 = 2,678,400,000 ms) fall back to 0.
    /// </summary>
    private static long ReadInitialQaClipboardClockOffset()
    {
        return LauncherRuntimeOptions.HasIsolatedQaStorage
            && LauncherRuntimeOptions.QaControlPort.HasValue
            && long.TryParse(
                Environment.GetEnvironmentVariable("VELLATOR_QA_CLIPBOARD_CLOCK_OFFSET_MS"),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var offset)
            && offset is >= 0 and <= 31L * 24L * 60L * 60L * 1000L
                ? offset
                : 0L;
    }

    /// <summary>
    /// Returns a QA snapshot of scenario state and of each offer's secret-free apply journal. The
    /// context, the lifecycle and the offer list are captured before any await. The result is
    /// discarded as "scope-changed" if the lifecycle or the transfer context moved while the
    /// coordinator was created or the journals were read.
    /// </summary>
    internal async Task<object> QaContactClipboardLifecycleStateAsync()
    {
        var context = CaptureTransferContext();
        var lifetime = CaptureContactClipboardLifecycle(out var generation);
        // Copies the offers to an array, so the journal lookup and the projection see the same set
        // even if the live dictionary changes during the awaits.
        var offers = _contactClipboardOffers.Values.ToArray();
        try
        {
            var coordinator = await CreateContactClipboardCoordinatorAsync(
                lifetime.Token,
                ContactSecurityReviewOrigin.Clipboard);
            // Reads the journals on the thread pool with the lifecycle token. An offer id that is
            // not in the dictionary would fail at the indexer below, so the projection iterates
            // the same array.
            var journals = await Task.Run(
                () => offers.ToDictionary(
                    item => item.OfferId,
                    item => coordinator.GetSecretFreeApplyJournal(item.OfferId, item.OfferRevision),
                    StringComparer.Ordinal),
                lifetime.Token);
            if (!IsCurrentContactClipboardLifecycle(lifetime, generation) || !IsCurrentTransferContext(context))
                return new { ok = false, reason = "scope-changed" };
            return new
            {
                scenarios = _contactClipboardQaScenarios.Snapshot(context),
                offers = offers.Select(item => new
                {
                    offerId = item.OfferId,
                    offerRevision = item.OfferRevision,
                    journal = journals[item.OfferId],
                }).ToArray(),
            };
        }
        catch (ContactSecurityStorageUnavailableException)
        {
            return new { ok = false, reason = "storage-unavailable" };
        }
    }

    /// <summary>
    /// Dispatches a QA command. "release" and "clock" are handled directly. Any other action is
    /// taken as a scenario name and armed for the offer whose parsed id matches. An unparseable id,
    /// or an offer that is not currently known, returns false without arming anything.
    /// </summary>
    internal bool QaConfigureContactClipboardLifecycle(
        string action,
        string? offerId,
        string? clockOffset)
    {
        var context = CaptureTransferContext();
        if (action == "release")
            return _contactClipboardQaScenarios.Release(context);
        if (action == "clock")
        {
            return long.TryParse(
                       clockOffset,
                       System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out var offset)
                   && _contactClipboardQaScenarios.SetClockOffset(offset);
        }
        // Guid.TryParse accepts several textual formats. The match is against ParsedOfferId, not
        // the raw string, so formatting differences do not matter.
        return Guid.TryParse(offerId, out var parsed)
               && _contactClipboardOffers.Values.Any(offer => offer.ParsedOfferId == parsed)
               && _contactClipboardQaScenarios.Arm(context, parsed, action);
    }

    /// <summary>
    /// Resolves display user ids for the given participants on a dedicated thread, since the
    /// resolver may block. Duplicates are removed first because Dictionary.Add would throw on a
    /// repeated key. Cancellation is checked before each resolve and once more after the loop, so a
    /// cancelled run never returns a partial map.
    /// </summary>
    private Task<IReadOnlyDictionary<Guid, string>> PrepareContactClipboardLabelsAsync(
        IEnumerable<Guid> participants,
        CancellationToken cancellationToken)
    {
        var ids = participants.Distinct().ToArray();
        var resolve = ContactClipboardDisplayIdentityResolverOverride
            ?? ResolveContactDisplayUserId;
        return Task.Factory.StartNew(() =>
        {
            var labels = new Dictionary<Guid, string>();
            foreach (var participant in ids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var resolved = resolve(participant);
                labels.Add(participant, resolved);
            }
            cancellationToken.ThrowIfCancellationRequested();
            return (IReadOnlyDictionary<Guid, string>)labels;
        }, cancellationToken, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
            TaskScheduler.Default);
    }

    internal Func<Task>? ContactSenderProjectionRefreshOverride { get; set; }

    /// <summary>
    /// Asks the hydration tracker whether participants with blank labels justify a contact
    /// projection poll. It passes whether the contact store snapshot is fresh, plus the monotonic
    /// tick count for throttling. When the override is set, its task replaces the poll.
    /// </summary>
    private void HydrateUnknownContactClipboardSenders(
        IReadOnlyDictionary<Guid, string> labels
    )
    {
        // The query is lazy, so the tracker evaluates it against the labels dictionary passed in.
        var unknown = labels
            .Where(pair => string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => pair.Key);
        if (!_contactSenderHydration.ShouldRefresh(
                unknown,
                _contactStore.Health == ContactSnapshotHealth.Fresh,
                Environment.TickCount64
            ))
        {
            return;
        }
        if (ContactSenderProjectionRefreshOverride?.Invoke() is { } seam)
            return;

        PollContactProjectionAsync();
    }

    /// <summary>
    /// Re-resolves counterpart labels for contact clipboard rows after identity or contact data
    /// changes. It does nothing without a live participant binding. Incoming offers and accepted
    /// history rows are refreshed only when the incoming owner matches the current context. Sent
    /// rows are refreshed only when the rows owner matches. The transfer projection is published
    /// once, and only if some row was replaced.
    /// </summary>
    private void RefreshContactClipboardDisplayLabels()
    {
        var bound = Volatile.Read(ref _accountParticipantBinding);
        if (bound is null || !ParticipantBindingLifetimeCurrent(bound))
            return;
        var context = CaptureTransferContext();
        Func<Guid, string> resolve = ContactClipboardDisplayIdentityResolverOverride
            ?? ResolveContactDisplayUserId;
        var changed = false;
        if (_contactClipboardIncomingOwner is { } incomingOwner &&
            incomingOwner.Matches(context))
        {
            foreach (var (offerId, offer) in _contactClipboardOffers.ToArray())
            {
                var resolved = resolve(offer.ParsedSenderId);
                // A blank resolution keeps the previously cached user id, but only when that cache
                // entry belongs to the same sender participant. This avoids showing an unknown
                // sender after a transient lookup failure.
                if (string.IsNullOrWhiteSpace(resolved) &&
                    _contactClipboardOfferLabels.TryGetValue(offerId, out var cached) &&
                    cached.Participant == offer.ParsedSenderId)
                {
                    resolved = cached.SenderUserId;
                }
                _contactClipboardOfferLabels[offerId] = (offer.ParsedSenderId, resolved);
                // An offer row that is present is always rebuilt and counted as a change, even if
                // its label did not change.
                if (_contactClipboardOfferRows.ContainsKey(offerId))
                {
                    _contactClipboardOfferRows[offerId] = BuildContactClipboardOfferRow(
                        offer,
                        resolved);
                    changed = true;
                }
            }
            foreach (var historyEntry in _contactClipboardIncomingHistoryRows.ToArray())
            {
                var key = historyEntry.Key;
                var existing = historyEntry.Value;
                // Only accepted contact history is relabelled. Other history sources keep their
                // stored labels.
                if (existing.HistorySource is ClipboardHistorySource.AcceptedContact accepted)
                {
                    var record = accepted.Record;
                    var offerId = record.OfferId.ToString("D");
                    var current = _contactClipboardOffers.GetValueOrDefault(offerId);
                    var resolved = current is null ? string.Empty : resolve(current.ParsedSenderId);
                    // Once the offer is gone, the persisted sender label is refreshed through a
                    // user id prefix lookup. While the offer is still known, the display name is
                    // looked up from the resolved id, or from the cached id when resolution came
                    // back blank.
                    var label = current is null
                        ? TransferCounterpartName.RefreshPersistedLabel(
                            record.SenderLabel,
                            LookupContactNameByUserIdPrefix)
                        : LookupContactClipboardDisplayName(
                            current.ParsedSenderId,
                            string.IsNullOrWhiteSpace(resolved)
                                ? _contactClipboardOfferLabels.GetValueOrDefault(offerId).SenderUserId ?? string.Empty
                                : resolved);
                    if (string.IsNullOrWhiteSpace(label))
                    {
                        label = TransferCounterpartName.RefreshPersistedLabel(
                            record.SenderLabel,
                            LookupContactNameByUserIdPrefix);
                    }
                    // The final fallback chain is: display name, then the refreshed persisted
                    // label, then a localized sender-unavailable text.
                    if (string.IsNullOrWhiteSpace(label))
                        label = Loc.T("ContactClipboard_SenderUnavailable");
                    var email = string.IsNullOrWhiteSpace(resolved)
                        ? existing.CounterpartEmail
                        : LookupContactEmail(resolved);
                    // The row is rebuilt only when the visible label or email differs. This keeps
                    // change detection and publishing to a minimum.
                    if (label != existing.DeviceName || email != existing.CounterpartEmail)
                    {
                        var refreshed = new TransferViewModel
                        {
                            Id = existing.Id,
                            Direction = existing.Direction,
                            ContentKind = existing.ContentKind,
                            FileName = existing.FileName,
                            DeviceName = label,
                            CounterpartEmail = email,
                            ClipboardEncrypted = existing.ClipboardEncrypted,
                            ClipboardContentType = existing.ClipboardContentType,
                            SizeBytes = existing.SizeBytes,
                            SizeText = existing.SizeText,
                            SizeTextSource = existing.SizeTextSource,
                            CreatedAtUtc = existing.CreatedAtUtc,
                            TimeAgo = existing.TimeAgo,
                            Status = existing.Status,
                            DetailsText = existing.DetailsText,
                            DetailsLocalizationKey = existing.DetailsLocalizationKey,
                            HistorySource = existing.HistorySource,
                            CanRetryContactClipboardAcknowledgement =
                                existing.CanRetryContactClipboardAcknowledgement,
                        };
                        // The batch status text is reapplied through WithLocalizedText rather than
                        // in the initializer, so it is set the way localized fields expect.
                        if (!string.IsNullOrEmpty(existing.BatchStatusText))
                        {
                            refreshed = refreshed.WithLocalizedText(
                                item => item.BatchStatusText = existing.BatchStatusText);
                        }
                        _contactClipboardIncomingHistoryRows[key] = refreshed;
                        changed = true;
                    }
                }
            }
            // Reloading offers makes the rebuilt offer rows visible in the offers view.
            if (_contactClipboardOfferRows.Count > 0)
                LoadAllContactOffers();
        }
        if (_contactClipboardRowsOwner is { } rowsOwner &&
            rowsOwner.Matches(context))
        {
            foreach (var entry in _contactClipboardSentOffers.ToArray())
            {
                var offerId = entry.Key;
                var offer = entry.Value;
                if (!_contactClipboardSentRows.TryGetValue(offerId, out var existing))
                    continue;
                var resolved = resolve(offer.ParsedRecipientId);
                // A blank resolution keeps the row's existing counterpart user id rather than
                // clearing it.
                if (string.IsNullOrWhiteSpace(resolved))
                    resolved = existing.CounterpartUserId;
                // The label falls back in order: display name, then resolved user id, then the raw
                // recipient participant id string.
                var label = LookupContactClipboardDisplayName(
                    offer.ParsedRecipientId,
                    resolved) ?? (!string.IsNullOrWhiteSpace(resolved)
                        ? resolved : offer.RecipientParticipantId);
                var email = string.IsNullOrWhiteSpace(resolved)
                    ? existing.CounterpartEmail : LookupContactEmail(resolved);
                // An unchanged label, user id and email leaves the row as it is and does not mark
                // a change.
                if (label == existing.DeviceName &&
                    resolved == existing.CounterpartUserId &&
                    email == existing.CounterpartEmail)
                {
                    continue;
                }
                _contactClipboardSentRows[offerId] = new TransferViewModel
                {
                    Id = existing.Id,
                    Direction = existing.Direction,
                    ContentKind = existing.ContentKind,
                    FileName = existing.FileName,
                    CreatedAtUtc = existing.CreatedAtUtc,
                    SizeBytes = existing.SizeBytes,
                    SizeText = existing.SizeText,
                    TimeAgo = existing.TimeAgo,
                    ExpiresAtUtc = existing.ExpiresAtUtc,
                    DeviceName = label,
                    CounterpartUserId = resolved,
                    CounterpartEmail = email,
                    ClipboardContentType = existing.ClipboardContentType,
                    ClipboardEncrypted = existing.ClipboardEncrypted,
                    Status = existing.Status,
                    DetailsText = existing.DetailsText,
                    DetailsLocalizationKey = existing.DetailsLocalizationKey,
                };
                changed = true;
            }
        }
        if (changed)
            PublishTransferProjection(context);
    }

    /// <summary>
    /// Looks up a display name in three steps. First it tries the participant GUID in hyphenated
    /// "D" form, for example 01234567-89ab-…, then in the 32-digit "N" form without hyphens, and
    /// finally the plain user id. The first non-null hit wins.
    /// </summary>
    private string? LookupContactClipboardDisplayName(Guid participant, string userId) =>
        _contactDisplayNames.GetValueOrDefault(participant.ToString("D")) ??
        _contactDisplayNames.GetValueOrDefault(participant.ToString("N")) ??
        _contactDisplayNames.GetValueOrDefault(userId);

    /// <summary>
    /// Uses the override when it is set. Otherwise it refreshes every transfer source.
    /// </summary>
    private Task RefreshContactClipboardActionSourcesAsync() =>
        ContactClipboardActionRefreshOverride?.Invoke() ?? RefreshAllTransferSourcesAsync();

    /// <summary>
    /// Source health for the sent and incoming lists. A capability known to be false reports
    /// NotSupported for both. An unknown capability mirrors a contact capability state of
    /// Unauthorized or Unavailable, and otherwise reports Loading. A supported capability reports
    /// each list's own state.
    /// </summary>
    private (TransferSourceRefreshState Sent, TransferSourceRefreshState Incoming)
        ContactClipboardSourceStates => _contactClipboardCapability == false
            ? (TransferSourceRefreshState.NotSupported,
                TransferSourceRefreshState.NotSupported)
            : _contactClipboardCapability is null
                ? _contactCapabilityState is
                    TransferSourceRefreshState.Unauthorized or
                    TransferSourceRefreshState.Unavailable
                ? (_contactCapabilityState, _contactCapabilityState)
                : (TransferSourceRefreshState.Loading,
                    TransferSourceRefreshState.Loading)
                : (_contactClipboardSentState, _contactClipboardIncomingState);

    /// <summary>
    /// Maps a wire result to source health. Success gives Succeeded. HTTP 401 or 403 gives
    /// Unauthorized. Every other failure, including one with no error or no status, gives
    /// Unavailable.
    /// </summary>
    private static TransferSourceRefreshState ClassifyContactClipboardResult<T>(
        ContactClipboardWireResult<T> result
    )
    {
        if (result.Succeeded)
            return TransferSourceRefreshState.Succeeded;
        var status = result.Error?.Status;
        return status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? TransferSourceRefreshState.Unauthorized
            : TransferSourceRefreshState.Unavailable;
    }

    /// <summary>
    /// Both lists return to Loading, so the new account shows no stale health until its first
    /// refresh completes.
    /// </summary>
    private void ResetContactClipboardSourceHealthForAccountChange()
    {
        _contactClipboardSentState = TransferSourceRefreshState.Loading;
        _contactClipboardIncomingState = TransferSourceRefreshState.Loading;
    }

    /// <summary>
    /// Pairs the current account generation with the current lifecycle token source. Callers pass
    /// both back to IsCurrentContactClipboardLifecycle after awaiting.
    /// </summary>
    private CancellationTokenSource CaptureContactClipboardLifecycle(out long accountGeneration)
    {
        accountGeneration = _accountGeneration.Capture();
        return Volatile.Read(ref _contactClipboardLifecycleCts);
    }

    /// <summary>
    /// Work is current only if the window is not closing and no account teardown is running. The
    /// captured source must also still be the live one and not cancelled, and the generation must
    /// match. A cancel that swapped the source fails the reference check even before cancellation
    /// is observed.
    /// </summary>
    private bool IsCurrentContactClipboardLifecycle(
        CancellationTokenSource lifecycle,
        long accountGeneration)
    {
        return !_isClosing
            && !Volatile.Read(ref _accountTeardownInProgress)
            && ReferenceEquals(lifecycle, Volatile.Read(ref _contactClipboardLifecycleCts))
            && !lifecycle.IsCancellationRequested
            && _accountGeneration.IsCurrent(accountGeneration);
    }

    /// <summary>
    /// The factory predicate blocks creating the store once cancellation, window closing or account
    /// teardown has started.
    /// </summary>
    private ContactSecurityStore GetOrCreateContactClipboardSecurityStore(
        CancellationToken cancellationToken)
    {
        return _contactClipboardSecurityStore.GetOrCreate(() =>
            !cancellationToken.IsCancellationRequested
            && !_isClosing
            && !Volatile.Read(ref _accountTeardownInProgress));
    }

    /// <summary>
    /// Classifies an exception as a normal shutdown side effect when the lifecycle is stale or the
    /// token is cancelled. Cryptographic exceptions are never classified this way, so they are
    /// always reported.
    /// </summary>
    internal static bool IsExpectedContactClipboardRetirement(
        Exception ex,
        bool lifecycleCurrent,
        CancellationToken cancellationToken) =>
        ex is not System.Security.Cryptography.CryptographicException
        && (!lifecycleCurrent || cancellationToken.IsCancellationRequested);

    /// <summary>
    /// Stops all in-flight contact clipboard work for the current lifecycle and resets the
    /// per-lifecycle tracking. Offers, rows and owners are kept.
    /// </summary>
    private void CancelContactClipboardOperations()
    {
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingContactClipboardSend = null;
        var next = new CancellationTokenSource();
        // The new source is published before the old one is cancelled. Anything that captures the
        // lifecycle after this line gets an uncancelled source, and holders of the old one see it
        // cancelled and fail the reference check.
        Interlocked.Exchange(ref _contactClipboardLifecycleCts, next).Cancel();
        _contactClipboardApplyingOffers.Clear();
        _contactClipboardQaScenarios.Reset();
        _contactClipboardAcknowledgements.Reset();
        _contactClipboardIncomingHistoryRows.Clear();
        _contactClipboardLifecycles.Clear();
        _contactClipboardArchivedLifetime.Clear();
        _contactClipboardIncomingMalformedNotices.Clear();
        ResetContactClipboardSharedReceiveState();
        _contactClipboardSentMalformedNotices.Clear();
        _contactClipboardUnavailableNotices.Clear();
        // The miss counters restart at zero, so failures from the previous lifecycle do not count
        // toward the next one.
        _contactClipboardSentMisses = 0;
        _contactClipboardIncomingMisses = 0;
    }

    /// <summary>
    /// Clears every piece of per-account contact state on an account change, including offers,
    /// rows, security and owners. It then removes contact clipboard rows from the shared transfer
    /// list and reloads the transfer and recent-send views.
    /// </summary>
    private void CancelContactClipboardLifecycleForAccountChange()
    {
        lock (_parkedSeedLogEpisodes)
            _parkedSeedLogEpisodes.Clear();
        _contactKeyConfirmations.Clear();
        ClearEncryptionRecoveryRequired();
        CancelContactClipboardOperations();
        // Clears the coordinator's static offer cache, which the new account must not reuse.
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
        _contactClipboardSecurity.Clear();
        _contactClipboardSentRows.Clear();
        _contactClipboardSentOffers.Clear();
        _contactClipboardRowsOwner = null;
        _contactClipboardIncomingOwner = null;
        _pendingContactClipboardSend = null;
        LoadAllContactOffers();
        // ToList captures the retained rows before Clear. The Where query is lazy over the same
        // collection, so clearing first would leave nothing to add back.
        var retained = _transferViewModels.Where(
            item => !ContactClipboardRowId.IsContactClipboardRow(item.Id)).ToList();
        _transferViewModels.Clear();
        foreach (var item in retained)
            _transferViewModels.Add(item);
        _transfersView.LoadTransfers(_transferViewModels);
        _manualSendView.LoadRecentSends(_transferViewModels);
    }

    /// <summary>
    /// Returns sent rows, then incoming history rows, each included only when its owner matches the
    /// given context. A missing or mismatched owner contributes an empty sequence, not rows from
    /// another account.
    /// </summary>
    private IReadOnlyList<TransferViewModel> ContactClipboardRowsForCurrentOwner(
        TransferOperationContext context)
    {
        IEnumerable<TransferViewModel> sent =
            _contactClipboardRowsOwner?.Matches(context) == true
                ? _contactClipboardSentRows.Values
                : [];
        IEnumerable<TransferViewModel> incoming =
            _contactClipboardIncomingOwner?.Matches(context) == true
                ? _contactClipboardIncomingHistoryRows.Values
                : [];
        return sent.Concat(incoming).ToList();
    }
}
