using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, VellaTor.Launcher.Cross.ViewModels.IFolderUpdatesActions, VellaTor.Launcher.Cross.ViewModels.IIncomingChangeActions
{
    // The contact clipboard payload reader is blocking. The payload query and bundle decode
    // run off the caller's thread so they cannot delay UI work.
    private async System.Threading.Tasks.Task<VellaTor.Launcher.Cross.Services.ClipboardHistoryPreview> ReadAndPreviewContactPayloadAsync(
        VellaTor.Launcher.Cross.Services.ClipboardHistorySource.AcceptedContact source,
        System.Threading.CancellationToken ct)
    {
        // The account context is read here, on the caller's thread, before the blocking read.
        var previewContext = CaptureTransferContext();
        return await System.Threading.Tasks.Task.Run(
            () =>
            {
                // The token never reaches the blocking read, so cancellation is only observed
                // before it starts.
                ct.ThrowIfCancellationRequested();
                using var bundle = _contactClipboardHistory.ReadContent(
                    previewContext,
                    source.Record.Participant,
                    source.Record,
                    ContactClipboardNowUnixMs());
                return bundle is null
                    ? VellaTor.Launcher.Cross.Services.ClipboardHistoryPreview.Unavailable()
                    : VellaTor.Launcher.Cross.Services.ClipboardHistoryPreview.FromBundle(bundle);
            },
            ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// This method is not async, so a changed session throws at the call itself rather than
    /// returning a faulted task.
    /// </summary>
    private Task ExpireCurrentManualTransferBindingIfGenerationChangedAsync(
        long generation,
        VellaTor.Launcher.Cross.Services.TransferOperationContext transferContext,
        CancellationTokenSource passBudget,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!IsCurrentTransfersRefresh(generation)
            || !IsCurrentTransferContext(transferContext))
        {
            throw new VellaTor.Core.Transfers.ManualTransferE2eException(
                "manual_e2e_session_changed");
        }

        return Task.CompletedTask;
    }

    private async Task<int> SaveFolderAccessRemovalsAsync(
        VellaTor.Launcher.Cross.Controls.FolderAccessSaveRequest request,
        VellaTor.Launcher.Cross.Services.TransferOperationContext context,
        Action<int> reportFailed,
        Action reportBusy)
    {
        EnsureFolderOperationContext(context);
        if (request.Removals.Count == 0)
        {
            return 0;
        }

        // Without a mutation service, every requested removal is reported as failed.
        if (_membershipMutations is null)
        {
            reportFailed(request.Removals.Count);
            return 0;
        }

        var serverUrl = ResolveContactApiServerUrl();
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            ShowToast(
                VellaTor.Core.Localization.Loc.T("Access_Toast_Title"),
                VellaTor.Core.Localization.Loc.T("Main_ServerUrlInvalidCheckSettings"));
            reportFailed(request.Removals.Count);
            return 0;
        }

        // Entries with a blank member id are dropped. If all are blank, nothing is sent and no
        // failure is reported.
        var operations = request.Removals
            .Where(r => !string.IsNullOrWhiteSpace(r.Item1))
            .Select(r => VellaTor.Launcher.Cross.ViewModels.MembershipChangeOperation.Remove(request.FolderId, r.Item1, r.Item2))
            .ToArray();
        if (operations.Length == 0)
        {
            return 0;
        }

        // Resumes on the captured context so the callbacks, log and toast that follow run there.
        var report = await _membershipMutations.ApplyAsync(
            serverUrl,
            new VellaTor.Launcher.Cross.ViewModels.MembershipChangeRequest(operations),
            _contactStore.Current.SnapshotRevision,
            default).ConfigureAwait(true);
        // The session may have changed while the server call was awaited, so the context is
        // checked again before reporting anything.
        EnsureFolderOperationContext(context);
        // A concurrent rejection is reported as busy, not as failed removals.
        if (report.WasRejectedAsConcurrent)
        {
            reportBusy();
            return 0;
        }

        var satisfied = report.Results.Count(r => r.IsSatisfied);
        // Results not marked satisfied, including any missing from the report, count as refused.
        // For example, 3 operations with 1 satisfied report 2 refused.
        var refused = operations.Length - satisfied;
        if (refused > 0)
        {
            var firstRefused = report.Results.FirstOrDefault(r => !r.IsSatisfied);
            AppendUserLog($"[access] {refused} removal(s) refused on '{request.FolderId}': {firstRefused?.Outcome} ({firstRefused?.ReasonCode ?? "no reason code"})");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "access save: removal refused (" + (firstRefused?.ReasonCode ?? firstRefused?.Outcome.ToString() ?? "unknown") + ")",
                "access",
                new[] { "access-save-removal", firstRefused?.ReasonCode ?? "unknown" });
            reportFailed(refused);
        }

        return satisfied;
    }
}
