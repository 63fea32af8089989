using Avalonia.Input;
using Avalonia.Input.Platform;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The marker the app puts beside clipboard content it wrote from a remote device, so that content
/// is not captured and sent back. The value "remote" marks; platform formats carry MIME-style
/// identifiers, which macOS (UTI only) does not take natively.
/// </summary>
internal static class ClipboardRemoteOriginData
{
    private const string Identifier = "application/x-vellator-remote-origin";
    private const string MarkedValue = "remote";

    /// <summary>Whether this platform carries the MIME-style marker natively.</summary>
    public static bool HasReliableNativeFormat => !OperatingSystem.IsMacOS();

    public static DataFormat<string> MarkerFormat { get; } = DataFormat.CreateStringPlatformFormat(Identifier);

    /// <summary>A bytes platform format for a marker identifier; null where it is not native.</summary>
    public static DataFormat<byte[]>? TryCreateNativeMarkerFormat(string identifier) =>
        HasReliableNativeFormat ? DataFormat.CreateBytesPlatformFormat(identifier) : null;

    /// <summary>Plain text with the remote marker on the same item.</summary>
    public static DataTransfer CreateText(string text)
    {
        var item = new DataTransferItem();
        item.SetText(text);
        item.Set(MarkerFormat, MarkedValue);
        var data = new DataTransfer();
        data.Add(item);
        return data;
    }

    /// <summary>True only when the clipboard's content carries the marker with the exact value "remote".</summary>
    public static async Task<bool> IsMarkedAsync(IClipboard clipboard)
    {
        using var data = await clipboard.TryGetDataAsync();
        return data is not null
            && data.Formats.Any(format => format.Identifier == MarkerFormat.Identifier)
            && string.Equals(await data.TryGetValueAsync(MarkerFormat), MarkedValue, StringComparison.Ordinal);
    }
}
