/*
 * Refreshes the window's three transfer lists (sent manual transfers, clipboard transfers and
 * share links) as one generation-stamped pass tied to the current transfer owner. Each source is
 * first marked Loading, then loaded and committed in turn, and the projection is republished after
 * each step. Await points are followed by checks that the generation and owner are still current,
 * so a newer refresh or owner change makes the older pass stop without writing. A shared
 * cancellation budget bounds the fetches. Failures are routed by whether they map to a poll
 * refusal, and any source still Loading is closed out.
 */
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Win32;
using QRCoder;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Sentry;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.NetworkInformation;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.DeviceIdentity;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Sync;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The explicitRefresh argument is not read in this body; the pass runs the same way whichever
    /// value is passed.
    /// </summary>
    private async Task RefreshTransfersAsync(bool explicitRefresh = false)
    {
        var generation = BeginTransfersRefresh();
        var transferContext = EnsureTransferSourceOwner();
        _transferFetchPassBegun = true;
        // One budget token is shared by the manual and clipboard fetches, so they draw on the same
        // time limit rather than getting one each. The bearer providers are built with
        // CancellationToken.None instead, so the budget does not cancel them.
        using var passBudget = new CancellationTokenSource(TransfersPassBudgetForQa);
        // Each Begin call yields a request handle that is later passed back to
        // CommitTransferSource for the same source, in the same owner context.
        var manualRequest = _manualTransferSource.Begin(transferContext);
        var clipboardRequest = _clipboardTransferSource.Begin(transferContext);
        var shareLinkRequest = _shareLinkSource.Begin(transferContext);
        // The record copy marks all three sources Loading before the first publish, so the UI
        // shows every list as refreshing at once.
        _lastFetchedTransferSources = _lastFetchedTransferSources with
        {
            Manual = TransferSourceRefreshState.Loading,
            Clipboard = TransferSourceRefreshState.Loading,
            ShareLinks = TransferSourceRefreshState.Loading,
        };
        PublishTransferProjection(transferContext);

        try
        {
            if (!IsCurrentTransfersRefresh(generation) || !IsCurrentTransferContext(transferContext))
            {
                return;
            }

            // Whitespace is trimmed first, then every trailing slash, so " x// " reaches the
            // resolver as "x".
            var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(
                (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
            var (accessTokenProvider, _, _) = CreateManualTransferBearerProviders(
                serverUrl,
                CancellationToken.None,
                includeMutationBearer: true,
                sessionLifetimeToken: CancellationToken.None);

            // The token provider is only awaited for an absolute URL. Otherwise the token stays
            // null, which sends the pass down the Unauthenticated path below.
            var accessToken = Uri.TryCreate(serverUrl, UriKind.Absolute, out _)
                ? await accessTokenProvider().ConfigureAwait(true)
                : null;
            // Any one missing piece commits all three sources as Unauthenticated and ends the pass
            // before any list is fetched.
            if (string.IsNullOrWhiteSpace(serverUrl)
                || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _)
                || string.IsNullOrWhiteSpace(accessToken)
                || string.IsNullOrWhiteSpace(_deviceId))
            {
                CommitTransferSource<TransferViewModel>(
                    _manualTransferSource,
                    manualRequest,
                    TransferSourceRefreshState.Unauthenticated);
                CommitTransferSource<TransferViewModel>(
                    _clipboardTransferSource,
                    clipboardRequest,
                    TransferSourceRefreshState.Unauthenticated);
                CommitTransferSource<ShareLinkSummary>(
                    _shareLinkSource,
                    shareLinkRequest,
                    TransferSourceRefreshState.Unauthenticated);
                PublishTransferProjection(transferContext);
                return;
            }

            // The scope is captured before the awaited fetch so the comparison below can tell
            // whether it changed while the fetch was running.
            var receiptScope = DeliveryReceiptScope();
            var sentRelayRows = new List<(DateTimeOffset CreatedUtc, TransferViewModel Row)>();
            var sentTransferRows = new List<ManualTransferDto>();
            // The loader fills two lists: rows with their creation times for display, and the raw
            // page of DTOs for the local history store.
            var manualState = await LoadManualTransfersAsync(
                    () => ManualTransfersGetAsync(serverUrl, accessTokenProvider, passBudget.Token),
                    isIncoming: false,
                    loaded: sentRelayRows,
                    page: sentTransferRows)
                .ConfigureAwait(true);
            // Rows are passed only when the state is Loaded, otherwise null. The returned flag
            // records whether the commit was accepted.
            var committedManual = CommitTransferSource(
                _manualTransferSource,
                manualRequest,
                manualState,
                manualState == TransferSourceRefreshState.Loaded
                    ? sentRelayRows.Select(row => row.Row)
                    : null);
            // Local sent history is replaced only when the commit went through and the load
            // succeeded. A rejected or failed pass therefore leaves the stored history as it was.
            if (committedManual && manualState == TransferSourceRefreshState.Loaded)
            {
                SentHistoryLocalStore.ReplaceForOwner(transferContext, sentTransferRows);
            }
            // If the receipt scope changed during the fetch, pending-sent tracking is skipped, so
            // rows loaded under the old scope are not filed under the new one.
            if (manualState == TransferSourceRefreshState.Loaded
                && string.Equals(
                    receiptScope,
                    DeliveryReceiptScope(),
                    StringComparison.Ordinal))
            {
                _outstandingDeliveryReceipts.TrackPendingSent(
                    receiptScope,
                    OwnDevicePendingSentRows(sentRelayRows.Select(row => row.Row)),
                    _pendingDeliveryReceiptId);
            }
            PublishTransferProjection(transferContext);
            var clipboardRows = new List<(DateTimeOffset CreatedUtc, TransferViewModel Row)>();
            var clipboardState = await LoadClipboardTransfersAsync(
                    () => ClipboardTransfersGetAsync(
                        serverUrl,
                        accessTokenProvider,
                        passBudget.Token),
                    clipboardRows)
                .ConfigureAwait(true);
            CommitTransferSource(
                _clipboardTransferSource,
                clipboardRequest,
                clipboardState,
                clipboardState == TransferSourceRefreshState.Loaded
                    ? clipboardRows.Select(row => row.Row)
                    : null);
            PublishTransferProjection(transferContext);
            if (!IsCurrentTransfersRefresh(generation) || !IsCurrentTransferContext(transferContext))
            {
                return;
            }

            // Transfer rows are not updated here (updateTransferRows is false) because the
            // projection publish below covers them. The share-link request handle from the start
            // of the pass is passed in so this refresh commits against it.
            var shareLinksResult = await RefreshShareLinksAsync(
                    generation,
                    updateTransferRows: false,
                    sourceRequest: shareLinkRequest)
                .ConfigureAwait(true);
            // A Superseded share-link result means a newer request took over that source, so this
            // pass stops before publishing.
            if (!IsCurrentTransfersRefresh(generation)
                || shareLinksResult.State == TransferSourceRefreshState.Superseded
                || !IsCurrentTransferContext(transferContext))
            {
                return;
            }

            PublishTransferProjection(transferContext);
            ObserveVisibleTransferAttention();
        }
        catch (Exception ex)
        {
            // A fault in a pass that is no longer current is dropped without logging or
            // committing, leaving the newer pass's state untouched.
            if (IsCurrentTransfersRefresh(generation) && IsCurrentTransferContext(transferContext))
            {
                // When the exception maps to a refusal, the manual source's terminal state comes
                // from the refusal report instead of Failed. Logging and telemetry happen only for
                // faults that do not map to a refusal.
                var refusal = ManualTransferPollRefusal.FromException(ex);
                var terminalState = TransferSourceRefreshState.Failed;
                if (refusal is not null)
                {
                    terminalState = ReportManualPollRefusal(
                        transferContext,
                        ManualTransferPollSource.Sent,
                        refusal);
                }
                else
                {
                    LogRefreshFailure(TransfersRoute, ex);
                }
                if (refusal is null)
                {
                    Telemetry.CaptureNotice(
                        $"transfers refresh faulted: {ex.GetType().Name}: {ex.Message}",
                        "launcher",
                        "transfers-refresh-faulted");
                }
                // Only sources still Loading in this context are committed, so results that were
                // already committed earlier in the pass are kept. Clipboard and share links are
                // always marked Failed here, whatever the refusal was.
                if (_manualTransferSource.StateFor(transferContext)
                    == TransferSourceRefreshState.Loading)
                {
                    CommitTransferSource<TransferViewModel>(
                        _manualTransferSource,
                        manualRequest,
                        terminalState);
                }

                if (_clipboardTransferSource.StateFor(transferContext)
                    == TransferSourceRefreshState.Loading)
                {
                    CommitTransferSource<TransferViewModel>(
                        _clipboardTransferSource,
                        clipboardRequest,
                        TransferSourceRefreshState.Failed);
                }

                if (_shareLinkSource.StateFor(transferContext)
                    == TransferSourceRefreshState.Loading)
                {
                    CommitTransferSource<ShareLinkSummary>(
                        _shareLinkSource,
                        shareLinkRequest,
                        TransferSourceRefreshState.Failed);
                }

                PublishTransferProjection(transferContext);
            }
        }
    }
}
