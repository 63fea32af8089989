/*
 * Manages the file part of a send draft: it picks or receives files, validates them against an
 * upload byte limit, merges them with files already in the draft and renders one row per file with
 * a remove button. Each acquisition records a counter value, the file-draft generation and the
 * selection owner's generation and identity. Its result is applied on the UI thread only if none
 * of these has changed, so a newer pick, a cancel or an owner switch makes an older result do
 * nothing. The same state drives releasing the view after a batch send settles, mapping batch
 * phase snapshots onto composer observations and retiring a visible share link.
 */
namespace VellaTor.Launcher.Cross.Controls;

using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

public partial class SendView
{
    /// <summary>
    /// Validates the given files and replaces or extends the draft's file list. With append false
    /// the new files replace the list; with append true the draft's restorable items are rechecked
    /// and kept ahead of the new ones.
    /// </summary>
    internal async Task AcquireFilesAsync(
        IReadOnlyList<(string path, string name)> files,
        bool append,
        CancellationToken cancellationToken = default)
    {
        // Does nothing during a send, outside file mode or for an empty list; no acquisition id is
        // taken in that case.
        if (_sendInFlight || _contentMode != SendContentMode.File || files.Count == 0) return;
        // Taking a new id makes every earlier acquisition fail its staleness checks before it
        // applies results or clears the checking flag.
        var acquisition = ++_fileAcquisitionId;
        _fileAcquisitionCancellation?.Cancel();
        // The linked source is disposed when this method returns, while the field below only
        // points at it until the finally block or a newer acquisition replaces it.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _fileAcquisitionCancellation = linked;
        var fileDraft = _fileDraftGeneration;
        // A missing owner callback counts as generation 0, and the same fallback is used in the
        // later comparison so both sides agree.
        var generation = SelectionOwnerGeneration?.Invoke() ?? 0;
        var identity = SelectionOwnerIdentity?.Invoke();
        // The checking flag keeps the UI in its validating state until the finally block clears it
        // for this acquisition.
        _checkingFiles = true;
        UpdateUi();
        try
        {
            // A provider supplied by the host takes precedence over the core default limit.
            var limit = PickedFileMaxUploadBytesProvider?.Invoke()
                ?? VellaTor.Core.Transfers.RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer();
            var verified = await _fileValidator.ValidateAsync(files, limit, linked.Token);
            // Without append, existing items are ignored, so the merged list starts empty and is
            // not revalidated.
            var existing = append ? _composer.Draft.Files.RestorableItems : Array.Empty<SendFileDraftItem>();
            var restored = existing.Count == 0
                ? existing
                : await _restoredSourceValidator.ValidateAsync(Sources(existing), limit, linked.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Drops the result if another acquisition started, the file draft changed, the
                // selection owner changed or a send began while validation ran.
                if (acquisition != _fileAcquisitionId || fileDraft != _fileDraftGeneration
                    || generation != (SelectionOwnerGeneration?.Invoke() ?? 0)
                    || identity != SelectionOwnerIdentity?.Invoke() || _sendInFlight) return;
                // Items are keyed by source path ignoring case, and the first item for each path
                // wins.
                var byPath = restored
                    .GroupBy(item => item.SourcePath, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                var replacements = new List<(string path, SendFileDraftItem item)>();
                // A valid item that shares a path with that first item but differs in file name,
                // size or fingerprint is marked FailedBeforeUpload.
                foreach (var item in restored.Where(static item => item.ErrorCode is null))
                {
                    if (byPath.GetValueOrDefault(item.SourcePath) is { } current
                        && string.Equals(current.FileName, item.FileName, StringComparison.Ordinal)
                        && current.SizeBytes == item.SizeBytes && current.Fingerprint == item.Fingerprint)
                        continue;
                    replacements.Add((item.SourcePath, new SendFileDraftItem
                    {
                        SourcePath = item.SourcePath,
                        FileName = item.FileName,
                        SizeBytes = item.SizeBytes,
                        Fingerprint = item.Fingerprint,
                        Status = SendImportStatus.FailedBeforeUpload,
                    }));
                }
                // The draft applies these terminal results itself, and its restorable items become
                // the new starting list.
                if (replacements.Count > 0)
                    restored = _composer.Draft.Files.ApplyTerminalResults(replacements).RestorableItems;
                var kept = new List<SendFileDraftItem>(restored);
                // Fingerprints of already valid items seed the duplicate check, ignoring case.
                var seen = new HashSet<string>(kept.Where(static item => item.ErrorCode is null)
                    .Select(static item => item.Fingerprint), StringComparer.OrdinalIgnoreCase);
                long total = kept.Where(static item => item.ErrorCode is null)
                    .Aggregate(0L, static (sum, item) => sum + item.SizeBytes);
                var selectedCount = kept.Count(static item => item.ErrorCode is null);
                // Duplicates rejected in earlier picks still count toward the duplicate status
                // message.
                var skippedCount = kept.Count(static item => item.ErrorCode == "Send_Reject_Duplicate");
                var tooMany = false;
                // Candidates that failed validation are not carried into the list at all.
                foreach (var candidate in verified.Where(static item => item.ErrorCode is null))
                {
                    // Checks run in order: item count, then total size, then duplicate
                    // fingerprint. With limit 1000, 99 valid items and 900 bytes, a 50-byte file
                    // is added, giving 100 items and 950 bytes; the next file is then rejected as
                    // too many even if it is small.
                    if (selectedCount >= 100) tooMany = true;
                    else if (total + candidate.SizeBytes > limit) tooMany = true;
                    else if (!seen.Add(candidate.Fingerprint)) { skippedCount++; continue; }
                    else
                    {
                        kept.Add(candidate);
                        total += candidate.SizeBytes;
                        selectedCount++;
                        continue;
                    }
                    // Rejected rows stay visible in the list but add nothing to the count or
                    // total; the code names the count cap if it was reached and the size limit
                    // otherwise.
                    kept.Add(new SendFileDraftItem
                    {
                        SourcePath = candidate.SourcePath,
                        FileName = candidate.FileName,
                        SizeBytes = candidate.SizeBytes,
                        Fingerprint = candidate.Fingerprint,
                        Status = SendImportStatus.Rejected,
                        ErrorCode = selectedCount >= 100 ? "Send_BatchTooMany" : "Send_BatchTooLarge",
                    });
                }
                // A pick is a draft edit: the previous send's result and its Retry go.
                BeginDraftEdit();
                // An append keeps only the destination that still matches; a fresh pick drops it.
                if (_composer.State != VellaTor.Core.Transfers.SendValidityState.NoDestinationSelected)
                    _composer.SwitchDestination(append ? _composer.MatchingDestination : null);
                _composer.SetFiles(kept);
                _composer.SelectMode(SendContentMode.File);
                // A fresh selection bumps the revision (BeginDraftEdit), so RecheckSelectedSources
                // calls that carry an older revision do nothing. It also drops the destination,
                // the recipients and the link choice.
                if (!append) { Recipients.Clear(); _linkSelected = false; }
                // Validation runs only while the composer is drafting, and it uses the current
                // clipboard availability.
                _composer.ValidateIfDrafting(_contactClipboardAvailable);
                // The first row becomes the selected path, or null when the list is empty.
                _selectedFilePath = kept.FirstOrDefault()?.SourcePath;
                RenderFileCollection();
                // The size limit also sets tooMany, so the status names the count cap for both
                // limits. With one duplicate and one rejected file the combined message is shown.
                var status = skippedCount > 0 && tooMany
                    ? "Send_BatchAddedDuplicatesAndLimit"
                    : skippedCount > 0 ? "Send_BatchDuplicateSkipped"
                    : tooMany ? "Send_BatchTooMany" : null;
                if (status is null) ClearPickedFileError();
                else { PickedFileErrorText.Text = Loc.T(status); PickedFileErrorPanel.IsVisible = true; }
                RepaintSelection();
                UpdateUi();
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only the exception type name is used as the log detail.
            DiagLog.Fail("SEND", "file-selection", ex.GetType().Name, ex);
            // Failures are painted on the UI thread as retryable picker failures.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ClearPickedFileError();
                PaintSendFailure(Loc.T("Send_FilePickerFailed"), canRetry: true);
                ApplyKeyCapabilityAvailability();
            });
        }
        finally
        {
            // Only the current acquisition may clear the flag and the cancellation reference; a
            // newer one keeps its own.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (acquisition != _fileAcquisitionId) return;
                _checkingFiles = false;
                _fileAcquisitionCancellation = null;
                UpdateUi();
            });
        }
    }

    /// <summary>
    /// Cancels any running validation, then opens the picker or uses queued paths, and passes the
    /// result to AcquireFilesAsync.
    /// </summary>
    private async Task BrowseCollectionAsync(bool append)
    {
        if (_sendInFlight || _contentMode != SendContentMode.File) return;
        var acquisition = ++_fileAcquisitionId;
        _fileAcquisitionCancellation?.Cancel();
        // The picker dialog is not a validation step, so the checking flag is off while it is
        // open.
        _fileAcquisitionCancellation = null;
        _checkingFiles = false;
        UpdateUi();
        var fileDraft = _fileDraftGeneration;
        var generation = SelectionOwnerGeneration?.Invoke() ?? 0;
        var identity = SelectionOwnerIdentity?.Invoke();
        try
        {
            // Queued paths take the place of the dialog, with the file name taken from each path.
            if (QaPickerBridge.TryDequeueFiles(out var queuedPaths))
            {
                await AcquireFilesAsync(queuedPaths
                    .Select(path => (path, System.IO.Path.GetFileName(path))).ToArray(), append);
                return;
            }

            // Without a top-level window no dialog can open, and nothing changes.
            if (TopLevel.GetTopLevel(this) is not { } top) return;
            var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Loc.T("Send_FilePickerTitle"),
                AllowMultiple = true,
            });
            // State may change while the dialog is open, so the same staleness snapshot is
            // rechecked before the pick is used; cancelling the dialog leaves the draft as it was.
            if (acquisition != _fileAcquisitionId || fileDraft != _fileDraftGeneration
                || generation != (SelectionOwnerGeneration?.Invoke() ?? 0)
                || identity != SelectionOwnerIdentity?.Invoke() || picked.Count == 0) return;
            // TryGetLocalPath can return null for items without a local path, and that null is
            // passed on unchanged.
            await AcquireFilesAsync(picked.Select(file => (file.TryGetLocalPath(), file.Name)).ToArray(), append);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SEND", "file-picker", ex.GetType().Name, ex);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ClearPickedFileError();
                PaintSendFailure(Loc.T("Send_FilePickerFailed"), canRetry: true);
                ApplyKeyCapabilityAvailability();
            });
        }
    }

    /// <summary>
    /// Resets the composer to an empty file draft with the given note, loads the files as a fresh
    /// selection and then selects the requested target if everything still matches.
    /// </summary>
    internal async Task PrepareBatchAsNewAsync(
        IReadOnlyList<(string path, string name)> files,
        string note,
        ManualSendTarget target = default)
    {
        if (_sendInFlight) return;
        InvalidateFileAcquisitions();
        BeginDraftEdit();
        ClearComposerDraft();
        ClearClipboardSnapshot();
        _contentMode = SendContentMode.File;
        Recipients.Clear();
        _selectedFilePath = null;
        _linkSelected = false;
        _composer.SelectMode(SendContentMode.File);
        _composer.SetNote(note);
        SyncCommentBoxToDraft();
        var generation = SelectionOwnerGeneration?.Invoke() ?? 0;
        var identity = SelectionOwnerIdentity?.Invoke();
        // AcquireFilesAsync takes exactly one id when it runs, so this is its expected id. If it
        // returns early, for example on an empty list, the ids differ and no target is selected.
        var acquisition = _fileAcquisitionId + 1;
        await AcquireFilesAsync(files, append: false);
        // Stops if the owner changed, a newer acquisition ran, nothing was selected, a recipient
        // is already chosen, a send started or the mode left File.
        if (generation != (SelectionOwnerGeneration?.Invoke() ?? 0) || identity != SelectionOwnerIdentity?.Invoke()
            || acquisition != _fileAcquisitionId || SelectedFiles.Count == 0 || !Recipients.IsEmpty
            || _sendInFlight || _contentMode != SendContentMode.File) return;
        // A device target is used only if it is still among the known devices, and it sets both
        // the visible recipient and the composer destination.
        if (target.Kind == ManualSendTargetKind.Device
            && _allDevices.FirstOrDefault(device => device.DeviceId == target.Id) is { } ownDevice)
        {
            Recipients.Select(ManualSendTarget.Device(ownDevice.DeviceId, ownDevice.DeviceName));
            _composer.SetDestination(
                new VellaTor.Core.Transfers.SendDestination.OwnDevice(ownDevice.DeviceId, ownDevice.DeviceName));
            RepaintSelection();
            UpdateUi();
            return;
        }
        // A contact target goes through SelectContact, and only for a known contact.
        if (target.IsContact
            && _allContacts.FirstOrDefault(contact => contact.ContactUserId == target.Id) is { } targetContact)
            SelectContact(targetContact, null);
    }

    /// <summary>
    /// Returns false when nothing is being checked. Otherwise bumping the id makes the pending
    /// result drop itself before the token is cancelled.
    /// </summary>
    private bool CancelFileAcquisition()
    {
        if (!_checkingFiles) return false;
        _fileAcquisitionId++;
        var cancellation = _fileAcquisitionCancellation;
        _fileAcquisitionCancellation = null;
        cancellation?.Cancel();
        _checkingFiles = false;
        UpdateUi();
        return true;
    }

    /// <summary>
    /// Snapshots for any operation other than the active one are ignored.
    /// </summary>
    internal void ObserveBatchPhase(BatchSendOperationSnapshot operation)
    {
        if (_composer.ActiveOperation?.Snapshot.ClientOperationId != operation.OperationId) return;
        // Paused maps to unknown outcome, and any phase not listed counts as uploading.
        var kind = operation.Phase switch
        {
            "WaitingForDevice" => SendObservationKind.WaitingForDevice,
            "WaitingForAccept" => SendObservationKind.WaitingForAccept,
            "Delivered" => SendObservationKind.Delivered,
            "OutcomeUnknown" or "Paused" => SendObservationKind.OutcomeUnknown,
            "Declined" => SendObservationKind.Declined,
            "Expired" => SendObservationKind.Expired,
            "Cancelled" or "Recalled" => SendObservationKind.Recalled,
            "FailedTerminal" or "Revoked" => SendObservationKind.TerminalFailure,
            "Committing" => SendObservationKind.Publishing,
            _ => SendObservationKind.Uploading,
        };
        _composer.ApplyObservation(new SendObservation(
            operation.OperationId,
            operation.Owner.OwnerUserId,
            operation.Owner.SenderDeviceId,
            operation.ExecutionGeneration,
            kind,
            operation.RemoteBatchId,
            operation.LastErrorCode));
    }

    /// <summary>
    /// Exceptions from the picker path are caught inside BrowseCollectionAsync, so this async void
    /// handler does not raise them.
    /// </summary>
    private async void AddFilesClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await BrowseCollectionAsync(append: true);

    private void RemoveCollectionFileClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The index comes from the button Tag that RenderFileCollection sets to the row position.
        if (_sendInFlight || (sender as Button)?.Tag is not int index) return;
        InvalidateFileAcquisitions();
        BeginDraftEdit();
        // Removes the row at that position and keeps every other item in order.
        _composer.SetFiles(SelectedFiles.Where((_, position) => position != index).ToArray(), false);
        _selectedFilePath = SelectedFiles.FirstOrDefault()?.SourcePath;
        // If the draft lost its destination, the visible target goes with it.
        SyncTargetToDraftDestination();
        RenderFileCollection();
        RepaintSelection();
        // Focus then moves to the remove button of the row now at the removed position, or the
        // last row. Removing index 2 of three files leaves two rows and focuses the second one;
        // with no rows left, the Add button gets focus.
        UpdateUi();
        (SelectedFilesPanel.Children.OfType<Grid>().Skip(Math.Min(index, SelectedFiles.Count - 1))
                .SelectMany(grid => grid.Children.OfType<Button>()).FirstOrDefault() ?? (Control)AddFilesButton)
            .Focus(NavigationMethod.Unspecified);
    }

    /// <summary>
    /// Runs only when the draft has no destination. The notice is set only if a recipient or the
    /// link choice was actually cleared.
    /// </summary>
    private void SyncTargetToDraftDestination()
    {
        if (_composer.Draft.Destination is not null) return;
        var lost = Recipients.IsEmpty == false || _linkSelected;
        Recipients.Clear();
        _linkSelected = false;
        if (lost) _destinationNotice = Loc.T("Send_BatchConfirmDestination");
    }

    internal int? DailySendCap
    {
        get => _dailySendCap;
        // Rows are rebuilt only when the cap value actually changes.
        set { if (_dailySendCap == value) return; _dailySendCap = value; RenderFileCollection(); }
    }

    /// <summary>
    /// Rebuilds every row from the draft's files, then sets the summary and the error panel.
    /// </summary>
    private void RenderFileCollection()
    {
        // For these four codes the row shows only the error text; any other error is shown after
        // the file name.
        static string ErrorText(SendFileDraftItem item) => item.ErrorCode switch
        {
            "Send_Reject_Unreadable" or "Send_Reject_Folder" or "Send_Reject_Missing" or "Send_Reject_NoLocalPath"
                => SendDraftRowText.Error(item),
            _ => $"{item.FileName} · {SendDraftRowText.Error(item)}",
        };

        SelectedFilesPanel.Children.Clear();
        for (var i = 0; i < SelectedFiles.Count; i++)
        {
            var item = SelectedFiles[i];
            var row = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
            var detail = new TextBlock
            {
                Text = item.ErrorCode is null
                    ? $"{item.FileName} · {ContactOfferPresentation.FormatOfferSize(item.SizeBytes)}"
                    : ErrorText(item),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            // The Tag holds the row position that the remove handler reads.
            var remove = new Button { Content = Loc.T("Send_Remove"), Tag = i };
            remove.Classes.Add("ghost");
            AutomationProperties.SetName(remove, Loc.T("Send_Remove") + " " + item.FileName);
            // Invariant culture keeps the automation id free of culture-specific digits.
            AutomationProperties.SetAutomationId(remove, "SendRemoveFileButton_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            remove.Click += RemoveCollectionFileClicked;
            Grid.SetColumn(remove, 1);
            row.Children.Add(detail);
            row.Children.Add(remove);
            SelectedFilesPanel.Children.Add(row);
        }
        var first = SelectedFiles.FirstOrDefault();
        SelectedFilesSummary.Text = Loc.TF(
            SelectedFiles.Count == 1 ? "Send_BatchSelectionSummarySingularFmt" : "Send_BatchSelectionSummary",
            SelectedFiles.Count,
            ContactOfferPresentation.FormatOfferSize(_composer.Draft.Files.PlaintextTotal));
        // The daily cap note appears only when the selection has more than one file.
        if (DailySendCap is { } cap && SelectedFiles.Count > 1)
            SelectedFilesSummary.Text += " · " + Loc.TF("Send_BatchCountsAgainstDaily", SelectedFiles.Count, cap);
        SelectedFilesCollection.IsVisible = HasSelectedFiles;
        SelectedFileNameText.Text = first?.FileName;
        SelectedFileSizeText.Text = ContactOfferPresentation.FormatOfferSize(_composer.Draft.Files.PlaintextTotal);
        // The single-file panel is hidden here, because every selection is shown as a collection.
        SelectedFilePanel.IsVisible = false;
        // More than 100 rows shows the count message, with the duplicate note added when
        // duplicates exist.
        if (SelectedFiles.Count > 100)
        {
            PickedFileErrorText.Text = _composer.Draft.Files.DuplicateCount > 0
                ? Loc.T("Send_BatchTooMany") + " " + Loc.T("Send_BatchDuplicateSkipped")
                : Loc.T("Send_BatchTooMany");
            PickedFileErrorPanel.IsVisible = true;
        }
        else if (_composer.Draft.Files.DuplicateCount > 0)
        {
            PickedFileErrorText.Text = Loc.T("Send_BatchDuplicateSkipped");
            PickedFileErrorPanel.IsVisible = true;
        }
        else ClearPickedFileError();
    }

    /// <summary>
    /// Files are finalized before the submit begins, so the operation starts from the final file
    /// identities.
    /// </summary>
    internal SendOperationSnapshot FinalizeTypedSubmission(
        IReadOnlyList<VellaTor.Core.Transfers.SendFileIdentity> files,
        string owner, string device, long generation, string operationId)
    {
        _composer.FinalizeFiles(files);
        return _composer.BeginSubmit(owner, device, generation, operationId);
    }

    internal bool OwnsBatchForeground(string operationId)
        => _composer.ActiveOperation?.Snapshot.ClientOperationId == operationId;

    /// <summary>Fail closed when a blocking draft source is missing.</summary>
    internal bool RecheckSelectedSources(long? expectedRevision = null)
    {
        // A caller with an older revision is ignored; a fresh selection or a release bumps the
        // revision.
        if (expectedRevision is { } revision && revision != _draftRevision) return false;
        // Nothing happens unless at least one source was newly marked unavailable.
        if (_composer.Draft.Files.MarkUnavailable(DesktopFileSelectionValidator.RecheckSource) == 0) return false;
        RenderFileCollection();
        // The failure names the blocking file cause when one exists, or a generic preparation
        // failure otherwise.
        PaintSendFailure(
            SendDraftRowText.BlockingCause(SelectedFiles) ?? Loc.T("Send_BatchPreparationFailed"),
            false, true);
        return true;
    }

    internal async Task<bool> RevalidateRestoredSourcesAsync()
    {
        // Any exception is logged and reported as false.
        try { return await TryPreserveAndRestoreFileSelectionAsync(); }
        catch (Exception ex)
        {
            DiagLog.Fail("SEND", "file-revalidate", ex.GetType().Name, ex);
            return false;
        }
    }

    private static IReadOnlyList<(string path, string name)> Sources(IReadOnlyList<SendFileDraftItem> items)
        => items.Select(item => (item.SourcePath, item.FileName)).ToArray();

    internal void ReleaseBatchPreparationFailure(
        string operationId,
        string message,
        bool checkSources = false,
        string? refusalCode = null)
    {
        // An active operation must be this one and terminal to be cleared; otherwise nothing
        // changes. With no active operation the failure is still shown.
        if (_composer.ActiveOperation is { } active)
        {
            if (active.Snapshot.ClientOperationId != operationId || !active.IsTerminal) return;
            _composer.ClearCompletedOperation();
        }
        // Sources are rechecked only on request, and the message is replaced by a blocking file
        // cause if one is found.
        if (checkSources && _composer.Draft.Files.MarkUnavailable(DesktopFileSelectionValidator.RecheckSource) > 0)
        {
            message = SendDraftRowText.BlockingCause(SelectedFiles) ?? message;
            RenderFileCollection();
        }
        SetSendFailed(message, false, true);
        OfferKeyRecovery(refusalCode);
        _sendFailureVisible = true;
    }

    /// <summary>
    /// Ends the foreground send for an operation and settles the view as stopped, handed off or
    /// waiting.
    /// </summary>
    internal void ReleaseBatchForeground(
        string operationId,
        string message,
        bool releaseUnstarted = false,
        bool stopped = false,
        bool handedOff = false)
    {
        // releaseUnstarted lets the release go ahead even when this operation is not the active
        // one.
        if (_composer.ActiveOperation?.Snapshot.ClientOperationId != operationId && !releaseUnstarted) return;
        if (stopped)
        {
            // A stopped release keeps the draft and shows the message as a failure without retry.
            if (_composer.ReleaseForeground(operationId, true) is null
                && (!releaseUnstarted || !_composer.CanEdit)) return;
            ApplyDestinationClearedDuringOperation();
            _sendInFlight = false;
            SetSendFailed(message, false, false);
            RepaintSelection();
            UpdateUi();
            return;
        }
        var released = _composer.ReleaseForeground(operationId, false);
        if (released is null && (!releaseUnstarted || !_composer.CanEdit)) return;
        // When nothing was released but the composer can edit, the unstarted draft is discarded.
        if (released is null) ClearComposerDraft();
        _destinationClearedDuringOperation = false;
        _sendInFlight = false;
        _selectedFilePath = null;
        var visibleTarget = _selectedTarget;
        // The settled target comes from the operation's destination, or the visible target if none
        // was set. A settled target without a display name borrows the visible one only when kind
        // and id match, and is cleared otherwise.
        var settled = SettledTargetOf(released?.Snapshot.Operation);
        if (!settled.IsSet) settled = visibleTarget;
        else if (string.IsNullOrWhiteSpace(settled.DisplayName))
            settled = visibleTarget.Kind == settled.Kind && visibleTarget.Id == settled.Id
                ? visibleTarget : ManualSendTarget.None;
        Recipients.Clear();
        _linkSelected = false;
        // Bumping the revision makes older RecheckSelectedSources calls do nothing.
        _draftRevision++;
        InvalidateFileAcquisitions();
        SyncCommentBoxToDraft();
        RenderFileCollection();
        // A handed-off release passes the settled target to ReleaseComposerAfterSend; otherwise
        // the message is shown as waiting and not handed off.
        if (stopped) SetSendStopped(message);
        else if (handedOff) ReleaseComposerAfterSend(message, true, settled);
        else SetSendWaitingNotHandedOff(message);
        RepaintSelection();
        UpdateUi();
    }

    /// <summary>
    /// Only the four file operation kinds map to a target; anything else gives None.
    /// </summary>
    private static ManualSendTarget SettledTargetOf(VellaTor.Core.Transfers.SendOperation? operation) => operation switch
    {
        VellaTor.Core.Transfers.SendOperation.FilesToOwnDevice files
            => ManualSendTarget.Device(files.Destination.DeviceId, files.Destination.DisplayName),
        VellaTor.Core.Transfers.SendOperation.FilesToContact files
            => ManualSendTarget.Contact(files.Destination.ContactId, files.Destination.DisplayName),
        VellaTor.Core.Transfers.SendOperation.FileToOwnDevice file
            => ManualSendTarget.Device(file.Destination.DeviceId, file.Destination.DisplayName),
        VellaTor.Core.Transfers.SendOperation.FileToContact file
            => ManualSendTarget.Contact(file.Destination.ContactId, file.Destination.DisplayName),
        _ => ManualSendTarget.None,
    };

    private void RenderShareLinkResultStatus()
    {
        // Nothing is written while no share link result is active.
        if (_activeShareLink is null) return;
        LinkResultStatusText.Text = Loc.T("Send_LinkReadyHint")
            + ShareLinkUploadPresentation.EmailFeedback(
                _shareLinkResultRecipientEmail, _shareLinkResultEmailSent, _shareLinkResultEmailPending);
    }

    /// <summary>Remove only the visible credential and its actions.</summary>
    internal bool RetireShareLinkResult(string linkId)
    {
        // Ids match ignoring case. The return value tells whether the result panel was visible
        // before it was hidden.
        if (string.IsNullOrWhiteSpace(linkId)
            || !string.Equals(_activeShareLinkId, linkId, StringComparison.OrdinalIgnoreCase)) return false;
        var result = LinkResultPanel.IsVisible;
        _activeShareLink = null;
        _activeShareLinkId = null;
        _shareLinkResultRecipientEmail = null;
        _shareLinkResultEmailSent = false;
        _shareLinkResultEmailPending = false;
        LinkUrlTextBox.Text = string.Empty;
        LinkCopyButton.IsEnabled = false;
        LinkRevokeButton.IsVisible = false;
        LinkRevealButton.IsVisible = false;
        LinkResultPanel.IsVisible = false;
        return result;
    }

    internal event EventHandler? TargetsChanged;
    internal event EventHandler<SendSettledEventArgs>? SendSettled;
    /// <summary>
    /// Any running send, running check, selected file, clipboard bundle or link choice counts as a
    /// held draft.
    /// </summary>
    internal bool HoldsDraft => _sendInFlight || _checkingFiles
        || HasSelectedFiles || _clipboardBundle is not null || _linkSelected;
    internal bool AcceptsFiles => _contentMode == SendContentMode.File;
    internal bool ContactClipboardAvailable => _contactClipboardAvailable;
    /// <summary>
    /// Builds a new list from the known devices on every read.
    /// </summary>
    internal IReadOnlyList<ManualSendTarget> OwnDeviceTargets => _allDevices
        .Select(device => ManualSendTarget.Device(device.DeviceId, device.DeviceName)).ToList();

}
