namespace VellaTor.Launcher.Cross.Services;

/// <summary>Why the last image read produced no PNG.</summary>
internal enum ClipboardImageReadFailure
{
    None,
    /// <summary>The image is over the 8 MiB clipboard limit.</summary>
    TooLarge,
    /// <summary>Image formats were offered but none yielded any bytes.</summary>
    NoReadableBytes,
    /// <summary>Bytes were read but could not be turned into a PNG.</summary>
    ConversionFailed,
}

/// <summary>
/// Reads the clipboard image of a source as PNG: the decoded bitmap first, then the native PNG
/// bytes, then any offered image format the converter can decode.
/// </summary>
internal sealed class ClipboardImageTransfer(IClipboardImageSource source, ClipboardImageConverter converter)
{
    internal const int MaxPngBytes = 8 * 1024 * 1024;

    public ClipboardImageReadFailure LastFailure { get; private set; }

    public async Task<string?> ReadPngBase64Async()
    {
        var png = await ReadPngAsync();
        return png is { Length: > 0 } ? Convert.ToBase64String(png) : null;
    }

    public async Task<byte[]?> ReadPngAsync()
    {
        LastFailure = ClipboardImageReadFailure.None;
        bool anyBytes = false;
        using (var bitmap = await source.TryGetBitmapAsync())
        {
            if (bitmap is not null)
            {
                anyBytes = true;
                if (Checked(converter.FromBitmap(bitmap)) is { } fromBitmap) return fromBitmap;
                if (LastFailure == ClipboardImageReadFailure.TooLarge) return null;
            }
        }
        if (await source.TryGetPlatformImageBytesAsync() is { Length: > 0 } native)
        {
            anyBytes = true;
            if (Checked(converter.FromEncoded(native)) is { } fromNative) return fromNative;
            if (LastFailure == ClipboardImageReadFailure.TooLarge) return null;
        }
        foreach (var format in (await source.GetDataFormatsAsync()).Where(IsLikelyImageFormat))
        {
            if (ExtractBytes(await source.GetDataAsync(format)) is not { Length: > 0 } bytes) continue;
            anyBytes = true;
            if (Checked(converter.FromEncoded(bytes)) is { } converted) return converted;
            if (LastFailure == ClipboardImageReadFailure.TooLarge) return null;
        }
        LastFailure = anyBytes ? ClipboardImageReadFailure.ConversionFailed : ClipboardImageReadFailure.NoReadableBytes;
        return null;
    }

    private byte[]? Checked(byte[]? png)
    {
        if (png is { Length: > MaxPngBytes })
        {
            LastFailure = ClipboardImageReadFailure.TooLarge;
            return null;
        }
        return png is { Length: > 0 } ? png : null;
    }

    /// <summary>Format names that carry an image on one of the platforms (MIME, UTI or Windows names).</summary>
    public static bool IsLikelyImageFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format)) return false;
        if (format.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return true;
        string[] parts = ["png", "tiff", "jpeg", "jpg", "gif", "bmp", "dib", "bitmap", "webp"];
        return parts.Any(part => format.Contains(part, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The bytes of a raw clipboard value (byte array, memory or stream); null for anything else.</summary>
    public static byte[]? ExtractBytes(object? value)
    {
        switch (value)
        {
            case byte[] bytes:
                return bytes;
            case ReadOnlyMemory<byte> memory:
                return memory.ToArray();
            case Memory<byte> memory:
                return memory.ToArray();
            case Stream stream:
                using (var copy = new MemoryStream())
                {
                    if (stream.CanSeek) stream.Position = 0;
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }
            default:
                return null;
        }
    }
}

/// <summary>Checks PNG bytes that came from another device before anything decodes them.</summary>
internal static class ClipboardReceivedPng
{
    private const int MaxDimension = 32768;
    private const long MaxPixels = 128L * 1024 * 1024;
    private static ReadOnlySpan<byte> Signature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// True when the bytes are not a PNG whose header declares a sane size: the signature, an IHDR
    /// chunk first, each side 1..32768 pixels and at most 128 Mi pixels in all.
    /// </summary>
    public static bool Refuse(byte[]? png)
    {
        if (png is null || png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(Signature)) return true;
        if (png[12] != (byte)'I' || png[13] != (byte)'H' || png[14] != (byte)'D' || png[15] != (byte)'R') return true;
        long width = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16, 4));
        long height = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20, 4));
        return width is < 1 or > MaxDimension || height is < 1 or > MaxDimension || width * height > MaxPixels;
    }
}
