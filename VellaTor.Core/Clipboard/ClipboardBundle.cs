using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Clipboard;

/// <summary>
/// One clipboard item as it travels between devices: plain text with optional HTML, or a PNG image.
/// Disposing wipes the image bytes; reads after that throw through <see cref="ThrowIfCleared"/>.
/// </summary>
public sealed class ClipboardBundle : IDisposable
{
    /// <summary>Largest encoded bundle the launcher sends (the relay's clipboard limit).</summary>
    public const long MaxEncodedBytes = 8 * 1024 * 1024;

    private byte[]? _imagePng;
    private bool _cleared;

    private ClipboardBundle(string plainText, string? html, byte[]? imagePng)
    {
        PlainText = plainText;
        Html = string.IsNullOrEmpty(html) ? null : html;
        _imagePng = imagePng;
        BundleSha256 = Convert.ToHexStringLower(SHA256.HashData(ClipboardBundleCodec.Encode(this)));
    }

    public string PlainText { get; }

    public string? Html { get; }

    public byte[]? ImagePng => _imagePng;

    public bool IsImage => _imagePng is not null;

    public bool IsRich => Html is not null;

    /// <summary>Wire format: 1 plain text, 2 rich text (HTML), 3 image/png.</summary>
    public uint Version => IsImage ? 3u : IsRich ? 2u : 1u;

    /// <summary>Lower-case hex SHA-256 of the encoded bundle; the bundle's identity.</summary>
    public string BundleSha256 { get; }

    public static ClipboardBundle Create(string plainText, string? html = null)
        => Checked(new ClipboardBundle(plainText ?? string.Empty, html, null));

    public static ClipboardBundle CreateImage(byte[] png)
        => Checked(new ClipboardBundle(string.Empty, null, png));

    private static ClipboardBundle Checked(ClipboardBundle bundle)
    {
        long length = ClipboardBundleCodec.EncodedLength(bundle);
        if (length > MaxEncodedBytes)
        {
            bundle.Dispose();
            throw new ClipboardBundleTooLargeException(MaxEncodedBytes, length);
        }
        return bundle;
    }

    public void ThrowIfCleared() => ObjectDisposedException.ThrowIf(_cleared, this);

    public void Dispose()
    {
        if (_imagePng is not null) CryptographicOperations.ZeroMemory(_imagePng);
        _imagePng = null;
        _cleared = true;
    }
}

/// <summary>The bundle could not be decoded or its content is invalid.</summary>
public sealed class ClipboardBundleFormatException(string message) : Exception(message);

/// <summary>A copied item is over the clipboard size limit and is not synced.</summary>
public sealed class ClipboardBundleTooLargeException(long limitBytes, long observedBytes)
    : Exception($"Clipboard item is {observedBytes} bytes, over the {limitBytes} byte limit.")
{
    public long LimitBytes { get; } = limitBytes;

    public long ObservedBytes { get; } = observedBytes;
}

/// <summary>
/// Binary form of a <see cref="ClipboardBundle"/>: "VTCB", format byte (1/2/3), then either
/// plain text and HTML as length-prefixed UTF-8, or the PNG bytes length-prefixed.
/// </summary>
public static class ClipboardBundleCodec
{
    private static ReadOnlySpan<byte> Magic => "VTCB"u8;
    private const int HeaderBytes = 5;

    /// <summary>Bytes of user content inside an encoded bundle of <paramref name="bundleLength"/> bytes.</summary>
    public static long ContentLength(long bundleLength, bool isImage)
        => Math.Max(0, bundleLength - HeaderBytes - (isImage ? 4 : 8));

    public static long EncodedLength(ClipboardBundle bundle)
        => bundle.ImagePng is { } png
            ? HeaderBytes + 4L + png.Length
            : HeaderBytes + 8L + Encoding.UTF8.GetByteCount(bundle.PlainText) + Encoding.UTF8.GetByteCount(bundle.Html ?? string.Empty);

    public static byte[] Encode(ClipboardBundle bundle)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Magic);
        w.Write((byte)bundle.Version);
        if (bundle.ImagePng is { } png)
        {
            w.Write(png.Length);
            w.Write(png);
        }
        else
        {
            WriteString(w, bundle.PlainText);
            WriteString(w, bundle.Html ?? string.Empty);
        }
        w.Flush();
        return ms.ToArray();
    }

    public static ClipboardBundle Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderBytes || !data[..4].SequenceEqual(Magic))
            throw new ClipboardBundleFormatException("Clipboard bundle header is missing.");
        byte format = data[4];
        var rest = data[HeaderBytes..];
        try
        {
            switch (format)
            {
                case 3:
                    return ClipboardBundle.CreateImage(ReadBlock(ref rest).ToArray());
                case 1 or 2:
                    string plain = Encoding.UTF8.GetString(ReadBlock(ref rest));
                    string html = Encoding.UTF8.GetString(ReadBlock(ref rest));
                    if (format == 2 && html.Length == 0)
                        throw new ClipboardBundleFormatException("Rich clipboard bundle has no HTML.");
                    return ClipboardBundle.Create(plain, format == 2 ? html : null);
                default:
                    throw new ClipboardBundleFormatException($"Unknown clipboard bundle format {format}.");
            }
        }
        catch (ArgumentException ex)
        {
            throw new ClipboardBundleFormatException("Clipboard bundle is truncated: " + ex.Message);
        }
    }

    private static void WriteString(BinaryWriter w, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        w.Write(bytes.Length);
        w.Write(bytes);
    }

    private static ReadOnlySpan<byte> ReadBlock(ref ReadOnlySpan<byte> rest)
    {
        if (rest.Length < 4) throw new ArgumentException("length prefix missing");
        int length = BitConverter.ToInt32(rest[..4]);
        if (length < 0 || length > rest.Length - 4) throw new ArgumentException("block length out of range");
        var block = rest.Slice(4, length);
        rest = rest[(4 + length)..];
        return block;
    }
}
