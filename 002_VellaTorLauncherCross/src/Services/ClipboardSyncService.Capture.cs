using Avalonia.Input;
using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// One local read: the snapshot, whether it is the plain fallback taken after the rich read
    /// threw, and the failure when there is no snapshot.
    /// </summary>
    private sealed record LocalClipboardRead(LocalClipboardSnapshot? Snapshot, bool DataTransferException, Exception? Exception);

    /// <summary>
    /// The rich read first; when it throws, the plain read stands in. Cancellation always
    /// propagates. With no snapshot from either, the rich read's failure is the one reported.
    /// </summary>
    private static async Task<LocalClipboardRead> ReadLocalClipboardWithPlainFallbackAsync(
        Func<Task<LocalClipboardSnapshot?>> readRich,
        Func<Task<LocalClipboardSnapshot?>> readPlain)
    {
        Exception richFailure;
        try
        {
            return new LocalClipboardRead(await readRich(), false, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            richFailure = ex;
        }

        try
        {
            var plain = await readPlain();
            return new LocalClipboardRead(plain, plain is not null, plain is null ? richFailure : null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return new LocalClipboardRead(null, false, richFailure);
        }
    }

    /// <summary>
    /// Reads the clipboard between two revision reads and keeps the result only when nothing
    /// moved: the clipboard revision, this app's own write revision and the isolated text. The
    /// snapshot carries that witness and the origin read from the data. Null while this app is
    /// writing, without a readable revision, or when the read was not coherent.
    /// </summary>
    private async Task<LocalClipboardSnapshot?> ReadCoherentLocalClipboardAsync(IClipboard clipboard, bool plainOnly)
    {
        await RequireCurrentClipboardOperationAsync();
        // An odd own revision means this app's write is in progress.
        var ownRevision = ClipboardWriteCoordinator.Revision;
        if ((ownRevision & 1L) != 0)
            return null;
        var revision = await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
        if (revision is null)
        {
            LogOriginSuppression("capture", "witness_unavailable");
            return null;
        }

        var isolatedText = IsolatedClipboardBackend.IsEnabled ? IsolatedClipboardBackend.TryGetText() : null;
        using var scope = await GuardClipboardOperationAsync(() => ClipboardReadScope.OpenAsync(clipboard));
        var data = scope.Data;
        var borrowed = data is not null && !scope.OwnsData;
        LocalClipboardSnapshot? snapshot;
        var origin = ClipboardOrigin.Unmarked;
        if (data is null)
        {
            // No data with formats present is an unreadable clipboard, not an empty one.
            var formats = await GuardClipboardOperationAsync(() => ClipboardReadScope.ReadFormatsAsync(clipboard));
            if (formats.Count != 0)
                return null;
            snapshot = CreatePlainFallbackLocalSnapshot(isolatedText, null);
        }
        else
        {
            origin = await GuardClipboardOperationAsync(() => ReadCapturedOriginAsync(data));
            var selected = SelectSnapshotItem(data);
            var ownedImage = ClipboardImageDataTransfer.IsOwnedImage(data);
            using var nativeSource = new AvaloniaClipboardImageSource(clipboard);
            using var imageSource = new CapturedItemImageSource(
                selected, nativeSource, ownsBitmap: !borrowed || ownedImage,
                allowNativeFallback: true, foreignSelection: !borrowed && !ownedImage, snapshotRevision: revision);
            var image = await GuardClipboardOperationAsync(() => TryReadClipboardImageAsPngBase64Async(clipboard, imageSource));
            if (!image.Succeeded)
                return null;
            if (plainOnly)
            {
                var text = await GuardClipboardOperationAsync(() => TryReadPlainFallbackTextAsync(clipboard));
                if (!text.Succeeded)
                    return null;
                snapshot = CreatePlainFallbackLocalSnapshot(text.Value, image.Value);
            }
            else
            {
                using var bundle = await GuardClipboardOperationAsync(() => TryCaptureTextBundleAsync(
                    clipboard, selected, !string.IsNullOrEmpty(image.Value), plainOnly: false,
                    useNativeText: !borrowed && data.Items.Count <= 1));
                snapshot = CreateLocalSnapshot(bundle, image.Value, false);
                // Content nothing here can sync still gets a key of its own, so it is seen as a
                // new copy rather than as an empty clipboard.
                if (bundle is null && string.IsNullOrEmpty(image.Value) && snapshot is not null)
                {
                    var formats = selected.Formats.Select(format => format.Identifier)
                        .Where(format => !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(format)).ToArray();
                    if (formats.Length > 0)
                        snapshot = snapshot with
                        {
                            Hash = LauncherHelpers.ComputeHash($"non-syncable:{revision.Value.Version}:{string.Join('\n', formats)}"),
                        };
                }
            }
            if (origin != ClipboardOrigin.Unmarked)
                LogOriginSuppression("capture", origin == ClipboardOrigin.Unknown ? "origin_unknown" : "app_written");
        }
        if (snapshot is null)
            return null;

        var after = await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
        if (after != revision || ClipboardWriteCoordinator.Revision != ownRevision
            || (IsolatedClipboardBackend.IsEnabled && IsolatedClipboardBackend.TryGetText() != isolatedText))
            return null;
        return snapshot with
        {
            Origin = snapshot.HasRemoteOriginMarker ? ClipboardOrigin.Remote : origin,
            Witness = new ClipboardCaptureWitness(revision.Value, ownRevision, borrowed ? data : null, isolatedText),
        };
    }
}
