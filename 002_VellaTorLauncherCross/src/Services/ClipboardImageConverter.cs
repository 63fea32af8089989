using System.Security.Cryptography;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Turns clipboard image data (a bitmap, or encoded PNG/JPEG/BMP/DIB/... bytes) into PNG.</summary>
internal sealed class ClipboardImageConverter(Action<string>? log = null)
{
    public byte[]? FromBitmap(Bitmap bitmap)
    {
        try
        {
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            return stream.ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke("Clipboard: bitmap could not be encoded as PNG (" + ex.GetType().Name + ").");
            return null;
        }
    }

    /// <summary>PNG bytes pass through; other encodings are decoded and re-encoded as PNG.</summary>
    public byte[]? FromEncoded(byte[] bytes)
    {
        if (!ClipboardReceivedPng.Refuse(bytes)) return bytes;
        try
        {
            using var bitmap = SKBitmap.Decode(WithBitmapFileHeader(bytes));
            if (bitmap is null) return null;
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data?.ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log?.Invoke("Clipboard: image bytes could not be converted to PNG (" + ex.GetType().Name + ").");
            return null;
        }
    }

    /// <summary>
    /// A Windows DIB (CF_DIB/CF_DIBV5) is a BMP without its 14-byte file header; the header is added
    /// so the decoder takes it. Other bytes are returned unchanged.
    /// </summary>
    private static byte[] WithBitmapFileHeader(byte[] bytes)
    {
        if (bytes.Length < 40 || bytes[0] == (byte)'B' && bytes[1] == (byte)'M') return bytes;
        int headerSize = BitConverter.ToInt32(bytes, 0);
        if (headerSize is not (40 or 52 or 56 or 108 or 124)) return bytes;
        int bitCount = BitConverter.ToUInt16(bytes, 14);
        int compression = BitConverter.ToInt32(bytes, 16);
        int colors = BitConverter.ToInt32(bytes, 32);
        if (colors == 0 && bitCount <= 8) colors = 1 << bitCount;
        // BI_BITFIELDS with the plain 40-byte header carries three masks after it.
        int masks = headerSize == 40 && compression == 3 ? 12 : 0;
        var file = new byte[14 + bytes.Length];
        file[0] = (byte)'B';
        file[1] = (byte)'M';
        BitConverter.TryWriteBytes(file.AsSpan(2), file.Length);
        BitConverter.TryWriteBytes(file.AsSpan(10), 14 + headerSize + masks + colors * 4);
        bytes.CopyTo(file, 14);
        return file;
    }
}

/// <summary>Compares clipboard images by their pixels, not their encoding.</summary>
internal static class ClipboardImageVerifier
{
    /// <summary>SHA-256 over size and RGBA pixels of the decoded image; null when it does not decode.</summary>
    public static string? ComputeNormalizedFingerprint(byte[]? png)
    {
        if (png is not { Length: > 0 }) return null;
        try
        {
            using var decoded = SKBitmap.Decode(png);
            if (decoded is null) return null;
            // Every image is compared as RGBA 8888, whatever the encoder chose.
            using var normalized = decoded.Copy(SKColorType.Rgba8888);
            if (normalized is null) return null;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(BitConverter.GetBytes(normalized.Width));
            hash.AppendData(BitConverter.GetBytes(normalized.Height));
            hash.AppendData(normalized.GetPixelSpan());
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Whether the image the source holds has the same pixels as the expected PNG.</summary>
    public static async Task<bool> MatchesAsync(IClipboardImageSource source, ClipboardImageConverter converter, byte[]? expectedPng)
    {
        var expected = ComputeNormalizedFingerprint(expectedPng);
        if (expected is null) return false;
        var observed = await new ClipboardImageTransfer(source, converter).ReadPngAsync();
        return string.Equals(expected, ComputeNormalizedFingerprint(observed), StringComparison.Ordinal);
    }
}
