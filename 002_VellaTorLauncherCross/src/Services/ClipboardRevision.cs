using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The OS clipboard's change marker: Windows sequence number and owner window, or the macOS
/// pasteboard change count (owner 0). Equal revisions mean the clipboard was not rewritten.
/// </summary>
internal readonly record struct ClipboardRevision(long Version, long Owner)
{
    /// <summary>Null where the platform exposes no revision (Linux) or the read failed.</summary>
    public static Task<ClipboardRevision?> ReadAsync()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Task.FromResult<ClipboardRevision?>(new ClipboardRevision(GetClipboardSequenceNumber(), GetClipboardOwner().ToInt64()));
            if (OperatingSystem.IsMacOS())
            {
                var pasteboard = SendPtr(objc_getClass("NSPasteboard"), sel_registerName("generalPasteboard"));
                if (pasteboard != IntPtr.Zero)
                    return Task.FromResult<ClipboardRevision?>(new ClipboardRevision(SendLong(pasteboard, sel_registerName("changeCount")), 0));
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return Task.FromResult<ClipboardRevision?>(null);
    }

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardOwner();

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern IntPtr sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendPtr(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern long SendLong(IntPtr receiver, IntPtr selector);
}
