/*
 * Wraps one native clipboard payload so that every exposed item also offers a marker format
 * carrying a random per-instance token. All items share one PayloadLifetime, which disposes the
 * payload only through DisposeUnpublished or its finalizer; Dispose and ReleasePublisher leave it
 * alone. Every read goes through the lifetime, which hands out copies of byte arrays.
 */
using Avalonia.Input;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A lifetime wrapper for one immutable native clipboard payload. Every item
/// also exposes the ownership marker format.
/// </summary>
internal sealed class ClipboardOwnedDataTransfer : IDataTransfer, IDisposable,
    IAsyncDataTransfer, IClipboardPublication
{
    private const string MarkerIdentifier = "application/x-vellator-owned-clipboard";
    /// <summary>
    /// Null when no native marker format can be created; items then expose only their source
    /// formats.
    /// </summary>
    private static readonly DataFormat<byte[]>? MarkerFormat =
        ClipboardRemoteOriginData.TryCreateNativeMarkerFormat(MarkerIdentifier);

    private readonly OwnedItem[] _items;
    private readonly PayloadLifetime _lifetime;
    private int _ownershipFailureReported;

    public DataFormat<byte[]> OwnershipFormat => MarkerFormat!;

    internal static bool IsOwnershipMarkerFormat(string? identifier) =>
        identifier == MarkerIdentifier || identifier == MarkerFormat?.Identifier;

    public byte[] OwnershipToken { get; } = Guid.NewGuid().ToByteArray();

    internal ClipboardOwnedDataTransfer(
        DataTransfer data,
        ClipboardNativePayload payload)
    {
        ArgumentNullException.ThrowIfNull(data);
        var lifetime = _lifetime = new PayloadLifetime(
            payload ?? throw new ArgumentNullException(nameof(payload)));
        _items = data.Items
            .Select(item => new OwnedItem(item, lifetime, OwnershipToken))
            .ToArray();
        // Formats is the distinct union of the items' formats, so the marker appears once however
        // many items there are.
        Formats = _items.SelectMany(item => item.Formats).Distinct().ToArray();
    }

    public IReadOnlyList<DataFormat> Formats { get; }
    IReadOnlyList<IDataTransferItem> IDataTransfer.Items => _items;
    IReadOnlyList<IAsyncDataTransferItem> IAsyncDataTransfer.Items => _items;

    public void Dispose()
    {
        // Intentionally empty; the payload is released by DisposeUnpublished
        // or by its finalizer.
    }

    public void ReleasePublisher()
    {
        // Intentionally empty; see Dispose.
    }

    internal void DisposeUnpublished() => _lifetime.DisposeNow();

    public void ReportOwnershipUnconfirmed()
    {
        // The exchange lets only the first report from each instance reach telemetry.
        if (Interlocked.Exchange(ref _ownershipFailureReported, 1) == 0)
        {
            Telemetry.CaptureNotice(
                "Native clipboard ownership could not be confirmed; the last proven owner was retained.",
                "clipboard",
                ["clipboard.owned-transfer.ownership-unconfirmed"]);
        }
    }

    private sealed class PayloadLifetime (ClipboardNativePayload payload)
    {
        private int _disposed;

        internal object? Copy(object? value)
        {
            object? copy = value is byte[] bytes ? bytes.ToArray() : value;
            // Keeps this lifetime reachable until the copy is made, so its finalizer cannot
            // dispose the payload during a read.
            GC.KeepAlive(this);
            return copy;
        }

        internal void DisposeNow()
        {
            // Repeated calls do nothing, and suppressing the finalizer keeps the payload from
            // being disposed a second time.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            payload.Dispose();
            GC.SuppressFinalize(this);
        }

        ~PayloadLifetime() => payload.Dispose();
    }

    private sealed class OwnedItem(
        IDataTransferItem source,
        PayloadLifetime lifetime,
        byte[] token) : IDataTransferItem, IAsyncDataTransferItem
    {
        public IReadOnlyList<DataFormat> Formats { get; } = MarkerFormat is null
            ? source.Formats.ToArray()
            : source.Formats.Append(MarkerFormat).ToArray();

        /// <summary>
        /// The marker format returns the token, and any other format goes to the source item; byte
        /// arrays from either come back as fresh copies.
        /// </summary>
        public object? TryGetRaw(DataFormat format) => lifetime.Copy(
            format == MarkerFormat ? token : source.TryGetRaw(format));

        public Task<object?> TryGetRawAsync(DataFormat format) =>
            Task.FromResult(TryGetRaw(format));
    }
}
