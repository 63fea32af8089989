using Avalonia.Media.Imaging;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Where a clipboard image is read from: the live clipboard or a captured data transfer.</summary>
internal interface IClipboardImageSource
{
    Task<Bitmap?> TryGetBitmapAsync();
    Task<IReadOnlyList<string>> GetDataFormatsAsync();
    Task<object?> GetDataAsync(string format);
    /// <summary>The raw bytes of a native PNG format, for when no decoded bitmap is offered.</summary>
    Task<byte[]?> TryGetPlatformImageBytesAsync();
}
