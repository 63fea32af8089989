using Avalonia.Input;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Platform clipboard format for the contact apply owner marker.
/// </summary>
internal static class ClipboardContactOwnerData
{
    /// <summary>
    /// Falls back to a plain bytes platform format with the same identifier when no native marker
    /// format can be created.
    /// </summary>
    internal static readonly DataFormat<byte[]> Format =
        ClipboardRemoteOriginData.TryCreateNativeMarkerFormat(
            "application/x-vellator-contact-apply-owner") ??
        DataFormat.CreateBytesPlatformFormat(
            "application/x-vellator-contact-apply-owner");
}
