/*
 * Implements the receiving side of XDND drag-and-drop for one application window on 64-bit Linux
 * and turns a dropped text/uri-list into local file paths and names. TryStart opens a private
 * display, makes a helper window, marks both windows XdndAware and proxied to the helper, and then
 * starts a background thread. Run pumps X events on that thread and passes client messages to
 * HandleClientMessage, while a pending drop waits for SelectionNotify or a five-second deadline.
 * FinishDrop reads the selection, ParseUriList decodes it, and the onFiles and onHover callbacks
 * run on that thread. Dispose writes to a wake pipe so poll returns and the thread can exit.
 */
using System.Runtime.InteropServices;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Receives the XDND "text/uri-list" selection a Linux file manager sends when a
/// drag lands on this process's own XID.
///
/// The receive goes through a private X display connection and a hidden helper
/// window that both the helper and the application window proxy to. All X11
/// calls on that connection are made from a dedicated background thread; a wake
/// pipe lets Dispose stop that thread.
/// </summary>
internal sealed partial class LinuxXdndDropTarget : IDisposable
{
    /// <summary>
    /// Xlib event type codes for ClientMessage and SelectionNotify, compared against XEvent.Type.
    /// </summary>
    private const int ClientMessage = 33;
    private const int SelectionNotify = 31;
    /// <summary>
    /// Predefined atom ids for the ATOM and WINDOW property types, used as the type argument of
    /// XChangeProperty and XGetWindowProperty.
    /// </summary>
    private const long XaAtom = 4;
    private const long XaWindow = 33;

    private readonly nuint _app;
    private readonly Func<int, int, bool> _canAcceptAt;
    private readonly Action<IReadOnlyList<(string Path, string Name)>> _onFiles;
    private readonly Action<bool> _onHover;
    private readonly Thread _thread;

    private volatile bool _stop;
    private volatile bool _accepting;
    private bool _disposed;

    private nint _display;
    private nuint _helper;
    /// <summary>
    /// Interned once in Open and then only compared against incoming message types or passed to X
    /// calls.
    /// </summary>
    private nuint _aware, _proxy, _enter, _position, _status, _leave, _drop, _finished;
    private nuint _typeList, _selection, _uriList, _copy, _incr, _prop;
    /// <summary>
    /// Source window of the drag in progress, or 0 when there is none. Send skips a window of 0, so
    /// late replies after EndDrag are dropped.
    /// </summary>
    private nuint _source;
    /// <summary>
    /// Window named in the XdndEnter event, echoed as data.l[0] of XdndStatus and XdndFinished.
    /// </summary>
    private nuint _target;
    private bool _sourceOffersUriList;

    // Xdnd source windows may already be gone by the time the delayed
    // SelectionNotify is handled. The default X11 error handler terminates the
    // process, so a handler of our own is installed once per process.
    private static readonly object HandlerLock = new();
    /// <summary>
    /// The static field keeps the delegate reachable for as long as Xlib may call it through the
    /// native pointer.
    /// </summary>
    private static XErrorHandler? _errorHandler;
    private static nint _previousHandler;
    // The display this instance opened; cleared when it is closed.
    private static volatile nint _ownDisplay;

    private LinuxXdndDropTarget(nuint appWindow, Func<int, int, bool> canAcceptAt,
        Action<IReadOnlyList<(string Path, string Name)>> onFiles, Action<bool> onHover)
    {
        _app = appWindow;
        _canAcceptAt = canAcceptAt;
        _onFiles = onFiles;
        _onHover = onHover;
        _thread = new Thread(Run) { IsBackground = true, Name = "xdnd-drop-target" };
    }

    /// <summary>
    /// Starts the receiver for <paramref name="xid"/>. Returns null outside
    /// 64-bit Linux, for a zero window id, or if the display, helper window or
    /// wake pipe cannot be set up.
    /// </summary>
    public static LinuxXdndDropTarget? TryStart(nint xid,
        Func<int, int, bool> canAcceptAt,
        Action<IReadOnlyList<(string Path, string Name)>> onFiles,
        Action<bool> onHover)
    {
        if (!OperatingSystem.IsLinux() || nint.Size != 8 || xid == nint.Zero) return null;
        try
        {
            // The signed XID is widened through long to the unsigned window type that the X calls
            // take.
            var target = new LinuxXdndDropTarget((nuint)(long)xid, canAcceptAt, onFiles, onHover);
            // A thread that has not started is not alive, so Dispose here also closes the display
            // and any pipe ends that Open created.
            if (!target.Open()) { target.Dispose(); return null; }
            target._thread.Start();
            return target;
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("Linux file-drop target could not start", ex);
            return null;
        }
    }

    private bool Open()
    {
        _display = XOpenDisplay(nint.Zero);
        if (_display == nint.Zero) return false;
        _ownDisplay = _display;
        InstallErrorHandlerOnce();

        var root = XDefaultRootWindow(_display);
        // A 1x1 window at -10,-10 under the root, used only as the XDND proxy and as the requestor
        // for the selection.
        _helper = unchecked(XCreateSimpleWindow(_display, root, -10, -10, 1, 1, 0, 0, 0));
        if (_helper == 0) return false;

        // onlyIfExists is false, so each name is created on the server if it is not there yet.
        nuint Atom(string name) => XInternAtom(_display, name, false);
        _aware = Atom("XdndAware"); _proxy = Atom("XdndProxy");
        _enter = Atom("XdndEnter"); _position = Atom("XdndPosition"); _status = Atom("XdndStatus");
        _leave = Atom("XdndLeave"); _drop = Atom("XdndDrop"); _finished = Atom("XdndFinished");
        _typeList = Atom("XdndTypeList"); _selection = Atom("XdndSelection"); _uriList = Atom("text/uri-list");
        _copy = Atom("XdndActionCopy"); _incr = Atom("INCR");
        // Private to this program, so it is never mistaken for another client's data.
        _prop = Atom("VELLATOR_XDND_DATA");

        // XdndAware v5 on both windows, each proxied to the helper window.
        SetLongs(_helper, _aware, XaAtom, 5);
        // XDND requires a proxy window to carry an XdndProxy property that points to itself.
        SetLongs(_helper, _proxy, XaWindow, (long)_helper);
        SetLongs(_app, _aware, XaAtom, 5);
        // Sources read XdndProxy on the application window and deliver every XDND message to the
        // helper, so all of them arrive on this private connection.
        SetLongs(_app, _proxy, XaWindow, (long)_helper);
        // XSync makes the properties visible on the server before any source looks for them.
        XSync(_display, false);

        var pipeFds = new int[2];
        // O_CLOEXEC keeps the pipe descriptors out of child processes.
        if (pipe2(pipeFds, OCloexec) != 0) return false;
        _wakeRead = pipeFds[0];
        _wakeWrite = pipeFds[1];
        return true;
    }

    private void SetLongs(nuint window, nuint property, long type, long value)
    {
        // Xlib expects format-32 data as C longs, which take 8 bytes on 64-bit; mode 0 replaces
        // any earlier value with this single item.
        var data = Marshal.AllocHGlobal(8);
        try
        {
            Marshal.WriteInt64(data, value);
            XChangeProperty(_display, window, property, (nuint)type, 32, 0, data, 1);
        }
        finally
        {
            Marshal.FreeHGlobal(data);
        }
    }

    private void Run()
    {
        try
        {
            var connection = XConnectionNumber(_display);
            // Bounded so the drop timeout is observed even when neither the wake
            // pipe nor the private connection delivers any input.
            var pendingDrop = (DateTime?)null;
            while (!_stop)
            {
                // All queued events are drained before the call to poll, because Xlib may already
                // have buffered events that the socket will not signal again.
                while (XPending(_display) > 0)
                {
                    XNextEvent(_display, out var ev);
                    if (ev.Type == ClientMessage)
                        HandleClientMessage(ref ev, ref pendingDrop);
                    else if (ev.Type == SelectionNotify && pendingDrop.HasValue)
                    {
                        pendingDrop = null;
                        FinishDrop(ref ev);
                    }
                }

                var fds = new[]
                {
                    new PollFd { Fd = connection, Events = PollIn },
                    new PollFd { Fd = _wakeRead, Events = PollIn },
                };
                // For example, with 4,999.2 ms left the wait rounds up to 5,000; once the deadline
                // has passed it is clamped to 0, so poll returns at once.
                var waitMs = pendingDrop is { } deadline
                    ? (int)Math.Clamp(Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds), 0, 5_000)
                    : -1;
                _ = poll(fds, 2, waitMs);
                // Any readiness on the wake pipe means Dispose asked the thread to stop, and it
                // takes priority over pending X input.
                if (fds[1].Revents != 0) break;
                // Timeout path: the source is told the drop was not accepted, and the hover state
                // is cleared.
                if (pendingDrop is { } dropDeadline && DateTime.UtcNow > dropDeadline)
                {
                    pendingDrop = null;
                    SendFinished(_source, false);
                    EndDrag();
                }
            }
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("Linux file-drop target stopped", ex);
        }
    }

    private void HandleClientMessage(ref XEvent ev, ref DateTime? dropDeadline)
    {
        var message = ev.MessageType;
        if (message == _enter)
        {
            // In XdndEnter, data.l[0] holds the source window, and that window becomes the only
            // one whose later messages are handled.
            _source = (nuint)ev.L0;
            _target = ev.Window;
            _accepting = true;
            _sourceOffersUriList = OffersUriList(ev);
            _onHover(true);
        }
        else if (message == _position)
        {
            // Position and drop messages from any window other than the current source are
            // ignored.
            if ((nuint)ev.L0 != _source) return;
            // The root coordinates are packed as x in the high 16 bits and y in the low 16 bits;
            // for example 0x012C0078 gives x=300 and y=120.
            var x = (int)((ev.L2 >> 16) & 0xFFFF);
            var y = (int)(ev.L2 & 0xFFFF);
            // Both conditions must hold: the source offered text/uri-list at enter, and the
            // callback accepts the point. The answer is sent on every position message.
            _accepting = _sourceOffersUriList && _canAcceptAt(x, y);
            SendStatus(_source, _accepting);
        }
        else if (message == _leave)
        {
            EndDrag();
        }
        else if (message == _drop)
        {
            if ((nuint)ev.L0 != _source) return;
            if (!_accepting || !_sourceOffersUriList)
            {
                SendFinished(_source, false);
                EndDrag();
                return;
            }
            // Asks the source to write text/uri-list into the private property on the helper,
            // using the drop timestamp from data.l[2]. The answer comes back later as a
            // SelectionNotify in Run.
            XConvertSelection(_display, _selection, _uriList, _prop, _helper, (nuint)ev.L2);
            XFlush(_display);
            // The deadline also tells Run that a SelectionNotify is expected.
            dropDeadline = DateTime.UtcNow.AddSeconds(5);
        }
    }

    private bool OffersUriList(XEvent ev)
    {
        // When bit 0 of data.l[1] is clear, the source lists at most three types inline in
        // data.l[2] to data.l[4]. Otherwise the full list is in the XdndTypeList property of the
        // source window.
        if ((ev.L1 & 0x1) == 0)
            return (nuint)ev.L2 == _uriList || (nuint)ev.L3 == _uriList || (nuint)ev.L4 == _uriList;
        // The length of 256 is counted in 32-bit units, so at most 256 atoms are read.
        if (XGetWindowProperty(_display, _source, _typeList, 0, 256, false, (nuint)XaAtom,
                out _, out var format, out var count, out _, out var data) != 0 || data == nint.Zero)
            return false;
        try
        {
            if (format != 32) return false;
            for (var i = 0; i < (int)count; i++)
            {
                // Xlib returns format-32 items as C longs, so each atom takes 8 bytes on 64-bit.
                if ((nuint)Marshal.ReadInt64(data, i * 8) == _uriList) return true;
            }
            return false;
        }
        finally
        {
            XFree(data);
        }
    }

    private void FinishDrop(ref XEvent ev)
    {
        // The source is captured first, because EndDrag resets _source to 0 before the reply would
        // otherwise be sent.
        var source = _source;
        var files = (IReadOnlyList<(string, string)>)Array.Empty<(string, string)>();
        var ok = false;
        // A property of 0 means the source refused the conversion. The read uses AnyPropertyType,
        // deletes the property, and is capped at 65,536 32-bit units, which is 256 KiB.
        if (ev.SelProperty != 0 &&
            XGetWindowProperty(_display, _helper, _prop, 0, 65536, true, 0,
                               out var actualType, out var format, out var itemCount, out var bytesAfter, out var data) == 0 &&
            data != nint.Zero)
        {
            try
            {
                // An INCR transfer or a truncated result, where bytesAfter is greater than 0,
                // leaves ok false, and the drop is reported to the source as not accepted.
                if (actualType != _incr)
                {
                    if (format == 8 && bytesAfter == 0)
                    {
                        var bytes = new byte[(int)itemCount];
                        Marshal.Copy(data, bytes, 0, bytes.Length);
                        files = ParseUriList(System.Text.Encoding.UTF8.GetString(bytes));
                        ok = true;
                    }
                }
            }
            finally
            {
                XFree(data);
            }
        }
        // The finish reply and the end of hover come before onFiles, so the source and the UI
        // settle even if the callback is slow or throws. An accepted drop with an empty list
        // raises neither onFiles nor a notice.
        SendFinished(source, ok);
        EndDrag();
        if (ok && files.Count > 0) _onFiles(files);
        else if (!ok)
            Telemetry.CaptureNotice("Linux file drop: source did not deliver text/uri-list",
                "send-dnd", new[] { "linux-xdnd-no-uri-list" });
    }

    private void EndDrag()
    {
        _source = 0;
        _sourceOffersUriList = false;
        _accepting = false;
        _onHover(false);
    }

    /// <summary>
    /// XdndStatus puts the accept flag in data.l[1] bit 0 and the proposed action in data.l[4]; the
    /// rectangle fields are zero.
    /// </summary>
    private void SendStatus(nuint source, bool accept) =>
        Send(source, _status, (long)_target, accept ? 1 : 0, 0, 0, accept ? (long)_copy : 0);

    /// <summary>
    /// XdndFinished puts the accept flag in data.l[1] bit 0 and the action performed in data.l[2].
    /// </summary>
    private void SendFinished(nuint source, bool accepted) =>
        Send(source, _finished, (long)_target, accepted ? 1 : 0, accepted ? (long)_copy : 0, 0, 0);

    private void Send(nuint window, nuint message, long l0, long l1, long l2, long l3, long l4)
    {
        if (window == 0) return;
        var ev = new XEvent
        {
            Type = ClientMessage, Window = window, MessageType = message, Format = 32,
            L0 = l0, L1 = l1, L2 = l2, L3 = l3, L4 = l4
        };
        // An event mask of 0 delivers the event to the client that owns the window.
        XSendEvent(_display, window, false, 0, ref ev);
        XFlush(_display);
    }

    /// <summary>
    /// Decodes an RFC 2483 text/uri-list body: CR/LF separators, '#' comments, and
    /// percent-encoded local file URIs. Names are derived from the decoded path.
    /// Internal so a parser test can check the string handling without an X display.
    /// </summary>
    internal static IReadOnlyList<(string Path, string Name)> ParseUriList(string body)
    {
        var results = new List<(string, string)>();
        // Splitting on both CR and LF while removing empty entries treats CRLF, LF and blank lines
        // alike.
        foreach (var raw in body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            // Lines that are not file URIs, such as http links, are skipped silently.
            if (line.Length == 0 || line[0] == '#' || !line.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) continue;
            var rest = line["file://".Length..];
            // A URI with no slash after the scheme has no path and is dropped.
            var slash = rest.IndexOf('/');
            if (slash < 0) continue;
            // file://HOST/path with a non-local host is a remote path; skip it.
            var host = rest[..slash];
            if (host.Length > 0 && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) continue;
            var path = Uri.UnescapeDataString(rest[slash..]);
            results.Add((path, Path.GetFileName(path.TrimEnd('/'))));
        }
        return results;
    }

    public void Dispose()
    {
        // A second call does nothing, so Dispose may be called again after a failed start.
        if (_disposed) return;
        _disposed = true;
        _stop = true;
        if (_wakeWrite >= 0)
        {
            var wake = (byte)1;
            // A single byte is enough to make poll in Run report the read end and break out of its
            // loop.
            _ = write(_wakeWrite, ref wake, 1);
        }
        if (_thread.IsAlive) _thread.Join(500);
        // The pipe is closed only after the thread exits, because Run still polls its read end.
        if (!_thread.IsAlive)
        {
            if (_wakeRead >= 0) close(_wakeRead);
            if (_wakeWrite >= 0) close(_wakeWrite);
            _wakeRead = _wakeWrite = -1;
        }
        // Never close a connection whose thread might still be inside an X11 call.
        // If the thread did not exit within the join above, the connection is left
        // open until the process exits rather than risking a use-after-free.
        if (_display != nint.Zero && !_thread.IsAlive)
        {
            // The static record of the display is cleared before it is closed.
            _ownDisplay = nint.Zero;
            if (_helper != 0) XDestroyWindow(_display, _helper);
            XCloseDisplay(_display);
            _display = nint.Zero;
        }
    }

    private static unsafe void InstallErrorHandlerOnce()
    {
        lock (HandlerLock)
        {
            // Only the first instance in the process installs the handler; later instances reuse
            // it, and the handler that was active before is kept in _previousHandler.
            if (_errorHandler is not null) return;
            _errorHandler = ErrorHandler;
            InstallPrevious(XSetErrorHandlerRaw(_errorHandler));
        }
    }

    private static void InstallPrevious(nint previous) => _previousHandler = previous;

    /// <summary>
    /// Matches the C struct pollfd: an int descriptor followed by two short bit masks.
    /// </summary>
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    /// <summary>
    /// Field order follows Xlib's XErrorEvent on 64-bit.
    /// </summary>
    private struct XErrorEvent
    {
        public int Type;
        public nint Display;
        public nuint ResourceId;
        public nuint Serial;
        public byte ErrorCode;
        public byte RequestCode;
        public byte MinorCode;
    }

    private unsafe delegate int XErrorHandler(nint display, XErrorEvent* error);

    // 64-bit layout of the X event union, covering the ClientMessage fields and
    // the property field of a SelectionNotify.
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XEvent
    {
        [FieldOffset(0)] public int Type;
        /// <summary>
        /// At offset 32 this is the event window for a ClientMessage and the requestor for a
        /// SelectionNotify.
        /// </summary>
        [FieldOffset(32)] public nuint Window;
        // XClientMessageEvent.message_type
        [FieldOffset(40)] public nuint MessageType;
        [FieldOffset(48)] public int Format;
        // XClientMessageEvent.data.l: five 64-bit longs on LP64.
        [FieldOffset(56)] public long L0;
        [FieldOffset(64)] public long L1;
        [FieldOffset(72)] public long L2;
        [FieldOffset(80)] public long L3;
        [FieldOffset(88)] public long L4;
        // XSelectionEvent.property, at the same offset as data.l[0].
        [FieldOffset(56)] public nuint SelProperty;
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(nint name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint display);
    [DllImport("libX11.so.6")] private static extern nuint XDefaultRootWindow(nint display);
    [DllImport("libX11.so.6")] private static extern nuint XCreateSimpleWindow(nint display, nuint parent, int x, int y, uint width, uint height, uint border, nuint borderColor, nuint background);
    [DllImport("libX11.so.6")] private static extern int XDestroyWindow(nint display, nuint window);
    [DllImport("libX11.so.6")] private static extern nuint XInternAtom(nint display, [MarshalAs(UnmanagedType.LPStr)] string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] private static extern int XChangeProperty(nint display, nuint window, nuint property, nuint type, int format, int mode, nint data, int count);
    [DllImport("libX11.so.6")] private static extern int XGetWindowProperty(nint display, nuint window, nuint property, long offset, long length, bool delete, nuint reqType, out nuint actualType, out int actualFormat, out nuint count, out nuint bytesAfter, out nint data);
    [DllImport("libX11.so.6")] private static extern int XFree(nint data);
    [DllImport("libX11.so.6")] private static extern int XSync(nint display, bool discard);
    [DllImport("libX11.so.6")] private static extern int XFlush(nint display);
    [DllImport("libX11.so.6")] private static extern int XPending(nint display);
    [DllImport("libX11.so.6")] private static extern int XNextEvent(nint display, out XEvent ev);
    [DllImport("libX11.so.6")] private static extern int XConnectionNumber(nint display);
    [DllImport("libX11.so.6")] private static extern int XSendEvent(nint display, nuint window, bool propagate, long mask, ref XEvent ev);
    [DllImport("libX11.so.6")] private static extern int XConvertSelection(nint display, nuint selection, nuint target, nuint property, nuint requestor, nuint time);
    [DllImport("libX11.so.6", EntryPoint = "XSetErrorHandler")]
    private static extern nint XSetErrorHandlerRaw(XErrorHandler handler);
    [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, ulong count, int timeoutMs);
    private const short PollIn = 0x0001;
    [DllImport("libc")] private static extern int pipe2([Out] int[] fds, int flags);
    private const int OCloexec = 0x80000;
    [DllImport("libc")] private static extern nint write(int fd, ref byte buffer, nuint count);
    [DllImport("libc")] private static extern int close(int fd);
    private int _wakeRead = -1, _wakeWrite = -1;
}

/// <summary>
/// Gives code outside the class access to ParseUriList without an X display.
/// </summary>
internal static class LinuxXdndDropTargetTestHook
{
    internal static IReadOnlyList<(string Path, string Name)> Parse(string body) =>
        LinuxXdndDropTarget.ParseUriList(body);
}
