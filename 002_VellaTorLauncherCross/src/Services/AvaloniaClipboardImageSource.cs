using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads the image on the system clipboard through Avalonia's clipboard API. The bitmap it reads is
/// owned here and disposed with the source.
/// </summary>
internal sealed class AvaloniaClipboardImageSource(IClipboard clipboard) : IClipboardImageSource, IDisposable
{
    private static readonly string[] PngFormats = ["image/png", "PNG", "public.png"];
    private Bitmap? _bitmap;

    public async Task<Bitmap?> TryGetBitmapAsync()
    {
        try
        {
            return _bitmap ??= await clipboard.TryGetBitmapAsync();
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    public async Task<IReadOnlyList<string>> GetDataFormatsAsync()
        => (await clipboard.GetDataFormatsAsync()).Select(f => f.Identifier).ToArray();

    public async Task<object?> GetDataAsync(string format)
    {
        using var data = await clipboard.TryGetDataAsync();
        if (data is null)
            return null;
        var nativeFormat = data.Formats.FirstOrDefault(
            f => string.Equals(f.Identifier, format, StringComparison.OrdinalIgnoreCase));
        // Images go through TryGetBitmapAsync, not as raw values.
        if (nativeFormat is null || nativeFormat == DataFormat.Bitmap)
            return null;
        try
        {
            foreach (var item in data.Items)
            {
                if (await item.TryGetRawAsync(nativeFormat) is { } value)
                    return value;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        return null;
    }

    public async Task<byte[]?> TryGetPlatformImageBytesAsync()
    {
        var formats = await GetDataFormatsAsync();
        foreach (var format in formats.Where(f => PngFormats.Contains(f, StringComparer.OrdinalIgnoreCase)))
        {
            switch (await GetDataAsync(format))
            {
                case byte[] { Length: > 0 } bytes:
                    return bytes;
                case Stream stream:
                    await using (stream)
                    {
                        using var copy = new MemoryStream();
                        await stream.CopyToAsync(copy);
                        if (copy.Length > 0)
                            return copy.ToArray();
                    }
                    break;
            }
        }
        return null;
    }

    public void Dispose()
    {
        _bitmap?.Dispose();
        _bitmap = null;
    }
}
