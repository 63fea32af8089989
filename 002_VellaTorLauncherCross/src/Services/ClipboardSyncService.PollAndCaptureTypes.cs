/*
 * Holds the data carriers and adapters used by the clipboard sync service's polling and capture
 * paths. A long-poll request's settings travel in LongPollContext, and the result comes back
 * paired with that context as either a response or an exception. Captured clipboard data is
 * exposed as an image source that reads a bitmap lazily and returns raw non-bitmap formats. That
 * source can also try an X11 PNG target read first, or return native platform image bytes.
 * SelectedItemData presents one item as a full data transfer.
 */
using Avalonia.Media.Imaging;
using Avalonia.Input;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    private sealed record LongPollContext(
        string Server,
        string Token,
        string Device,
        long Generation,
        long SessionGeneration,
        Func<bool> AccountCurrent,
        CancellationToken AccountLifetime,
        long AfterId,
        long ReceiveEpoch,
        ClipboardObservation Observation);

    /// <summary>
    /// Exactly one of Response or Failure is expected to be set; the context comes back with it so
    /// the caller can check it against the current state.
    /// </summary>
    private sealed record ReceivedPoll(LongPollContext Context, HttpResponseMessage? Response, Exception? Failure);

    private sealed class CapturedItemImageSource(
        IAsyncDataTransfer data,
        AvaloniaClipboardImageSource nativeSource,
        bool ownsBitmap,
        bool allowNativeFallback = true,
        bool foreignSelection = false,
        ClipboardRevision? snapshotRevision = null) : IClipboardImageSource, IDisposable
    {
        private Bitmap? _bitmap;
        private bool _pngTargetWasTooLarge;

        public async Task<Bitmap?> TryGetBitmapAsync()
        {
            try
            {
                // Only a non-null bitmap is cached, so a read that yields null is tried again on
                // the next call. Cancellation propagates, but any other error just means no
                // bitmap.
                return _bitmap ??= await data.TryGetBitmapAsync();
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }

        public void Dispose()
        {
            // The bitmap is disposed only when this source owns it; the cached reference is
            // cleared either way.
            if (ownsBitmap) _bitmap?.Dispose();
            _bitmap = null;
        }

        public Task<IReadOnlyList<string>> GetDataFormatsAsync()
            => Task.FromResult<IReadOnlyList<string>>(data.Formats.Select(f => f.Identifier).ToArray());

        public async Task<object?> GetDataAsync(string format)
        {
            var nativeFormat = data.Formats.FirstOrDefault(
                f => string.Equals(f.Identifier, format, StringComparison.OrdinalIgnoreCase));
            // The format is matched ignoring case. Bitmap is excluded here because it is served by
            // TryGetBitmapAsync.
            if (nativeFormat is null || nativeFormat == DataFormat.Bitmap) return null;
            try
            {
                foreach (var item in data.Items)
                {
                    var value = await item.TryGetRawAsync(nativeFormat);
                    if (value is not null) return value;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            return null;
        }

        public Task<byte[]?> TryGetPlatformImageBytesAsync()
        {
            if (!allowNativeFallback) return Task.FromResult<byte[]?>(null);
            return nativeSource.TryGetPlatformImageBytesAsync();
        }

        public bool PngTargetWasTooLarge => _pngTargetWasTooLarge;

        public async Task<byte[]?> TryReadPngTargetFirstAsync()
        {
            // The flag is reset first so it only reflects the latest attempt, including calls that
            // skip the read.
            _pngTargetWasTooLarge = false;
            // The read is attempted only for a foreign selection with native fallback allowed and
            // an available X11 capture reader.
            if (!allowNativeFallback || !foreignSelection || X11PngTargetRead.ForCapture() is not { } read)
                return null;
            var result = await read.TryReadWithOutcomeAsync(snapshotRevision, DesktopClipboardAdapter.Current.CurrentDeadline);
            _pngTargetWasTooLarge = result.Outcome == X11SelectionReader.Outcome.TooLarge;
            return result.Bytes;
        }
    }

    internal sealed record ContactFallbackSnapshot(
        LocalClipboardSnapshot Value,
        string? Html,
        bool HtmlReadable,
        bool IsOwned,
        string? Formats,
        uint WindowsRevision,
        long? MacRevision,
        bool IsRemote = false);

    private sealed class SelectedItemData : IAsyncDataTransfer, IDisposable
    {
        public SelectedItemData(IAsyncDataTransferItem item)
        {
            // The formats are copied once, at construction.
            Formats = item.Formats.ToArray();
            Items = [item];
        }

        public IReadOnlyList<DataFormat> Formats { get; }

        public IReadOnlyList<IAsyncDataTransferItem> Items { get; }

        /// <summary>
        /// Does nothing; the wrapped item is not disposed here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    internal sealed partial record ClipboardCaptureWitness(
        ClipboardRevision Revision,
        long OwnRevision,
        IAsyncDataTransfer? BorrowedData,
        string? IsolatedText);
}
