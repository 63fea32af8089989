using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Brings the app to the foreground on macOS after a user action whose result
/// belongs in the visible window.
/// </summary>
internal static class MacAppActivation
{
    private const string ObjectiveCLibrary = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjectiveCLibrary)] private static extern nint objc_getClass(string name);
    [DllImport(ObjectiveCLibrary)] private static extern nint sel_registerName(string name);
    [DllImport(ObjectiveCLibrary)] private static extern nint objc_msgSend(nint receiver, nint selector);
    /// <summary>
    /// objc_msgSend must be bound with the callee's exact signature. Here that is (id, SEL, BOOL),
    /// with BOOL marshalled as one byte.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_bool(
        nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool value);

    /// <summary>
    /// When set, it replaces the platform checks and the native call entirely.
    /// </summary>
    internal static Func<bool>? ActivateOverrideForTesting { get; set; }

    internal static bool BringToFront()
    {
        var activate = ActivateOverrideForTesting;
        if (activate is not null) return activate();
        if (!OperatingSystem.IsMacOS()) return false;
        // Skipped under UI automation and when this process is not the launcher host.
        if (Environment.GetEnvironmentVariable("VELLATOR_UI_AUTOMATION") == "1" ||
            !MacKeyAccessRecoveryProcess.IsLauncherHostName(Path.GetFileName(Environment.ProcessPath)))
            return false;
        try
        {
            // [NSApplication sharedApplication]; a nil result comes back as zero.
            var app = objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            if (app == nint.Zero) return false;
            objc_msgSend_void_bool(app, sel_registerName("activateIgnoringOtherApps:"), true);
            return true;
        }
        catch (Exception ex) when (
            ex is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
        {
            // A missing or mismatched Objective-C runtime simply means no activation.
            return false;
        }
    }
}
