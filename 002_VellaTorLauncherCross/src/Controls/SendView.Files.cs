/*
 * Lets the user choose files to send and keeps that choice in step with the composer draft. A
 * platform file picker returns the files, which are validated against an upload size limit. When
 * the draft already holds named files, its restorable items are revalidated at the same time.
 * Results reach the composer only if no newer pick, draft edit, owner change, send or mode switch
 * happened while waiting. The file also revalidates a restorable selection on its own, removes
 * single files, and builds a person glyph and a content-presenter template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Messaging;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using AvaloniaKey = Avalonia.Input.Key;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView : UserControl
{
    /// <summary>
    /// Pairs a fan-out request with its latest progress step and a flag for whether that step is
    /// open.
    /// </summary>
    private sealed class FanOutRun(SendFanOutRequest request)
    {
        public SendFanOutRequest Request { get; } = request;
        public SendFanOutProgress? Step { get; set; }
        public bool StepOpen { get; set; }
    }

    /// <summary>
    /// Draws a head circle of radius 2.75 centred at (8, 4.75) as two arcs, with a shoulder curve
    /// from (2.5, 14) to (13.5, 14), in a 16-unit box.
    /// </summary>
    private static Geometry BuildPersonGlyph() =>
        StreamGeometry.Parse("M8 7.5 A2.75 2.75 0 1 0 8 2 A2.75 2.75 0 1 0 8 7.5 M2.5 14 C2.5 10.8 5 9.5 8 9.5 C11 9.5 13.5 10.8 13.5 14");

    /// <summary>
    /// The template is a single ContentPresenter; registering it as PART_ContentPresenter lets
    /// ContentControl find it, and the template bindings pass the control's background, padding,
    /// content and content template through to it.
    /// </summary>
    private static FuncControlTemplate<ContentControl> BuildContentPresenterTemplate() => new((_, scope) =>
    {
        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        scope.Register("PART_ContentPresenter", presenter);
        presenter[!ContentPresenter.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
        presenter[!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
        presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
        presenter[!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty);
        // Set at Template priority, so a local alignment on the presenter still overrides the
        // stretch.
        presenter.SetValue(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        return presenter;
    });

    private async Task PickPublicFilesAsync()
    {
        if (StorageProvider is null || _checkingFiles) return;
        // Picks are appended when the draft already has named files, and replace the selection
        // otherwise.
        var append = _composer.HasNamedFiles;
        var fileDraftGeneration = BeginFileSelection();
        // Bumping the acquisition id turns any earlier pick still in progress stale.
        var acquisition = ++_fileAcquisitionId;
        var generation = SelectionOwnerGeneration?.Invoke() ?? 0;
        var identity = SelectionOwnerIdentity?.Invoke() ?? string.Empty;
        var cancellation = new CancellationTokenSource();
        _fileAcquisitionCancellation = cancellation;
        _checkingFiles = true; UpdateUi();
        // A result still counts only if no newer pick started and the draft generation, owner
        // generation and owner identity are unchanged, with no send in flight and file mode still
        // active.
        bool Active() => acquisition == _fileAcquisitionId && fileDraftGeneration == _fileDraftGeneration
            && generation == (SelectionOwnerGeneration?.Invoke() ?? 0)
            && identity == (SelectionOwnerIdentity?.Invoke() ?? string.Empty)
            && !_sendInFlight
            && _contentMode == SendContentMode.File;
        void Failed()
        {
            if (Active()) FilePickerFailed?.Invoke(this, Loc.T("Send_BatchSelectionFailed"));
        }
        // The busy flag is cleared only by the latest acquisition, so an older pick that finishes
        // late cannot end a newer pick's checking state.
        void Release()
        {
            if (ReferenceEquals(_fileAcquisitionCancellation, cancellation)) _fileAcquisitionCancellation = null;
            if (acquisition != _fileAcquisitionId) return;
            _checkingFiles = false;
            UpdateUi();
        }
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = Loc.T("Send_File"),
                AllowMultiple = true,
                FileTypeFilter = BuildFilePickerTypes()
            });
            if (!Active()) { Release(); return; }
            // A cancelled picker returns no files, so nothing is validated.
            if (files.Count == 0)
            {
                Release();
                return;
            }
            // Revalidating the existing restorable items runs alongside validation of the new
            // files and is awaited afterwards.
            var preserve = append
                ? _restoredSourceValidator.ValidateAsync(Sources(_composer.Draft.Files.RestorableItems), PickedFileMaxUploadBytesProvider?.Invoke() ?? RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer(), cancellation.Token)
                : Task.FromResult<IReadOnlyList<SendFileDraftItem>>(Array.Empty<SendFileDraftItem>());
            var verified = await _fileValidator.ValidateAsync(files.Select(file => (file.TryGetLocalPath()!, file.Name)).ToArray(), PickedFileMaxUploadBytesProvider?.Invoke() ?? RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer(), cancellation.Token);
            var restored = await preserve;
            void Apply()
            {
                if (!Active()) return;
                BeginDraftEdit();
                _composer.SetFiles(verified, append);
                if (append) _composer.Draft.Files.MarkRestored(restored);
                _selectedFilePath = SelectedFiles.FirstOrDefault()?.SourcePath;
                SyncTargetToDraftDestination();
                _checkingFiles = false;
                RenderFileCollection();
                RepaintSelection();
                UpdateUi();
            }
            // Apply touches controls, so it runs on the UI thread; the awaits above may resume on
            // another thread.
            if (Dispatcher.UIThread.CheckAccess()) Apply();
            else await Dispatcher.UIThread.InvokeAsync(Apply);
        }
        catch
        {
            // Any failure is reported only while this pick is still active.
            if (!Dispatcher.UIThread.CheckAccess()) await Dispatcher.UIThread.InvokeAsync(Failed);
            else Failed();
        }
        finally
        {
            if (!Dispatcher.UIThread.CheckAccess()) await Dispatcher.UIThread.InvokeAsync(Release);
            else Release();
        }
    }
    /// <summary>
    /// Revalidates the restorable items and returns true only after at least one was marked
    /// restored and the view was refreshed.
    /// </summary>
    private async Task<bool> TryPreserveAndRestoreFileSelectionAsync()
    {
        var before = _composer.Draft.Files.RestorableItems;
        if (_sendInFlight || before.Count == 0) return false;
        var draftRevision = _draftRevision;
        var filesRevision = _composer.Draft.Files.Revision;
        var restored = await _restoredSourceValidator.ValidateAsync(Sources(before), PickedFileMaxUploadBytesProvider?.Invoke() ?? RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer(), CancellationToken.None);
        // Gives up if a send started or the draft or file list changed during the await, because
        // the validated items would then describe an outdated selection.
        if (_sendInFlight || draftRevision != _draftRevision || filesRevision != _composer.Draft.Files.Revision || _composer.Draft.Files.MarkRestored(restored) == 0)
        {
            return false;
        }
        SyncTargetToDraftDestination();
        RenderFileCollection();
        // Progress and retry are hidden only once every selected file is valid.
        if (SelectedFiles.All(file => file.IsValid))
        {
            SendProgressPanel.IsVisible = false;
            ManualSendRetryButton.IsVisible = false;
        }
        RepaintSelection();
        UpdateUi();
        return true;
    }

    private bool TryRemoveFile(int index, string? heading = null)
    {
        // The unsigned cast rejects both negative and too-large indexes in one compare: -1 becomes
        // 4294967295.
        if ((uint)index >= (uint)SelectedFiles.Count) return false;
        _ = ResetThisBatchAsync(clearFiles: true);
        BeginFileSelection();
        var was = SelectedFiles;
        var removed = new HashSet<string>(StringComparer.Ordinal) { SelectedFiles[index].SourcePath };
        if (!_composer.Draft.Files.RemoveSource(removed)) return false;
        // Pairs old and new lists by position and selects the new file at the first position whose
        // old file was invalid. With [a valid, b invalid, c], removing a gives [b, c], and c is
        // selected. The path is null when no old file was invalid.
        _selectedFilePath = was.Zip(SelectedFiles).FirstOrDefault(p => !p.First.IsValid).Second?.SourcePath;
        SyncTargetToDraftDestination();
        RenderFileCollection(); RepaintSelection(); UpdateUi();
        return true;
    }
}
