namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class LinuxXdndDropTarget
{
    // Errors on our own connection (a vanished drag source) are swallowed; any other
    // connection's errors go to the handler that was installed before ours.
    private static unsafe int ErrorHandler(nint display, XErrorEvent* error)
    {
        if (display == _ownDisplay) return 0;
        var previous = _previousHandler;
        if (previous == nint.Zero) return 0;
        return ((delegate* unmanaged<nint, XErrorEvent*, int>)previous)(display, error);
    }
}
