using Sentry;
using System.Threading.Channels;
using System;
using System.IO.Compression;
using System.Net.Http;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using QRCoder;
using System.Net.Sockets;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using SkiaSharp;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Re-reads the account's /share-links AND drives the topbar ring refresh.
    ///
    /// Returns the refresh state together with the rows the source holds for
    /// the current context; a 401 is a credential outcome, not a transport
    /// fault.
    /// </summary>
    /// <param name="updateTransferRows">
    /// true (the default): after the list is read, publish the merged
    /// Transfers projection for the owning context.
    /// </param>
    /// <param name="skipRelayUsageRefresh">The caller refreshed relay usage itself.</param>
    /// <param name="sourceRequest">
    /// An explicit source request minted by the caller at its own trigger.
    /// Omitted → the request is minted here. Either way a commit only
    /// lands if that request is still current; a superseded refresh returns
    /// a non-success state and publishes nothing.
    /// </param>
    private async Task<ShareLinkRefreshResult> RefreshShareLinksAsync(
        long? expectedGeneration = null,
        bool updateTransferRows = true,
        TransferSourceRequest? sourceRequest = null,
        bool manageAfterRevoke = false,
        bool skipRelayUsageRefresh = false)
    {
        var context = EnsureTransferSourceOwner();
        bool StillCurrent() => expectedGeneration is null
            || _transfersRefreshEpoch == expectedGeneration.Value;
        // A caller may pass the request it minted at its own entry action;
        // otherwise it is minted here, before the gate wait.
        var request = sourceRequest ?? _shareLinkSource.Begin(context);
        // The gate lets one refresh run at a time. The request is minted before the wait, so a
        // newer caller's Begin supersedes a refresh that is still waiting, and that refresh then
        // bails out at the checks below.
        await _shareLinksRefreshGate.WaitAsync();
        try
        {
            // A null expectedGeneration skips the epoch check, so only the transfer context can
            // supersede such a call.
            if (!StillCurrent() || !IsCurrentTransferContext(context))
            {
                return ShareLinkRefreshResult.Superseded;
            }
            // Checked after the gate because the epoch and the source request are separate guards.
            // A request can lose to a newer Begin while the epoch stays the same.
            if (!_shareLinkSource.IsCurrent(request, CaptureTransferContext()))
            {
                // A refresh superseded us while we were waiting on the gate —
                // its result owns the converged page.
                return ShareLinkRefreshResult.Superseded;
            }

            // Trimming the trailing slash keeps the appended "/share-links" path from doubling the
            // slash.
            var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                // No server pinned — nothing to list. A confirmed absence
                // (this supersedes an earlier transient read).
                var absent = TransferSourceRefreshState.Unauthenticated;
                // Commit before publishing, so the projection reads the confirmed Unauthenticated
                // state.
                CommitTransferSource(_shareLinkSource, request, absent);
                if (updateTransferRows) PublishTransferProjection(context);
                return new ShareLinkRefreshResult(absent, _shareLinkSource.RowsFor(context));
            }

            var bearerToken = await ResolveAccountBearerAsync(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                var noBearer = TransferSourceRefreshState.Unauthenticated;
                CommitTransferSource(_shareLinkSource, request, noBearer);
                if (updateTransferRows) PublishTransferProjection(context);
                return new ShareLinkRefreshResult(noBearer, _shareLinkSource.RowsFor(context));
            }

            // The 10-second timeout covers both the list request and the owner-copy fetches that
            // share this client.
            using var http = BuildAccountBearerClient(bearerToken, TimeSpan.FromSeconds(10), serverUrl);
            // The server returns at most 100 links per refresh, and the device id is escaped for
            // the query string.
            var url = serverUrl + "/share-links?deviceId=" + Uri.EscapeDataString(_deviceId) + "&limit=100";
            using var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
            {
                // Only the status code is logged, not the response body.
                AppendLog($"[sharelink] list HTTP {(int)resp.StatusCode}");
                // 401 is a credential outcome — it must reach the caller.
                var outcome = ClassifyTransferResponse(resp.StatusCode);
                CommitTransferSource(_shareLinkSource, request, outcome);
                if (updateTransferRows) PublishTransferProjection(context);
                return new ShareLinkRefreshResult(outcome, _shareLinkSource.RowsFor(context));
            }

            var read = await TransferSourceReader.ReadAsync<ShareLinksResponse>(
                resp,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (read.State != TransferSourceRefreshState.Succeeded)
            {
                // Malformed or capped payload = transport fault; never a
                // fake empty list.
                CommitTransferSource(_shareLinkSource, request, read.State);
                if (updateTransferRows) PublishTransferProjection(context);
                return new ShareLinkRefreshResult(read.State, _shareLinkSource.RowsFor(context));
            }
            var links = read.Payload?.Links;
            // A null Payload with a Succeeded read falls through to an empty list. A present
            // payload whose Links is missing or fails validation is committed as Failed, never as
            // empty.
            if (read.Payload is not null
                && (links is null || !TransferSourcePayloadValidator.IsValidShareLinks(links)))
            {
                // A payload without a valid link list is a fault, never an
                // empty list.
                CommitTransferSource(_shareLinkSource, request, TransferSourceRefreshState.Failed);
                if (updateTransferRows) PublishTransferProjection(context);
                return new ShareLinkRefreshResult(TransferSourceRefreshState.Failed, _shareLinkSource.RowsFor(context));
            }
            // Links can only be null here when the payload itself was null.
            links ??= Array.Empty<ShareLinkSummary>();
            var ownerCopyMisses = new Dictionary<string, ShareLinkOwnerCopyMiss>(StringComparer.Ordinal);
            // Owner copies are resolved only with an account id. Without one, the server links
            // pass through with no local content.
            if (!string.IsNullOrWhiteSpace(context.AccountId))
            {
                // Best-effort local rehydration only: any fetch/parse/unseal/
                // decrypt failure leaves that row without local content.
                links = await ShareLinkOwnerCopySync.ResolveAsync(
                    http,
                    serverUrl,
                    context.AccountId,
                    links,
                    read.Payload?.OwnerCopies,
                    ShareLinkLocalStore.TryGet,
                    context.TryReadFreshAccountKeyState,
                    HasOwnAppOpenContext,
                    MacOwnKeyCustody.IsCurrentProcessCustody,
                    default,
                    ownerCopyMisses);
            }
            // One timestamp for every row keeps IsExpired consistent across the page. An expiry
            // equal to now counts as expired.
            var now = DateTimeOffset.UtcNow;
            // Built before the staleness check below. When the refresh is superseded, this list is
            // simply discarded.
            var summaries = links.Select(s => new ShareLinkSummaryViewModel
            {
                Id = s.Id,
                OriginalFileName = s.OriginalFileName ?? string.Empty,
                // The link with its key, as the Transfers row has it (the relay's Url lacks the key).
                Url = ResolveShareLinkLocalContent(s, ShareLinkLocalStore.TryGet, MacOwnKeyCustody.IsCurrentProcessCustody)?.Url ?? s.Url,
                SizeBytes = s.SizeBytes,
                HasPrivacySecret = s.HasPrivacySecret is true,
                CreatedAt = s.CreatedAtUtc.ToString("O"),
                ExpiresAt = s.ExpiresAtUtc.ToString("O"),
                Downloads = s.DownloadCount,
                DownloadLimit = s.MaxDownloads,
                RecipientEmail = s.RecipientEmail,
                NoteText = s.NoteText,
                IsRevoked = s.RevokedAtUtc is not null,
                IsExpired = s.ExpiresAtUtc <= now,
                OwnAppOpenContext = HasOwnAppOpenContext(s),
            }).ToList();

            // A lifecycle change that landed while the list READ was still in
            // flight must not let this now-stale page win.
            if (!StillCurrent()
                || !IsCurrentTransferContext(context)
                || !_shareLinkSource.IsCurrent(request, CaptureTransferContext()))
            {
                return ShareLinkRefreshResult.Superseded;
            }

            // A refresh that lost its source request publishes nothing.
            if (!CommitTransferSource(
                    _shareLinkSource,
                    request,
                    TransferSourceRefreshState.Succeeded,
                    links))
            {
                return ShareLinkRefreshResult.Superseded;
            }

            // Log the list counts only when they change.
            var ownAppSendable = MacOwnKeyCustody.IsCurrentProcessCustody();
            var shareLinkListCounts =
                $"total={links.Count} " +
                $"revoked={links.Count(static l => l.RevokedAtUtc is not null)} " +
                $"named={links.Count(static l => !string.IsNullOrWhiteSpace(l.RecipientEmail))}";
            var coherenceCounts = ShareLinkUrlDiagnostics.Describe(
                links, read.Payload?.OwnerCopies, now, ownAppSendable, ownerCopyMisses);
            var shareLinkDiagnosticState = shareLinkListCounts + coherenceCounts;
            // Ordinal comparison against the last logged state. Repeated identical refreshes log
            // nothing, and a change in either the list counts or the coherence counts logs once.
            if (!string.Equals(shareLinkDiagnosticState, _lastShareLinkListCounts, StringComparison.Ordinal))
            {
                _lastShareLinkListCounts = shareLinkDiagnosticState;
                DiagLog.Step("SHARELINK", "list committed " + shareLinkDiagnosticState);
                ShareLinkUrlDiagnostics.ReportUnreadable(
                    links, read.Payload?.OwnerCopies, now, ownAppSendable, ownerCopyMisses);
            }

            // Only revoked links are forwarded here. Expired ones are not.
            foreach (var summary in summaries.Where(static s => s.IsRevoked))
            {
                ApplyConfirmedShareLinkUnavailable(summary.Id, summary.IsRevoked);
            }

            _manualSendView!.LoadShareLinks(summaries);

            // Link rows merge on top of the folder page in the Transfers list.
            if (updateTransferRows)
            {
                PublishTransferProjection(context);
            }
            // Awaited while the gate is still held, so the next refresh waits for relay usage too.
            // A success returns the resolved links, not RowsFor.
            if (!skipRelayUsageRefresh) await RefreshRelayUsageAsync();
            return new ShareLinkRefreshResult(TransferSourceRefreshState.Succeeded, links);
        }
        catch (Exception ex)
        {
            // A superseded task's failure must not publish over its
            // replacement.
            if (StillCurrent() && IsCurrentTransferContext(context))
            {
                LogRefreshFailure("share links", ex);
                CommitTransferSource(_shareLinkSource, request, TransferSourceRefreshState.Failed);
                if (updateTransferRows)
                {
                    PublishTransferProjection(context);
                }
            }
            // Every failure returns Failed, including a superseded one, with whatever rows the
            // source holds.
            return new ShareLinkRefreshResult(TransferSourceRefreshState.Failed, _shareLinkSource.RowsFor(context));
        }
        finally
        {
            // The wait sits outside the try, so Release only runs after the gate was actually
            // acquired, on every return path.
            _shareLinksRefreshGate.Release();
            // After a revoke from the send view, relay management opens on the refreshed list.
            if (manageAfterRevoke) Dispatcher.UIThread.Post(() => ManageRelayClicked(null, new Avalonia.Interactivity.RoutedEventArgs()));
        }
    }

    /// <summary>
    /// Pure Share Link rows for the "Transfers" list, from the shared
    /// <see cref="RefreshShareLinksAsync"/> data. Rows carry a
    /// <see cref="TransferContentKind.Link"/> marker so upload-progress and
    /// folder-scoped row removals can never mistake them for a file or a
    /// folder transfer. Only the bounded display fields cross into the row.
    /// </summary>
    internal static IReadOnlyList<TransferViewModel> BuildShareLinkTransferRows(
        IEnumerable<ShareLinkSummary> links,
        string publicLinkLabel)
    {
        // Revoked takes precedence over expired. An expiry equal to UtcNow already counts as
        // expired. The "share-link:" id prefix is what ReplaceShareLinkTransfers and hydration key
        // on.
        return links
            .OrderByDescending(static link => link.CreatedAtUtc)
            .Select(link => new TransferViewModel
            {
                Id = "share-link:" + link.Id,
                Direction = TransferDirection.Sent,
                ContentKind = TransferContentKind.Link,
                FileName = link.OriginalFileName,
                DeviceName = string.IsNullOrWhiteSpace(link.RecipientEmail)
                    ? publicLinkLabel
                    : link.RecipientEmail!,
                IsPublicLinkAudience = string.IsNullOrWhiteSpace(link.RecipientEmail),
                SizeText = LauncherHelpers.FormatSize(link.SizeBytes),
                SizeBytes = link.SizeBytes,
                TimeAgo = LauncherHelpers.FormatTimeAgo(link.CreatedAtUtc),
                CreatedAtUtc = link.CreatedAtUtc,
                LinkId = link.Id,
                Status = link.RevokedAtUtc is not null
                    ? "revoked"
                    : link.ExpiresAtUtc <= DateTimeOffset.UtcNow ? "expired" : "active",
                ExpiresAtUtc = link.ExpiresAtUtc.ToString("O"),
                DownloadCount = link.DownloadCount,
                MaxDownloads = link.MaxDownloads,
                NoteText = link.NoteText,
            })
            .ToList();
    }

    /// <summary>
    /// Instance-bound hydration entry for the production account-transfer
    /// path — supplies the local store reader and the custody predicate.
    /// </summary>
    private IReadOnlyList<TransferViewModel> HydrateShareLinkTransferRows(
        IEnumerable<ShareLinkSummary> links)
    {
        return HydrateShareLinkTransferRows(
            links,
            Loc.T("Main_ShareLinkPublic"),
            ShareLinkLocalStore.TryGet,
            MacOwnKeyCustody.IsCurrentProcessCustody);
    }

    /// <summary>
    /// Chooses the row's only offline local-content authority. An owner-wrapped
    /// server OwnerCopy is accepted even when no device-scoped entry exists;
    /// otherwise the local store may still supply the tuple. Nothing is
    /// returned unless secrets may be read both before and after the lookup.
    /// </summary>
    internal static ShareLinkLocalContent? ResolveShareLinkLocalContent(
        ShareLinkSummary link,
        Func<string, ShareLinkLocalStore.Entry?> readLocal,
        Func<bool> canReadSecrets)
    {
        // This first check keeps the local store from being touched at all when secrets are not
        // readable.
        if (!canReadSecrets())
        {
            return null;
        }
        // OwnerCopy wins outright. The device-local store is read only when the server sent no
        // owner copy.
        var localEntry = link.OwnerCopy is null
            ? readLocal(link.Id)
            : null;
        var content = link.OwnerCopy ?? (localEntry is null
            ? null
            : new ShareLinkLocalContent(
                localEntry.Url,
                localEntry.SourcePath,
                localEntry.OriginalFileName,
                localEntry.PlainSizeBytes));
        // Custody can change while readLocal runs. Content read across such a change is dropped
        // rather than returned.
        if (!canReadSecrets())
        {
            return null;
        }
        return content;
    }

    /// <summary>
    /// Pure, testable core of <see cref="HydrateShareLinkTransferRows(IEnumerable{ShareLinkSummary})"/>:
    /// decorates the bounded visible rows with this device's local content
    /// when it is available. A link shared from another device carries no
    /// local copy and the row stays in its bounded link projection. Both
    /// seams are injected so tests drive the hydration without an encrypted
    /// store or the machine's current custody state.
    /// </summary>
    internal static IReadOnlyList<TransferViewModel> HydrateShareLinkTransferRows(
        IEnumerable<ShareLinkSummary> links,
        string publicLinkLabel,
        Func<string, ShareLinkLocalStore.Entry?> readLocal,
        Func<bool> canReadSecrets)
    {
        var ownLinks = links.ToArray();
        // O(1) lookup overlay instead of a per-row search over the links.
        var byLinkId = ownLinks.ToDictionary(static link => link.Id, StringComparer.Ordinal);
        var rows = BuildShareLinkTransferRows(ownLinks, publicLinkLabel);
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            // rows were built from the links only, so the id prefix is
            // exactly "share-link:"; the lookup stays an overlay.
            var linkId = rows[i].Id["share-link:".Length..];
            var local = ResolveShareLinkLocalContent(
                byLinkId[linkId], readLocal, canReadSecrets);
            // Every row is overwritten, so a row with no local content ends with a null LocalPath
            // and a null LinkUrl.
            rows[i].LocalPath = ResolveExistingLocalPath(local?.SourcePath);
            rows[i].LinkUrl = local?.Url;
            // The local name and size override the server values only when present. Otherwise the
            // server projection stays.
            if (!string.IsNullOrEmpty(local?.OriginalFileName))
            {
                rows[i].FileName = local.OriginalFileName;
            }
            if (local?.PlainSizeBytes is { } localSize)
            {
                rows[i].SizeBytes = localSize;
                rows[i].SizeText = LauncherHelpers.FormatSize(localSize);
            }
        }
        return rows;
    }

    /// <summary>
    /// Replaces only the Share Link rows, newest first, leaving the folder
    /// rows in place.
    /// </summary>
    private void ReplaceShareLinkTransfers(IEnumerable<ShareLinkSummary> links, long generation)
    {
        // A stale generation leaves the list untouched.
        if (!IsCurrentTransfersRefresh(generation))
        {
            return;
        }
        // Walking backwards keeps RemoveAt from skipping the element that shifts into the removed
        // slot.
        for (var i = _transferViewModels.Count - 1; i >= 0; i--)
        {
            if (_transferViewModels[i].Id.StartsWith("share-link:", StringComparison.Ordinal))
            {
                _transferViewModels.RemoveAt(i);
            }
        }
        // Reverse so the newest lands first after repeated insert-at-0.
        foreach (var row in this.HydrateShareLinkTransferRows(links).Reverse())
        {
            // Hydrated rows arrive newest first, for example C, B, A. Reversed to A, B, C and each
            // inserted at 0, they end as C, B, A, above the folder rows.
            _transferViewModels.Insert(0, row);
        }
        // The row set changed, so reload the list.
        _transfersView!.LoadTransfers(_transferViewModels);
    }

    private async void OnSendViewCopyShareLink(object? sender, ShareLinkSummaryViewModel vm)
    {
        if (string.IsNullOrWhiteSpace(vm.Url))
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T("Main_LinkUrlUnavailable"));
            return;
        }
        var ok = await ClipboardCopy.TrySetTextAsync(TopLevel.GetTopLevel(this)?.Clipboard, vm.Url);
        ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T(ok ? "Main_LinkCopiedToClipboard" : "Main_CopyFailed"));
    }

    /// <summary>
    /// "Transfers" row action — copies the share-link URL the row was
    /// hydrated with.
    /// </summary>
    private async void OnTransfersCopyLink(object? sender, TransferViewModel row)
    {
        if (string.IsNullOrWhiteSpace(row.LinkUrl))
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T("Main_LinkUrlUnavailable"));
            return;
        }
        var ok = await ClipboardCopy.TrySetTextAsync(TopLevel.GetTopLevel(this)?.Clipboard, row.LinkUrl);
        ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T(ok ? "Main_LinkCopiedToClipboard" : "Main_CopyFailed"));
    }

    /// <summary>
    /// "Transfers" row action — revokes the share link through the same
    /// coordinator the Manual Send card uses, then refreshes the share
    /// links and the relay usage.
    /// </summary>
    private async void OnTransfersRevokeLink(object? sender, TransferViewModel row)
    {
        if (string.IsNullOrWhiteSpace(row.LinkId))
        {
            return;
        }
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return;
        }
        var linkId = row.LinkId;
        var context = CaptureTransferContext();
        // The context is captured before the confirmation dialog, so a profile switch while the
        // dialog is open aborts the revoke.
        if (!await ConfirmShareLinkRevokeAsync(row.FileName)
            || _isClosing
            || !IsCurrentTransferContext(context))
        {
            return;
        }
        try
        {
            var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            var bearerToken = await ResolveAccountBearerAsync(apiBase);
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                return;
            }
            var outcome = await _shareLinkCoordinator!.RevokeAsync(serverUrl, linkId, bearerToken);
            if (_isClosing || !IsCurrentTransferContext(context) || outcome.LifecycleEnded)
            {
                return; // the window closed or the profile changed mid-revoke
            }
            if (outcome.NoSession)
            {
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.T("Main_SignInToRevoke"));
                return;
            }
            if (!outcome.Ok)
            {
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeFailedHttp", (int)outcome.Status));
                return;
            }
            // A row with no size counts as 0 bytes against the relay card.
            ApplyShareLinkRevokedToRelayCard(row.SizeBytes ?? 0);
            ApplyConfirmedShareLinkRevocation(linkId);
            AppendUserLog($"[sharelink] revoked id={linkId} (transfers screen)");
            // The local revocation is applied first, then the list is re-read from the server.
            await RefreshShareLinksAsync();
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHARELINK", "revoke", "exception", ex);
            if (!_isClosing && IsCurrentTransferContext(context))
            {
                ShowToast(Loc.T("Main_ToastTitle_Relay"),
                    Loc.TF("Main_RevokeError", SendFailureText.PlainCause(ex)));
            }
        }
    }

    private async void OnTransfersCopyClipboardAgain(object? sender, TransferViewModel row)
    {
        await CopyTransferClipboardHistoryAsync(row);
    }

    internal async Task CopyTransferClipboardHistoryAsync(TransferViewModel row)
    {
        if (_isClosing || row.HistorySource is not { } historySource)
        {
            return;
        }
        var actionToken = row.ClipboardHistoryActionToken;
        // A row whose action was already cancelled does nothing.
        if (actionToken.IsCancellationRequested)
        {
            return;
        }
        var context = CaptureTransferContext();
        // Own events end with the folder E2E lifecycle and contact offers end with the account
        // lifecycle. Either one, or the row's own token, cancels the copy.
        using var actionSource = CancellationTokenSource.CreateLinkedTokenSource(
            actionToken,
            historySource is ClipboardHistorySource.OwnEvent
                ? CaptureFolderE2eLifecycleToken()
                : _auth.CaptureAccountLifecycleToken());
        bool StillCurrent() => IsCurrentTransferContext(context);
        try
        {
            if (!StillCurrent())
            {
                return;
            }

            var result = historySource switch
            {
                ClipboardHistorySource.OwnEvent ownEvent =>
                    await _clipboardSync.CopyHistoryEventAsync(
                        ownEvent.EventId,
                        actionSource.Token,
                        CaptureFolderE2eLifecycleToken()),
                // Only the accepted offer's own content is eligible.
                ClipboardHistorySource.AcceptedContact accepted =>
                    await CopyContactClipboardHistoryAsync(
                        context,
                        accepted.Record,
                        StillCurrent,
                        actionSource.Token),
                _ => ClipboardHistoryActionResult.Failure("content_unavailable")
            };
            // A context change during the copy suppresses the toast.
            if (!StillCurrent() || (!result.Succeeded && !StillCurrent()))
            {
                return;
            }
            ShowToast(
                Loc.T("Shell_NavTransfers"),
                Loc.T(result.Succeeded
                    ? result.WasPlainTextFallback
                        ? "Clipboard_PastedPlainTextFallback"
                        : "Transfers_CopyAgain_Success"
                    : "Transfers_CopyAgain_Failed"));
        }
        catch (ContactClipboardWindowInactiveException)
        {
            // Failures after a context change are swallowed without a toast or telemetry.
            if (!StillCurrent())
            {
                return;
            }
            ShowToast(Loc.T("Shell_NavTransfers"), Loc.T("Transfers_CopyAgain_WindowInactive"));
        }
        catch (Exception ex)
        {
            if (!StillCurrent())
            {
                return;
            }
            Telemetry.CaptureError(
                "Copying one selected Clipboard history item failed.",
                ex);
            ShowToast(Loc.T("Shell_NavTransfers"), Loc.T("Transfers_CopyAgain_Failed"));
        }
        finally
        {
            actionSource.Dispose();
        }
    }

    private async void OnTransfersDeleteClipboard(object? sender, TransferViewModel row)
    {
        if (row.HistorySource is not { } historySource)
        {
            return;
        }
        // Accepted-contact rows only lose their local content, and that path always asks for
        // confirmation.
        var localContentOnly = historySource is ClipboardHistorySource.AcceptedContact;
        var context = CaptureTransferContext();
        // The row must still be in the current list, and the projection owner must match the
        // captured context.
        if (!ClipboardHistoryDeletion.CanDeleteRow(
                _transferProjectionOwner,
                context,
                _transferViewModels.Contains(row)))
        {
            return;
        }
        // The delete is cancelled by the account lifecycle ending or by the row's own action
        // token.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            _auth.CaptureAccountLifecycleToken(),
            row.ClipboardHistoryActionToken);
        bool StillCurrent() => IsCurrentTransferContext(context);
        void CancelOnContextChange(object? sender, Avalonia.Controls.TextChangingEventArgs e)
        {
            if (!StillCurrent() && !lifetime.IsCancellationRequested)
            {
                lifetime.Cancel();
            }
        }
        // Editing the server URL changes the transfer context. This handler cancels an in-flight
        // delete as soon as that happens.
        ServerUrlTextBox.TextChanging += CancelOnContextChange;
        try
        {
            try
            {
                if (!StillCurrent())
                {
                    return;
                }
                var outcome = await _clipboardHistoryDeletion.DeleteAsync(
                    historySource.ActionKey,
                    localContentOnly ||
                    ClipboardHistoryDeletion.ShouldConfirm(
                        _settingsService.Raw?.ClipboardHistoryDeletePreference,
                        context),
                    ConfirmClipboardHistoryDeleteAsync,
                    encrypted => PersistEncryptedDeletePreferenceAsync(encrypted, context),
                    PersistLocalDeletePreferenceAsync,
                    StillCurrent,
                    lifetime.Token);
                if (!StillCurrent()
                    || lifetime.IsCancellationRequested
                    || outcome == ClipboardHistoryDeleteOutcome.Cancelled)
                {
                    return;
                }
                if (outcome == ClipboardHistoryDeleteOutcome.Failed)
                {
                    ShowToast(
                        Loc.T("Shell_NavTransfers"),
                        Loc.T("Transfers_Delete_Failed"));
                    return;
                }
                // The item is deleted even though the preference was not saved. The flow continues
                // as a success and only records a notice.
                if (outcome == ClipboardHistoryDeleteOutcome.DeletedPreferenceNotSaved)
                {
                    Telemetry.CaptureNotice(
                        "Clipboard item was deleted, but the local delete-confirmation choice was not persisted.",
                        "launcher-clipboard",
                        "clipboard-delete-preference-not-saved");
                }
                if (historySource is ClipboardHistorySource.AcceptedContact acceptedHistory)
                {
                    // A new incoming generation is started before the row is rewritten below.
                    _contactClipboardIncomingGeneration.Begin();
                    // When no lifecycle is recorded for the offer, the row falls back to the
                    // History phase with the record's own status.
                    var lifecycle = _contactClipboardLifecycles.GetValueOrDefault(
                        acceptedHistory.Record.OfferId.ToString("D"))
                        ?? new ContactClipboardLifecycleProjection(
                            ContactClipboardPresentationPhase.History,
                            acceptedHistory.Record.Status,
                            acceptedHistory.Record.TextKey,
                            false,
                            false);
                    // The row stays in the list, but is marked as having no local content.
                    _contactClipboardIncomingHistoryRows[row.Id] = BuildContactClipboardHistoryRow(
                        acceptedHistory.Record with { HasLocalContent = false },
                        null,
                        lifecycle,
                        new Dictionary<Guid, string>());
                    PublishTransferProjection(context);
                }
                ShowToast(
                    Loc.T("Shell_NavTransfers"),
                    Loc.T(localContentOnly
                        ? "Transfers_DeleteLocalContent_Success"
                        : outcome == ClipboardHistoryDeleteOutcome.DeletedPreferenceNotSaved
                            ? "Transfers_DeleteConfirm_PreferenceFailed"
                            : "Transfers_Delete_Success"));
                // A confirmed delete always reruns the normal history read.
                await RefreshTransfersAsync();
            }
            catch (Exception ex)
            {
                Telemetry.CaptureError(
                    "Deleting one selected Clipboard history item failed.",
                    ex);
                // Telemetry is recorded even after a context change. The toast is shown only while
                // the context is current and not cancelled.
                if (StillCurrent() && !lifetime.IsCancellationRequested)
                {
                    ShowToast(
                        Loc.T("Shell_NavTransfers"),
                        Loc.T("Transfers_Delete_Failed"));
                }
            }
        }
        finally
        {
            // This finally runs before the using declaration disposes lifetime, so the handler can
            // never call Cancel on a disposed source.
            ServerUrlTextBox.TextChanging -= CancelOnContextChange;
        }
    }
}
