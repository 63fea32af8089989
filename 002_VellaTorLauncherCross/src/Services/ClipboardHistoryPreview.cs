/*
 * Builds size-limited previews of delivered clipboard events, as either text or PNG bytes, from an
 * HTTP response, a decoded payload or a local bundle. The response body is read under a byte cap
 * and its buffers are zeroed afterwards. Encrypted payloads, and anything other than plain text or
 * PNG, give an unavailable preview. Image bytes pass into FromOwnedImage, which either keeps them
 * in the preview or zeroes them. Dispose zeroes whatever the preview still holds.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Bounded, immediate-lifetime view of an already delivered clipboard event.
/// PNG bytes are owned by the preview and cleared when it is disposed.
/// </summary>
public sealed class ClipboardHistoryPreview : IDisposable
{
    internal const int MaxPreviewTextCharacters = 64 * 1024;
    // Event payloads may arrive Base64-inflated; 24 MiB bounds arbitrary
    // history responses while allowing the 16 MiB Base64 image cap.
    internal const int MaxResponseBytes = 24 * 1024 * 1024;

    private ClipboardHistoryPreview(string? text, byte[]? png, bool truncated = false)
    {
        Text = text;
        ImagePng = png;
        Truncated = truncated;
    }

    public bool Truncated { get; }
    public string? Text { get; private set; }
    public byte[]? ImagePng { get; private set; }
    public bool Available => Text is not null || ImagePng is not null;

    public static ClipboardHistoryPreview Unavailable() => new(null, null);

    internal static ClipboardHistoryPreview PlainText(string text)
    {
        var length = Math.Min(text.Length, MaxPreviewTextCharacters);
        // Keeps surrogate pairs whole. If 70,000 chars are cut to 65,536 and the last kept char is
        // a high surrogate, the length drops to 65,535. Text at or under the cap is kept whole and
        // is not marked truncated.
        if (length < text.Length && char.IsHighSurrogate(text[length - 1]))
        {
            length--;
        }

        return new(text[..length], null, truncated: length < text.Length);
    }

    internal static async Task<ClipboardEventPayload?> ReadPayloadAsync(
        HttpContent content, CancellationToken token)
    {
        var declared = content.Headers.ContentLength;
        // A declared length over the cap is rejected without reading. A missing or understated
        // header is still caught by the running byte count below.
        if (declared > MaxResponseBytes)
        {
            return null;
        }

        await using var input = await content.ReadAsStreamAsync(token);
        using var bounded = new MemoryStream();
        var buffer = new byte[8 * 1024];
        try
        {
            int read;
            while ((read = await input.ReadAsync(buffer, token)) != 0)
            {
                if (bounded.Length + read > MaxResponseBytes)
                {
                    return null;
                }
                bounded.Write(buffer, 0, read);
            }
            bounded.Position = 0;
            return await global::System.Text.Json.JsonSerializer
                .DeserializeAsync<ClipboardEventPayload>(
                    bounded,
                    new global::System.Text.Json.JsonSerializerOptions(
                        global::System.Text.Json.JsonSerializerDefaults.Web),
                    token);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            // Zeroes the stream's entire backing buffer, including capacity beyond the bytes that
            // were written.
            if (bounded.TryGetBuffer(out var segment))
            {
                CryptographicOperations.ZeroMemory(segment.AsSpan());
            }
        }
    }

    internal static ClipboardHistoryPreview FromPayload(ClipboardEventPayload payload)
    {
        if (payload.Encrypted)
        {
            return Unavailable();
        }
        if (payload.ContentType is null or "text/plain")
        {
            return payload.Text is { } decodedText
                ? PlainText(decodedText)
                : Unavailable();
        }

        // A missing content type was already treated as plain text. Base64 longer than 16 Mi
        // characters is rejected before decoding, and malformed Base64 is caught below.
        if (payload.ContentType != "image/png" ||
            payload.PayloadBase64 is not { } base64 ||
            base64.Length > 16 * 1024 * 1024)
        {
            return Unavailable();
        }

        try
        {
            return FromOwnedImage(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            return Unavailable();
        }
    }

    internal static ClipboardHistoryPreview FromBundle(ClipboardBundle bundle)
    {
        bundle.ThrowIfCleared();
        // Clones the bundle's image, so disposing the preview zeroes only its own copy and leaves
        // the bundle's bytes alone.
        return bundle.ImagePng is { } png
            ? FromOwnedImage((byte[])png.Clone())
            : PlainText(bundle.PlainText);
    }

    private static ClipboardHistoryPreview FromOwnedImage(byte[] owned)
    {
        try
        {
            // Needs at least 33 bytes: the 8-byte signature, then an IHDR chunk made of its
            // length, type, 13 data bytes and CRC.
            if (owned.Length < 33 ||
                !owned.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ||
                BinaryPrimitives.ReadUInt32BigEndian(owned.AsSpan(8, 4)) != 13 ||
                !owned.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            {
                return Unavailable();
            }
            var width = BinaryPrimitives.ReadUInt32BigEndian(owned.AsSpan(16, 4));
            var height = BinaryPrimitives.ReadUInt32BigEndian(owned.AsSpan(20, 4));
            // Each side must be 1 to 16384 pixels and the area at most 32,000,000. For example,
            // 8000×4000 passes, while 16384×16384 is refused.
            if (width == 0 || height == 0 || width > 16384 || height > 16384 ||
                (ulong)width * height > 32_000_000)
            {
                return Unavailable();
            }
            var result = new ClipboardHistoryPreview(null, owned);
            // Clearing the local hands the array to the preview, so the finally zeroes the bytes
            // only when they were rejected or an exception escaped.
            owned = null!;
            return result;
        }
        finally
        {
            if (owned is not null)
            {
                CryptographicOperations.ZeroMemory(owned);
            }
        }
    }

    public void Dispose()
    {
        if (ImagePng is not null)
        {
            CryptographicOperations.ZeroMemory(ImagePng);
        }
        ImagePng = null;
        Text = null;
    }
}
