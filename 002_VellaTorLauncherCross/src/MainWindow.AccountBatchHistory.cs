/*
 * Loads the account's batch send history from the relay for two routes, own-device and
 * contact-account, and merges it into per-context row sources for the transfer list. A refresh
 * probes the relay for the features each route needs. For each supported route it sends any queued
 * withdraw requests for that route first, then reads one history page. Rows are merged by history
 * identity and manifest revision. States, rows and paging cursors are committed on the UI thread
 * only while the captured context is still current. The shared `_pendingHistoryRecalls` queue
 * links the refresh to HasFreshHistoryRecall and ObserveBatchSendsNow, and entries older than
 * HistoryRecallPatience are dropped with a failure toast.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Sentry;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Avalonia.Controls.Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Reads one page per supported route and publishes the merged rows. Without force it runs at
    /// most once per 15 seconds, unless a queued recall for this context is still fresh; then it
    /// runs at once so the recall is sent.
    /// </summary>
    private async Task RefreshAccountBatchHistoryAsync(CancellationToken ct, bool force = false)
    {
        var context = EnsureTransferSourceOwner();
        // Evaluation short-circuits here: when force is true, HasFreshHistoryRecall is not called,
        // so expired recall entries are not pruned on that run.
        if (!force && !HasFreshHistoryRecall(context) && DateTimeOffset.UtcNow < _nextAccountBatchHistoryAt)
            return;
        // These generation values are handed back to Replace in the finally block along with the
        // rows built in this run.
        var ownGeneration = _ownBatchHistorySource.Begin(context);
        var contactGeneration = _contactBatchHistorySource.Begin(context);
        var ownState = TransferSourceRefreshState.Loading;
        var contactState = TransferSourceRefreshState.Loading;
        // The working lists start from the rows already held for this context, so a page merges
        // into earlier history instead of replacing it; the copies can be edited before the
        // commit.
        var ownRows = _ownBatchHistorySource.RowsFor(context).ToList();
        var contactRows = _contactBatchHistorySource.RowsFor(context).ToList();
        // Cursors start at their saved values and advance only when a route's page is read with no
        // bad batch, so any failure keeps the old cursor.
        var nextOwnCursor = _ownHistoryCursor;
        var nextContactCursor = _contactHistoryCursor;
        var ownCursorRejected = false;
        var contactCursorRejected = false;
        var ownPageRead = false;
        var contactPageRead = false;
        // Set before any network call, so a failed or cancelled run still pushes the next unforced
        // refresh 15 seconds out.
        _nextAccountBatchHistoryAt = DateTimeOffset.UtcNow.AddSeconds(15);
        try
        {
            using (var probe = ClientVersionInfo.CreateGuardedClient())
            {
                probe.Timeout = TimeSpan.FromSeconds(30);
                var version = await RelayVersion.ProbeAsync(probe, context.RelayBaseUrl, ct);
                // The same check follows every await in this method, so a refresh that has been
                // overtaken stops before it changes the working lists.
                ThrowIfStaleBatchHistory(ct);
                // A missing version result is thrown into the outer handler. If
                // IsBatchHistoryFailure accepts it, both routes still marked Loading take the
                // mapped failure state.
                if (version is null) throw new IOException("Batch history capability is unavailable.");
                // The own route needs both the batch and the recovery capability, while the
                // contact route needs one. An unsupported route is set to Disabled, skipped, and
                // still committed in the finally block.
                var ownSupported = version.Advertises("manual-transfer-batch-v1")
                    && version.Advertises("manual-transfer-batch-recovery-v1");
                var contactSupported = version.Advertises("manual-transfer-contact-batch-v1");
                ownState = ownSupported
                    ? TransferSourceRefreshState.Loading
                    : TransferSourceRefreshState.Disabled;
                contactState = contactSupported
                    ? TransferSourceRefreshState.Loading
                    : TransferSourceRefreshState.Disabled;
                // Returning inside the try still runs the finally block, so the Disabled states
                // are published.
                if (!ownSupported && !contactSupported) return;
                using var executor = await AuthenticatedRequestExecutor.CreateAsync(
                    () => BuildAuthHeaderValueAsync(),
                    tokenOverride =>
                    {
                        var client = AuthenticatedClientFactory.CreateNoRedirect(TimeSpan.FromMinutes(2), tokenOverride);
                        client.DefaultRequestHeaders.TryAddWithoutValidation(Core.ClientVersionInfo.HeaderName, Core.ClientVersionInfo.HeaderValue);
                        return client;
                    },
                    refreshCancellationToken => _auth.EnsureValidTokenAsync(refreshCancellationToken));
                ThrowIfStaleBatchHistory(ct);
                // A null executor is treated as a missing sign-in and ends both routes through the
                // outer handler.
                if (executor is null)
                    throw new ManualTransferE2eException("manual_e2e_sign_in_required");
                if (ownSupported)
                {
                    try
                    {
                        var ownClient = new OwnBatchTransferClient(context.RelayBaseUrl,
                            new ManualTransferControl(() => TransferSupervisor.Generation(context.SourceOwner)), ThrowIfStaleBatchHistory);
                        // Queued recalls are sent before reading. If any went out, the page is
                        // read from the start (null cursor) rather than the saved cursor, so the
                        // recalled batches come back with their new states.
                        var recalledOwnBatchIds = await RecallPendingHistoryBatchesAsync(context, "own-device:", ownClient, ct);
                        var page = await ownClient.AccountHistoryAsync(recalledOwnBatchIds.Count > 0 ? null : _ownHistoryCursor, ct);
                        ThrowIfStaleBatchHistory(ct);
                        // Set before the loop. A single bad batch turns it to Failed, but the
                        // other rows from the page are still added.
                        ownState = TransferSourceRefreshState.Succeeded;
                        foreach (var batch in page?.Batches ?? Array.Empty<ManualBatchRecoveryLookup>())
                        {
                            try
                            {
                                if (batch.Route != "own-device") throw new InvalidDataException("History route mismatch.");
                                var row = BatchSendPresentation.AccountHistoryRow(batch, () => DeviceName, context.DeviceId);
                                row.BatchHistoryIdentity = $"{batch.Route}:{batch.BatchId}";
                                // An old row with the same identity is dropped when the incoming
                                // batch has no revision, or when the old revision (null counts as
                                // 0) is lower. For example, old 3 and incoming 5 drops the old
                                // row, and old null with incoming 2 compares 0 < 2 and also drops
                                // it.
                                ownRows.RemoveAll(old =>
                                    old.BatchHistoryIdentity == row.BatchHistoryIdentity
                                    && (batch.ManifestRevision is not { } revision
                                        || (old.BatchManifestRevision ?? 0) < revision));
                                ownRows.Add(row);
                                // A recalled batch that is still listed with no withdrawn,
                                // recalled or cancelled slot was refused. The toast key comes from
                                // the slot states, and removing the ID keeps it out of the "gone"
                                // check below.
                                if (batch.BatchId is not null && recalledOwnBatchIds.Remove(batch.BatchId)
                                    && !batch.Slots.Any(slot => slot.State is "withdrawn" or "recalled" or "cancelled"))
                                {
                                    var refusedKey = WithdrawRefusalText.KeyForBatchSlotStates(
                                        batch.Slots.Select(slot => slot.State), sender: true);
                                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowToast(
                                        Loc.T("Send_Title"), Loc.T(refusedKey)));
                                }
                            }
                            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException)
                            {
                                // Removed so a batch that failed to parse is not also reported as
                                // gone.
                                if (batch.BatchId is not null) recalledOwnBatchIds.Remove(batch.BatchId);
                                ownState = TransferSourceRefreshState.Failed;
                            }
                        }
                        // Any recalled ID that matches neither a row from this page nor an earlier
                        // row gets a "withdraw gone" toast.
                        foreach (var stale in recalledOwnBatchIds
                                     .Where(id => ownRows.All(row => row.BatchHistoryIdentity != "own-device:" + id)))
                            Avalonia.Threading.Dispatcher.UIThread.Post(
                                () => ShowToast(Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_Gone")));
                        // Marks that the page arrived, so the cancellation paths do not overwrite
                        // this route's state with Failed.
                        ownPageRead = true;
                        // The cursor advances only when every batch parsed. NextCursor itself may
                        // be null.
                        if (page is not null && ownState == TransferSourceRefreshState.Succeeded)
                            nextOwnCursor = page.NextCursor;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsCurrentTransferSourceOwner(context.SourceOwner))
                    {
                        // Cancellation by the token or by an owner change ends the whole refresh.
                        // Any other OperationCanceledException falls to the failure filter below.
                        throw;
                    }
                    catch (Exception ex) when (IsBatchHistoryFailure(ex))
                    {
                        ownState = BatchHistoryFailureState(ex);
                        // An InvalidDataException while a saved cursor was held marks the cursor
                        // rejected. The commit then persists an empty cursor for this server, so
                        // the next read starts over.
                        ownCursorRejected = ex is InvalidDataException && nextOwnCursor is not null;
                        DiagLog.Warn("BATCH-HISTORY", "own-history-unavailable");
                    }
                }
                if (contactSupported)
                {
                    try
                    {
                        // Contact history needs the prepared end-to-end service for the
                        // participant identity, the relay key set and the contact batch client.
                        var contactService = await PrepareManualTransferE2eAsync(context.RelayBaseUrl, ct, false);
                        ThrowIfStaleBatchHistory(ct);
                        var contactClient = contactService.CreateContactBatchClient();
                        using var contactExecutor = await AuthenticatedRequestExecutor.CreateAsync(
                            () => context.BuildAuthHeaderValueAsync(),
                            tokenOverride =>
                            {
                                var client = AuthenticatedClientFactory.CreateNoRedirect(TimeSpan.FromMinutes(2), tokenOverride);
                                client.DefaultRequestHeaders.TryAddWithoutValidation(Core.ClientVersionInfo.HeaderName, Core.ClientVersionInfo.HeaderValue);
                                return client;
                            },
                            refreshCancellationToken => context.RefreshAuthTokenAsync(refreshCancellationToken));
                        if (contactExecutor is null)
                            throw new ManualTransferE2eException("manual_e2e_sign_in_required");
                        var contactControl = new ManualTransferControl(() => TransferSupervisor.Generation(context.SourceOwner));
                        var contactClientWithRecovery = new ContactBatchTransferClient(contactClient, contactControl, ThrowIfStaleBatchHistory);
                        // Same recall step as the own route, using the contact prefix and the
                        // contact client.
                        var recalledOwnBatchIds = await RecallPendingHistoryBatchesAsync(context, "contact-account:", contactClientWithRecovery, ct);
                        var page = await contactClientWithRecovery.SentHistoryAsync(recalledOwnBatchIds.Count > 0 ? null : _contactHistoryCursor, ct);
                        ThrowIfStaleBatchHistory(ct);
                        contactState = TransferSourceRefreshState.Succeeded;
                        var batches = page?.Batches ?? Array.Empty<ManualContactBatchOfferSummary>();
                        // The registered trust root is fetched only when there are batches to
                        // check, so root is non-null whenever the loop body runs.
                        var root = batches.Count == 0 ? null : (await contactService.GetRegisteredStateAsync(
                            new ManualTransferControl(() => TransferSupervisor.Generation(context.SourceOwner)), ct, requireTrusted: true)).Root;
                        foreach (var s in batches)
                        {
                            try
                            {
                                var batch = await contactClientWithRecovery.LoadManifestAsync(s.BatchId, ct);
                                ThrowIfStaleBatchHistory(ct);
                                // The fetched manifest must match the summary's batch ID and
                                // manifest identity, name this participant as the sender, and hold
                                // as many slots as its declared item count; otherwise it is
                                // treated as a bad row.
                                if (batch.BatchId != s.BatchId
                                    || batch.Selection.SenderAccount != contactService.Participant
                                    || batch.ManifestIdentity != s.ManifestIdentity
                                    || batch.Slots.Count != batch.Selection.ItemCount)
                                    throw new InvalidDataException("Contact history binding mismatch.");
                                ManualContactBatchE2eClient.ValidateProjection(batch);
                                // The batch's admission must verify against the trusted root's
                                // public keys for this relay before the row is shown.
                                batch.Admission.Verify(root!.PublicKeySet(contactService.Relay));
                                var recipientUserId = batch.RecipientUserId;
                                // Converts the contact manifest into the recovery lookup shape, so
                                // both routes are built by the same presentation code.
                                var row = BatchSendPresentation.AccountHistoryRow(new ManualBatchRecoveryLookup(
                                    1, "found", batch.Selection.ClientBatchId, "contact-account", null, batch.BatchId,
                                    batch.ManifestIdentity, batch.Selection.ItemCount, batch.CreatedAtUtc, null,
                                    batch.ExpiresAtUtc, null, batch.ManifestRevision, batch.Status,
                                    batch.Slots.Select(slot => new ManualBatchRecoverySlot(
                                        slot.SlotId, slot.SourceItemClientId, slot.Path, slot.MediaType, slot.DeclaredByteLength,
                                        slot.DeclaredSha256Base64, slot.State, slot.UserState, slot.AllowedActions,
                                        slot.AdmittedDevice, slot.HandoffExpiresAtUtc, slot.LeaseExpiresAtUtc,
                                        slot.StateText, slot.CurrentTransferId)).ToArray()), () => DeviceName, null);
                                row.BatchHistoryIdentity = $"contact-account:{batch.BatchId}";
                                // The counterpart fields are what
                                // RefreshContactBatchSentDisplayMetadata later uses to refresh
                                // names and emails.
                                row.CounterpartUserId = recipientUserId ?? string.Empty;
                                row.CounterpartEmail = LookupContactEmail(recipientUserId);
                                // This merge rule differs from the own route. An old row without a
                                // revision is always dropped. An incoming null revision makes the
                                // lifted comparison false, so old 2 against incoming null keeps
                                // the old row.
                                contactRows.RemoveAll(old =>
                                    old.BatchHistoryIdentity == row.BatchHistoryIdentity
                                    && (old.BatchManifestRevision is null
                                        || old.BatchManifestRevision < batch.ManifestRevision));
                                contactRows.Add(row);
                                // Same refusal check as the own route, with the key chosen from
                                // the recipient's side (sender: false).
                                if (recalledOwnBatchIds.Remove(batch.BatchId)
                                    && !batch.Slots.Any(slot => slot.State is "withdrawn" or "recalled" or "cancelled"))
                                {
                                    var refusedKey = WithdrawRefusalText.KeyForBatchSlotStates(
                                        batch.Slots.Select(slot => slot.State), sender: false);
                                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowToast(
                                        Loc.T("Send_Title"), Loc.T(refusedKey)));
                                }
                            }
                            catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsCurrentTransferSourceOwner(context.SourceOwner))
                            {
                                throw;
                            }
                            catch (Exception ex) when (IsBatchHistoryFailure(ex))
                            {
                                // A batch that fails here gets a placeholder row instead of a
                                // detailed one, and the route is marked Failed.
                                recalledOwnBatchIds.Remove(s.BatchId);
                                contactState = TransferSourceRefreshState.Failed;
                                var failedId = "account-batch:contact-account:" + s.BatchId;
                                // An existing row with this Id that already has children is kept,
                                // so earlier detail is not swapped for a placeholder.
                                if (contactRows.Any(existing => existing.Id == failedId && existing.Children.Count > 0))
                                    continue;
                                contactRows.RemoveAll(existing => existing.Id == failedId);
                                // Copied to a local so the localizing lambda below can read it.
                                var itemCount = s.OriginalItemCount;
                                contactRows.Add(new TransferViewModel
                                {
                                    Id = failedId,
                                    Direction = TransferDirection.Sent,
                                    CreatedAtUtc = DateTimeOffset.TryParse(s.CreatedAtUtc, out var created) ? created : default,
                                    BatchStatus = TransferActivityStatus.Unconfirmed,
                                    BatchHistoryIdentity = "contact-account:" + s.BatchId,
                                }.WithLocalizedText(row =>
                                {
                                    // The title is built from the summary's original item count,
                                    // because the manifest could not be read.
                                    row.FileName = Loc.TF("Send_BatchHistoryTitle", itemCount);
                                    row.DeviceName = Loc.T("Send_Contacts");
                                    row.BatchStatusText = Loc.T("Send_BatchHistoryUnavailable");
                                }));
                            }
                        }
                        foreach (var stale in recalledOwnBatchIds
                                     .Where(id => contactRows.All(row => row.BatchHistoryIdentity != "contact-account:" + id)))
                            Avalonia.Threading.Dispatcher.UIThread.Post(
                                () => ShowToast(Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_Gone")));
                        // Same role as the own route's flag: it protects this route's state from
                        // the cancellation paths.
                        contactPageRead = true;
                        // Same cursor rule as the own route.
                        if (page is not null && contactState == TransferSourceRefreshState.Succeeded)
                            nextContactCursor = page.NextCursor;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsCurrentTransferSourceOwner(context.SourceOwner))
                    {
                        throw;
                    }
                    catch (Exception ex) when (IsBatchHistoryFailure(ex))
                    {
                        // Same cursor-rejection rule as the own route, applied to the contact
                        // cursor.
                        contactState = BatchHistoryFailureState(ex);
                        contactCursorRejected = ex is InvalidDataException && nextContactCursor is not null;
                        DiagLog.Warn("BATCH-HISTORY", "contact-history-unavailable");
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || !IsCurrentTransferSourceOwner(context.SourceOwner))
        {
            // The cancellation is absorbed here, and the finally block still runs. A route that
            // has not read its page and is still Unknown or Loading becomes Failed, while a route
            // already read keeps its state.
            if (!ownPageRead && ownState is TransferSourceRefreshState.Unknown or TransferSourceRefreshState.Loading)
                ownState = TransferSourceRefreshState.Failed;
            if (!contactPageRead && contactState is TransferSourceRefreshState.Unknown or TransferSourceRefreshState.Loading)
                contactState = TransferSourceRefreshState.Failed;
        }
        catch (Exception ex) when (IsBatchHistoryFailure(ex))
        {
            // One mapped state is applied only to routes still Loading; Succeeded, Failed and
            // Disabled routes keep theirs.
            var state = BatchHistoryFailureState(ex);
            if (ownState == TransferSourceRefreshState.Loading) ownState = state;
            if (contactState == TransferSourceRefreshState.Loading) contactState = state;
            DiagLog.Warn("BATCH-HISTORY", "recovery-unavailable");
        }
        finally
        {
            // The commit is awaited on the UI thread, so the row sources and cursors change only
            // there.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A cancelled or overtaken refresh commits nothing: no rows, states or cursors.
                if (ct.IsCancellationRequested || !IsCurrentTransferSourceOwner(context.SourceOwner))
                {
                    if (!ownPageRead && ownState is TransferSourceRefreshState.Unknown or TransferSourceRefreshState.Loading)
                        ownState = TransferSourceRefreshState.Failed;
                    if (!contactPageRead && contactState is TransferSourceRefreshState.Unknown or TransferSourceRefreshState.Loading)
                        contactState = TransferSourceRefreshState.Failed;
                    return;
                }
                // Replace reports whether anything changed, and only changed routes lead to the
                // updates further down.
                var ownChanged = _ownBatchHistorySource.Replace(
                    context, ownGeneration, ownState, ownRows);
                var contactChanged = _contactBatchHistorySource.Replace(
                    context, contactGeneration, contactState, contactRows);
                var ownCursorChanged = _ownHistoryCursor != nextOwnCursor;
                var contactCursorChanged = _contactHistoryCursor != nextContactCursor;
                _ownHistoryCursor = nextOwnCursor;
                _contactHistoryCursor = nextContactCursor;
                // A moved cursor tells the supervisor to advance the display sequence and
                // republish the mounted view for this owner.
                if (ownCursorChanged || contactCursorChanged)
                {
                    TransferSupervisor.NotifyDisplaySequenceAdvanced(context.SourceOwner);
                    TransferSupervisor.PublishCurrentMounted(context.SourceOwner);
                }
                var recipientSendChanged = false;
                if (ownChanged)
                {
                    // The flag is OR-ed across both routes, so one credentials update below covers
                    // a change in either route.
                    recipientSendChanged |= _transferSourceSnapshot.SetSendSourceState(
                        context, TransferSendRecipientKind.None, ownState);
                    StoreServerBatchSendState("own-device", ownState);
                    PublishTransferProjection(context);
                }
                if (contactChanged)
                {
                    recipientSendChanged |= _transferSourceSnapshot.SetSendSourceState(
                        context, TransferSendRecipientKind.Contacts, contactState);
                    StoreServerBatchSendState("contact-account", contactState);
                    PublishTransferProjection(context);
                }
                // The source credentials are updated only when a route's send state changed and
                // the upload zone is visible.
                if (recipientSendChanged && UploadZone.IsVisible)
                    UpdateSourceCredentials();
                // A successful read clears that route's local "unavailable" marker.
                if (ownState == TransferSourceRefreshState.Succeeded)
                    ClearLocalUnavailable("recipient-drive");
                if (contactState == TransferSourceRefreshState.Succeeded)
                    ClearLocalUnavailable("external-account");
                // A rejected cursor is saved as an empty string for its route, while the other
                // route is passed null. This happens only for a server with an index of 0 or more,
                // and the save is not awaited.
                if ((ownCursorRejected || contactCursorRejected) && context.ServerIndex >= 0)
                    _ = PersistServerAsync(new UpdateServerRequest(context.ServerIndex, context.BaseUrl, context.Label,
                        context.RelayBaseUrl,
                        BatchHistoryCursor: ownCursorRejected ? "" : null,
                        ContactBatchHistoryCursor: contactCursorRejected ? "" : null));
            });
        }
    }

    /// <summary>
    /// Re-derives the shown name and email of loaded contact history rows from the current contact
    /// data, without refetching history.
    /// </summary>
    private void RefreshContactBatchSentDisplayMetadata()
    {
        // Returns early when any of the fields it reads is still null.
        if (_auth is null || ServerUrlTextBox is null || _contactBatchHistorySource is null) return;
        var context = CaptureTransferContext();
        var rows = _contactBatchHistorySource.RowsFor(context);
        if (rows.Count == 0) return;
        // Display-only refresh: identity fields of the rows are left untouched.
        var changed = false;
        foreach (var row in rows)
        {
            // Rows with no counterpart, such as placeholder rows, are skipped.
            if (string.IsNullOrWhiteSpace(row.CounterpartUserId)) continue;
            var nickname = LookupContactNickname(row.CounterpartUserId);
            var email = LookupContactEmail(row.CounterpartUserId);
            // A blank nickname keeps the current DeviceName, so a row never loses its label.
            var display = string.IsNullOrWhiteSpace(nickname) ? row.DeviceName : nickname;
            if (display == row.DeviceName && email == row.CounterpartEmail) continue;
            row.DeviceName = display;
            row.CounterpartEmail = email;
            changed = true;
        }
        // The projection is published only when at least one row actually changed.
        if (changed) PublishTransferProjection(context);
    }

    /// <summary>
    /// Reports whether this context has a queued recall still within HistoryRecallPatience. As a
    /// side effect it removes entries for other contexts and expired entries, and shows a failure
    /// toast only for expired entries of this context.
    /// </summary>
    private bool HasFreshHistoryRecall(TransferOperationContext context)
    {
        var fresh = false;
        // Iterates a snapshot so entries can be removed during the loop. TryRemove succeeding
        // means the failure toast is shown only by the caller that removed the entry.
        foreach (var pair in _pendingHistoryRecalls.ToArray())
        {
            var key = pair.Key;
            var queuedAt = pair.Value;
            if (key.Context != context || DateTimeOffset.UtcNow - queuedAt > HistoryRecallPatience)
            {
                if (_pendingHistoryRecalls.TryRemove(key, out _) && key.Context == context)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowToast(
                        Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_Failed")));
            }
            else fresh = true;
        }
        return fresh;
    }

    /// <summary>
    /// Sends every queued recall for one route and context, and returns the batch IDs the relay
    /// accepted. The caller uses these IDs to judge refusals and "gone" batches against the page it
    /// reads next.
    /// </summary>
    private async Task<HashSet<string>> RecallPendingHistoryBatchesAsync(
        TransferOperationContext context, string route, OwnBatchTransferClient client, CancellationToken ct)
    {
        var recalled = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in _pendingHistoryRecalls.ToArray())
        {
            var (key, queuedAt) = pair;
            // Keys are the route prefix plus the batch ID. For example, "own-device:abc" with
            // prefix "own-device:" gives batchId "abc".
            if (key.Context != context || !key.Id.StartsWith(route, StringComparison.Ordinal)) continue;
            // Removing the entry first claims it, so two overlapping refreshes do not send the
            // same recall.
            if (!_pendingHistoryRecalls.TryRemove(key, out _)) continue;
            var batchId = key.Id[route.Length..];
            try
            {
                await client.RecallRemoteAsync(batchId, null, ct);
                recalled.Add(batchId);
                // The log keeps only the first 8 characters of the ID, or fewer if the ID is
                // shorter.
                DiagLog.Ok("BATCH-SEND", "history-recall route=" + route.TrimEnd(':')
                    + " batch=" + batchId[..Math.Min(8, batchId.Length)]);
            }
            catch (OperationCanceledException)
            {
                // A cancelled recall is re-queued with its original time, so its patience window
                // is not reset, and then cancellation continues up.
                _pendingHistoryRecalls.TryAdd(key, queuedAt);
                throw;
            }
            catch (ManualTransferE2eHttpException ex) when (
                ex.Status is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict)
            {
                // Not found or conflict means the batch already ended. The entry is not re-queued
                // and the ID is not counted as recalled.
                DiagLog.Step("BATCH-SEND", "history-recall-already-ended");
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowToast(
                    Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_AlreadyEnded")));
            }
            catch (Exception ex) when (IsBatchHistoryFailure(ex))
            {
                // Other accepted failures show a toast and are not re-queued, so each queued
                // recall is attempted only once here.
                DiagLog.Notice("BATCH-SEND", "history-recall-failed " + ex.GetType().Name,
                    "batch-send-history-recall-failed", ex.GetType().Name);
                Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowToast(
                    Loc.T("Send_Title"), Loc.T("Transfers_Withdraw_Failed")));
            }
        }
        return recalled;
    }

    /// <summary>
    /// Prunes expired recalls for the current context, then starts recovery with a history refresh
    /// without awaiting it. The immediate-recall and observe-now flags are set only when a fresh
    /// recall is pending.
    /// </summary>
    private void ObserveBatchSendsNow()
    {
        var immediateRecall = HasFreshHistoryRecall(CaptureTransferContext());
        _ = RecoverBatchSendsAsync(immediateRecall, refreshHistory: true, observeNow: immediateRecall);
    }
}
