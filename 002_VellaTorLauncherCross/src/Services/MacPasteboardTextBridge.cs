using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads the macOS general pasteboard directly: its plain text and its change count. Elsewhere (or
/// when the Objective-C runtime is unavailable) every read reports nothing.
/// </summary>
internal static class MacPasteboardTextBridge
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>The text and HTML flavours taken from one pasteboard state; HtmlInvalid marks HTML that could not be decoded.</summary>
    internal sealed record TextCapture(string? Html, bool HtmlInvalid);

    /// <summary>Succeeded is false when the pasteboard could not be read; Text is null when it holds no plain text.</summary>
    internal readonly record struct TextRead(bool Succeeded, string? Text);

    /// <summary>The pasteboard change count; null off macOS or when it cannot be read.</summary>
    public static async Task<long?> TryReadRevisionAsync() =>
        OperatingSystem.IsMacOS() ? (await ClipboardRevision.ReadAsync())?.Version : null;

    public static Task<TextRead> TryReadTextAsync()
    {
        if (!OperatingSystem.IsMacOS())
            return Task.FromResult(new TextRead(false, null));
        try
        {
            var pasteboard = SendPtr(objc_getClass("NSPasteboard"), sel_registerName("generalPasteboard"));
            if (pasteboard == IntPtr.Zero)
                return Task.FromResult(new TextRead(false, null));
            var type = SendPtrString(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), "public.utf8-plain-text");
            var text = SendPtrPtr(pasteboard, sel_registerName("stringForType:"), type);
            var utf8 = text == IntPtr.Zero ? IntPtr.Zero : SendPtr(text, sel_registerName("UTF8String"));
            return Task.FromResult(new TextRead(true, utf8 == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(utf8)));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return Task.FromResult(new TextRead(false, null));
        }
    }

    [DllImport(ObjC)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC)]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendPtr(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendPtrPtr(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendPtrString(IntPtr receiver, IntPtr selector,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string argument);
}
