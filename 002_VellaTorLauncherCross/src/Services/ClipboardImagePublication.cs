using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One image put on the clipboard from a remote device: the decoded bitmap plus the PNG bytes under
/// the platform's PNG name, with the remote marker (and a contact apply's owner nonce) beside them.
/// Disposing releases the bitmap.
/// </summary>
internal sealed class ClipboardImagePublication : IDisposable
{
    private readonly Bitmap? _bitmap;
    private readonly byte[] _png;
    private readonly byte[]? _contactOwner;

    public ClipboardImagePublication(Bitmap? bitmap, byte[] pngBytes, byte[]? contactOwner, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(pngBytes);
        if (pngBytes.Length == 0 || pngBytes.Length > maxBytes)
            throw new ArgumentException("Clipboard image is empty or over the " + maxBytes + " byte limit.", nameof(pngBytes));
        _bitmap = bitmap;
        _png = pngBytes;
        _contactOwner = contactOwner;
    }

    /// <summary>The PNG format name of this platform.</summary>
    private static string PngFormatName =>
        OperatingSystem.IsMacOS() ? "public.png" : OperatingSystem.IsWindows() ? "PNG" : "image/png";

    public Task PublishAsync(IClipboard clipboard, Action? requireCurrent)
    {
        var item = new DataTransferItem();
        if (_bitmap is not null)
            item.SetBitmap(_bitmap);
        item.Set(DataFormat.CreateBytesPlatformFormat(PngFormatName), _png.ToArray());
        item.Set(ClipboardRemoteOriginData.MarkerFormat, "remote");
        if (_contactOwner is not null)
            item.Set(ClipboardContactOwnerData.Format, _contactOwner);
        var data = new DataTransfer();
        data.Add(item);
        return ClipboardWriteCoordinator.SetDataAsync(clipboard, data, requireCurrent);
    }

    public void Dispose() => _bitmap?.Dispose();
}

/// <summary>Recognises this app's own clipboard writes among the data read back.</summary>
internal static class ClipboardImageDataTransfer
{
    /// <summary>The ownership marker of an owned transfer, which is bookkeeping and not content.</summary>
    public static bool IsOwnershipMarkerFormat(string? identifier) =>
        ClipboardOwnedDataTransfer.IsOwnershipMarkerFormat(identifier);

    /// <summary>An image this app published itself: one item, the remote marker and an image format.</summary>
    public static bool IsOwnedImage(IAsyncDataTransfer? data) =>
        data is { Items.Count: 1 }
        && data.Formats.Any(format => format.Identifier == ClipboardRemoteOriginData.MarkerFormat.Identifier)
        && data.Formats.Any(format => format == DataFormat.Bitmap || ClipboardImageTransfer.IsLikelyImageFormat(format.Identifier));
}
