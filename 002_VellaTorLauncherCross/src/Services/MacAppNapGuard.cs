using System;
using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Keeps macOS App Nap from throttling the launcher while a background duty (clipboard sync,
/// the QA control channel) is held. Holding is idempotent: a second SetHeld(true) keeps the one
/// activity, and SetHeld(false) on a released guard does nothing. Off macOS there is no App Nap,
/// so the guard only records whether it is held.
/// </summary>
internal sealed class MacAppNapGuard
{
    private readonly Func<IntPtr>? _begin;
    private readonly Action<IntPtr>? _end;
    private readonly object _gate = new();
    private IntPtr _token;

    private bool _held;

    private MacAppNapGuard(Func<IntPtr>? begin, Action<IntPtr>? end)
    {
        _begin = begin;
        _end = end;
    }

    internal static MacAppNapGuard ForCurrentPlatform() =>
        OperatingSystem.IsMacOS()
            ? new MacAppNapGuard(MacActivity.Begin, MacActivity.End)
            : new MacAppNapGuard(null, null);

    internal void SetHeld(bool held)
    {
        lock (_gate)
        {
            if (held == _held) return;
            if (held)
                _token = _begin?.Invoke() ?? IntPtr.Zero;
            else if (_token != IntPtr.Zero)
            {
                _end?.Invoke(_token);
                _token = IntPtr.Zero;
            }
            _held = held;
        }
    }

    /// <summary>NSProcessInfo beginActivityWithOptions:reason: / endActivity: through the Objective-C runtime.</summary>
    private static class MacActivity
    {
        private const string ObjC = "/usr/lib/libobjc.A.dylib";
        // NSActivityUserInitiatedAllowingIdleSystemSleep: no App Nap, but the Mac may still sleep.
        private const ulong Options = 0x00FFFFFFUL & ~(1UL << 20);

        [DllImport(ObjC)] private static extern IntPtr objc_getClass(string name);
        [DllImport(ObjC)] private static extern IntPtr sel_registerName(string name);
        [DllImport(ObjC)] private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);
        [DllImport(ObjC)] private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg);
        [DllImport(ObjC)] private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, ulong options, IntPtr reason);

        private static IntPtr ProcessInfo() =>
            objc_msgSend(objc_getClass("NSProcessInfo"), sel_registerName("processInfo"));

        internal static IntPtr Begin()
        {
            var text = Marshal.StringToCoTaskMemUTF8("Background sync is running");
            try
            {
                var reason = objc_msgSend(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), text);
                var activity = objc_msgSend(ProcessInfo(), sel_registerName("beginActivityWithOptions:reason:"), Options, reason);
                // The returned token is autoreleased; it is kept until endActivity: runs.
                return activity == IntPtr.Zero ? IntPtr.Zero : objc_msgSend(activity, sel_registerName("retain"));
            }
            finally { Marshal.FreeCoTaskMem(text); }
        }

        internal static void End(IntPtr activity)
        {
            objc_msgSend(ProcessInfo(), sel_registerName("endActivity:"), activity);
            objc_msgSend(activity, sel_registerName("release"));
        }
    }
}
