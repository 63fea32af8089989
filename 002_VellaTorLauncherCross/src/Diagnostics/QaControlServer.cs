/*
 * Runs a loopback HTTP endpoint under /qa/ that lets an external automation client read and drive
 * the launcher's Avalonia UI. TryStart checks the runtime options, then Start binds the listener
 * and starts a background thread whose Loop takes one request at a time and passes it to Handle,
 * which routes on path and HTTP method. Reads and writes of windows and controls are marshalled
 * onto the dispatcher with Invoke or InvokeAsync, and the listener thread blocks on the result, so
 * requests are answered strictly in arrival order. Controls are found by automation id or Name
 * through EnumerateNamedControls, and replies are JSON with ok and error fields, or raw PNG for a
 * screenshot. Stop and a failing GetContext both clear the running flag and release the activity
 * guard.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// In-process QA remote control: an HTTP listener bound to 127.0.0.1:&lt;port&gt;,
/// active only while a QA control port is configured and the profile storage is
/// isolated, so it ships in release builds without making anything remote-controllable.
///
/// State-changing requests are serialised through the Avalonia dispatcher, so a
/// click or a navigation can never race the view model.
/// </summary>
internal sealed class QaControlServer
{
    /// <summary>
    /// Created with the instance but given its prefix and started only in Start; Stop and Close act
    /// on this same listener.
    /// </summary>
    private readonly HttpListener _listener = new();
    private readonly int _port;
    private Thread? _thread;
    /// <summary>
    /// Volatile because it is written by Stop on the caller's thread and by Loop on the qa-control
    /// thread, and read by the loop condition and IsRunning from either side.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Held from Start until Stop or until Loop ends; a caller may inject a guard, otherwise the
    /// platform default is used.
    /// </summary>
    private readonly MacAppNapGuard _activity;

    internal bool IsRunning => _running;

    internal QaControlServer(int port, MacAppNapGuard? activity = null)
    {
        // The constructor only records settings; nothing is bound until Start runs.
        _port = port;
        _activity = activity ?? MacAppNapGuard.ForCurrentPlatform();
    }

    /// <summary>Starts the server when QA control was requested; returns null otherwise.</summary>
    public static QaControlServer? TryStart()
    {
        // No configured port is the ordinary case, so it returns null without logging anything.
        if (LauncherRuntimeOptions.QaControlPort is not { } port)
        {
            return null;
        }

        if (!LauncherRuntimeOptions.HasIsolatedQaStorage)
        {
            DiagLog.Step("QA", "QA control port set but profile is not isolated; refusing to start channel");
            return null;
        }

        // Nothing is bound by construction; the port is only taken inside Start below.
        var server = new QaControlServer(port);
        try
        {
            server.Start();
            return server;
        }
        catch (Exception ex)
        {
            // Stop undoes whatever part of Start already ran; its listener calls swallow their own
            // exceptions, so it can be used on a half-started server, for example when the port is
            // already in use.
            server.Stop();
            DiagLog.Fail("QA", "QaControlServer.Start", $"port {port}", ex);
            return null;
        }
    }

    internal void Start()
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _listener.Start();
        // The guard is taken and the flag set before the thread starts, so Loop sees true on its
        // first check instead of exiting at once.
        _activity.SetHeld(true);
        _running = true;

        // A background thread does not keep the process alive at exit; the name makes it
        // identifiable in a debugger.
        _thread = new Thread(Loop) { IsBackground = true, Name = "qa-control" };
        _thread.Start();
        DiagLog.Ok("QA", $"QA control channel listening on http://127.0.0.1:{_port}/qa/");
        QaLogMirror.Write($"QA control channel listening on 127.0.0.1:{_port}");
    }

    public void Stop()
    {
        // The flag is cleared first so that Loop, whose pending GetContext fails once the listener
        // stops, leaves its loop instead of waiting again.
        _running = false;
        try { _listener.Stop(); } catch { } // why: GetContext throws on shutdown
        try { _listener.Close(); } catch { }
        // Loop also releases the guard when GetContext fails, so for one shutdown SetHeld(false)
        // can run twice.
        _activity.SetHeld(false);
    }

    private void Loop()
    {
        // Handle finishes, including any wait on the dispatcher, before the next GetContext, so
        // one slow UI call delays every later request.
        while (_running)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch
            {
                // Any GetContext failure, including the one Stop causes, ends the loop for good;
                // nothing restarts it and IsRunning then reports false.
                _running = false;
                _activity.SetHeld(false);
                break;
            }

            // A throwing route becomes a 500 with the exception message; TryWriteJson is used
            // because the handler may already have closed the response or the client may be gone.
            try { Handle(ctx); }
            catch (Exception ex) { TryWriteJson(ctx, 500, new { ok = false, error = ex.Message }); }
        }
    }

    // ----------------------------------------------------------------- routes

    private void Handle(HttpListenerContext ctx)
    {
        // Only the path is matched; /qa/control and /qa/log read their query string separately.
        // Cases without a method guard (health, state, screenshot, notification-tree, control,
        // log) answer any HTTP method.
        var path = ctx.Request.Url?.AbsolutePath ?? string.Empty;
        var method = ctx.Request.HttpMethod;

        switch (path)
        {
            case "/qa/contact-clipboard-lifecycle" when method == "GET":
            {
                // The dispatcher call only starts the window's async work and returns its task;
                // the listener thread then blocks on that task outside the UI thread. A null task
                // means no MainWindow was open.
                var task = Dispatcher.UIThread.Invoke(
                    () => Windows().OfType<MainWindow>().FirstOrDefault()
                        ?.QaContactClipboardLifecycleStateAsync());
                if (task is null)
                {
                    WriteJson(ctx, 404, new { ok = false, error = "no-main-window" });
                    return;
                }
                WriteJson(ctx, 200, task.GetAwaiter().GetResult());
                return;
            }

            case "/qa/contact-clipboard-lifecycle" when method == "POST":
            {
                // Each field is passed on as a raw string, empty when absent; the window decides
                // whether the combination is valid and a false answer becomes 400.
                var body = ReadBody(ctx);
                var action = JsonField(body, "action") ?? string.Empty;
                var offerId = JsonField(body, "offerId") ?? string.Empty;
                var offset = JsonField(body, "clockOffsetUnixMs") ?? string.Empty;
                var configured = Dispatcher.UIThread.Invoke(() =>
                    Windows().OfType<MainWindow>().FirstOrDefault()
                        ?.QaConfigureContactClipboardLifecycle(action, offerId, offset) ?? false);
                WriteJson(ctx, configured ? 200 : 400, new { ok = configured });
                return;
            }

            case "/qa/rehome-release-failure" when method == "POST":
            {
                // False comes back both when no MainWindow exists and when the window declines,
                // and both give 400.
                var presented = Dispatcher.UIThread.Invoke(() =>
                    Windows().OfType<MainWindow>().FirstOrDefault()
                        ?.QaShowDeviceRehomeReleaseFailure() ?? false);
                WriteJson(ctx, presented ? 200 : 400, new { ok = presented });
                return;
            }

            case "/qa/health":
                // Health makes no dispatcher call of its own, but it still waits behind any
                // earlier request on the single listener thread.
                WriteJson(ctx, 200, new { ok = true, pid = Environment.ProcessId, port = _port });
                return;

            case "/qa/state":
                // The whole snapshot is built inside one dispatcher call, so the control tree is
                // not read while the UI thread changes it.
                WriteJson(ctx, 200, Dispatcher.UIThread.Invoke(ReadState));
                return;

            case "/qa/screenshot":
            {
                // A missing window is reported as 404 JSON; success sends the raw PNG bytes
                // instead of JSON.
                var png = Dispatcher.UIThread.Invoke(CaptureScreenshot);
                if (png.Bytes is null)
                {
                    WriteJson(ctx, 404, new { ok = false, error = png.Error });
                    return;
                }
                WriteBytes(ctx, 200, "image/png", png.Bytes);
                return;
            }

            case "/qa/notification" when method == "POST":
            {
                // ReadBodyField gives an empty string when kind is absent; the window's own check
                // decides what that means and returns its verdict with an error text.
                var kind = ReadBodyField(ctx, "kind");
                var fired = Dispatcher.UIThread.Invoke(() =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    return w != null
                        ? w.QaShowNotificationCard(kind)
                        : (false, "no MainWindow");
                });
                WriteJson(ctx, fired.Item1 ? 200 : 400,
                    new { ok = fired.Item1, error = fired.Item2, kind });
                return;
            }

            case "/qa/banner" when method == "POST":
            {
                var body = ReadBody(ctx);
                var id = JsonField(body, "id") ?? "";
                // JsonBool falls back to visible = true and mandatory = false when a field is
                // absent or not boolean-like, so a body with only an id shows an optional banner.
                var visible = JsonBool(body, "visible", true);
                var mandatory = JsonBool(body, "mandatory", false);
                var changed = Dispatcher.UIThread.Invoke(() =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    return w != null
                        ? w.QaSetSlotBanner(id, visible, mandatory)
                        : (false, "no MainWindow");
                });
                WriteJson(ctx, changed.Item1 ? 200 : 400,
                    new { ok = changed.Item1, error = changed.Item2, id });
                return;
            }

            case "/qa/culture" when method == "POST":
            {
                // why: flips the live culture over HTTP without re-launching per language
                var code = ReadBodyField(ctx, "code");
                var (applied, currentCode) = Dispatcher.UIThread.Invoke(() =>
                {
                    var loc = Core.Localization.Loc.Instance;
                    // A blank code fails without calling TrySetCulture; currentCode is returned
                    // either way so the client can see which culture stayed active.
                    var ok = !string.IsNullOrWhiteSpace(code) && loc.TrySetCulture(code!);
                    return (ok, loc.CurrentCode);
                });
                WriteJson(ctx, applied ? 200 : 400,
                    new { ok = applied, requested = code, currentCode });
                return;
            }

            case "/qa/notification-tree":
                WriteJson(ctx, 200, Dispatcher.UIThread.Invoke(ReadNotificationTree));
                return;

            case "/qa/control":
            {
                // The id comes from the query string, as in /qa/control?id=Shell; an empty id
                // never matches, because EnumerateNamedControls yields no empty ids, so it gives
                // 404.
                var id = ctx.Request.QueryString["id"] ?? "";
                var info = Dispatcher.UIThread.Invoke(() => ReadControl(id));
                if (info is null)
                {
                    WriteJson(ctx, 404, new { ok = false, error = $"no control '{id}'" });
                    return;
                }
                WriteJson(ctx, 200, info);
                return;
            }

            case "/qa/click" when method == "POST":
            {
                var id = ReadBodyField(ctx, "id");
                var result = Dispatcher.UIThread.Invoke(() => Invoke(id));
                // Both a missing control and a type that cannot be clicked answer 404; the error
                // text tells them apart.
                WriteJson(ctx, result.Item1 ? 200 : 404, new { ok = result.Item1, error = result.Item2, id = result.Item3 });
                return;
            }

            case "/qa/accept-membership" when method == "POST":
            {
                // The async lambda runs the window's awaited work on the UI thread while the
                // listener thread blocks on the outer task for the final tuple.
                var result = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    if (w == null) return (ok: false, error: "no MainWindow");
                    return await w.QaAcceptPendingMembershipAsync();
                }).GetAwaiter().GetResult();
                WriteJson(ctx, result.ok ? 200 : 404, new { ok = result.ok, error = result.error });
                return;
            }

            case "/qa/folder-invite" when method == "POST":
            {
                var body = ReadBody(ctx);
                // folderId stays null when absent and is passed to the window as is; joinUrl is
                // returned to the client on success.
                var folderId = JsonField(body, "folderId");
                var result = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    if (w == null) return (ok: false, error: "no MainWindow", joinUrl: null);
                    return await w.QaCreateFolderInviteAsync(folderId);
                }).GetAwaiter().GetResult();
                WriteJson(ctx, result.ok ? 200 : 404,
                    new { ok = result.ok, error = result.error, joinUrl = result.joinUrl });
                return;
            }

            case "/qa/join-folder" when method == "POST":
            {
                var body = ReadBody(ctx);
                var joinUrl = JsonField(body, "joinUrl");
                var localPath = JsonField(body, "localPath");
                var result = Dispatcher.UIThread.Invoke<(bool ok, string? error)>(() =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    return w != null
                        ? w.QaStartFolderJoin(joinUrl, localPath)
                        : (ok: false, error: "no MainWindow");
                });
                // Success answers 202, since the window only starts the join and the request does
                // not wait for it to finish.
                WriteJson(ctx, result.ok ? 202 : 404, new { ok = result.ok, error = result.error });
                return;
            }

            case "/qa/contact-folder-state" when method == "POST":
            {
                // why: drive the real contact-folder state transitions at a
                // requested window size, then report the size actually applied.
                var body = ReadBody(ctx);
                var state = JsonField(body, "state");
                // Width and height are null when absent or not integers, and are passed through
                // unchanged to the window.
                var width = JsonInt(body, "width");
                var height = JsonInt(body, "height");
                var entered = Dispatcher.UIThread.Invoke<(bool ok, string? error, bool shellRoute)>(() =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    return w != null
                        ? w.QaRequestCaptureSize(width, height)
                        : (ok: false, error: "no MainWindow", shellRoute: false);
                });
                if (!entered.ok)
                {
                    // An early failure reports zero sizes, because no size was applied.
                    WriteJson(ctx, 400, new { ok = false, error = entered.error,
                        state, width = 0, height = 0 });
                    return;
                }
                // Wait for the shell route to settle before applying the
                // requested state, polling the same size request.
                for (var settle = 0; settle < 150 && !entered.shellRoute; settle++)
                {
                    // At most 150 polls 20 ms apart, about three seconds, re-sending the same size
                    // request; the listener thread sleeps between polls so the UI thread is free
                    // to move the route. If shellRoute never turns true the loop just ends and the
                    // state is applied anyway.
                    Thread.Sleep(20);
                    entered = Dispatcher.UIThread.Invoke<(bool ok, string? error, bool shellRoute)>(() =>
                    {
                        var w2 = Windows().OfType<MainWindow>().FirstOrDefault();
                        return w2 != null
                            ? w2.QaRequestCaptureSize(width, height)
                            : (ok: false, error: "no MainWindow", shellRoute: false);
                    });
                }
                var applied = Dispatcher.UIThread.Invoke<(bool ok, string? error, double actualWidth, double actualHeight)>(() =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    return w != null
                        ? w.QaApplyContactFolderVisualState(state, width, height)
                        : (ok: false, error: "no MainWindow", actualWidth: 0d, actualHeight: 0d);
                });
                // The reported width and height are the ones the window says it applied, not the
                // numbers the client sent.
                WriteJson(ctx, applied.ok ? 200 : 400,
                    new { ok = applied.ok, error = applied.error, state,
                        width = applied.actualWidth, height = applied.actualHeight });
                return;
            }

            case "/qa/set-text" when method == "POST":
            {
                var body = ReadBody(ctx);
                var id = JsonField(body, "id") ?? "";
                // A missing text field becomes an empty string, so the call clears the box.
                var text = JsonField(body, "text") ?? "";
                var result = Dispatcher.UIThread.Invoke(() => SetText(id, text));
                WriteJson(ctx, result.Item1 ? 200 : 404, new { ok = result.Item1, error = result.Item2, id = result.Item3 });
                return;
            }

            case "/qa/focus" when method == "POST":
            {
                var body = ReadBody(ctx);
                var id = JsonField(body, "id") ?? "";
                // Text stays null when absent so focusing leaves the box's content alone, while an
                // empty string would clear it.
                var text = JsonField(body, "text");
                var result = Dispatcher.UIThread.Invoke(() => FocusControl(id, text));
                WriteJson(ctx, result.Item1 ? 200 : 404,
                    new { ok = result.Item1, error = result.Item2, id = result.Item3, focused = result.Item4 });
                return;
            }

            case "/qa/log":
            {
                var tailText = ctx.Request.QueryString["tail"];
                // Tail defaults to 200 when absent or not an integer; TailLog raises anything
                // below 1 to 1.
                var tail = int.TryParse(tailText, out var parsedTail) ? parsedTail : 200;

                WriteJson(ctx, 200, new { ok = true, lines = TailLog(tail) });
                return;
            }

            case "/qa/pick" when method == "POST":
            {
                // why: a headless automation run never raises a native picker
                // that freezes the audited main window.
                var body = ReadBody(ctx);
                // Picks are queued on the bridge instead of acting on the UI, so no dispatcher
                // call is made here.
                if (!QaPickerBridge.TryParseRequest(body, out var kind, out var paths, out var parseError))
                {
                    WriteJson(ctx, 400, new { ok = false, error = parseError });
                    return;
                }

                var queuedKind = kind == QaPickerBridge.PickKind.Folder ? "folder" : "file";
                // Several file paths go in one EnqueueFiles call; every other case, a folder
                // request with several paths included, queues paths[0] alone.
                if (kind == QaPickerBridge.PickKind.File && paths.Count > 1)
                {
                    // why: a multi-file request queues the whole ordered
                    // selection at once, not just the first path.
                    QaPickerBridge.EnqueueFiles(paths);
                }
                else
                {
                    QaPickerBridge.Enqueue(kind, paths[0]);
                }
                // path is filled only for exactly one path; the full list is always echoed back.
                WriteJson(ctx, 200, new
                {
                    ok = true,
                    queued = queuedKind,
                    path = paths.Count == 1 ? paths[0] : null,
                    paths,
                });
                return;
            }

            case "/qa/open-recover" when method == "POST":
            {
                var body = ReadBody(ctx);
                // The folder field is null when absent and is handed to the window unchanged.
                var folderId = JsonField(body, "folder");

                var result = Dispatcher.UIThread.Invoke(() =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    if (w == null) return (ok: false, error: "no MainWindow");
                    // The opener returns nothing, so success here only means a MainWindow existed.
                    w.QaOpenRecoverDeleted(folderId);
                    return (ok: true, error: null);
                });
                WriteJson(ctx, result.ok ? 200 : 404, new { ok = result.ok, error = result.error, folderId });
                return;
            }

            case "/qa/open-add-server-folder" when method == "POST":
            {
                var result = Dispatcher.UIThread.Invoke(() =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    if (w == null) return (ok: false, error: "no MainWindow");
                    w.QaOpenAddServerFolder();
                    return (ok: true, error: null);
                });
                WriteJson(ctx, result.ok ? 200 : 404, new { ok = result.ok, error = result.error });
                return;
            }

            case "/qa/open-revoke-device" when method == "POST":
            {
                var body = ReadBody(ctx);
                var deviceId = JsonField(body, "device");

                var result = Dispatcher.UIThread.Invoke(() =>
                {
                    var w = Windows().OfType<MainWindow>().FirstOrDefault();
                    if (w == null) return (ok: false, error: "no MainWindow");
                    // A blank device id is refused before the window is touched; unlike the other
                    // open routes, a missing window also answers 400 here.
                    if (string.IsNullOrWhiteSpace(deviceId))
                        return (ok: false, error: "provide 'device'");
                    w.QaOpenRevokeDevice(deviceId);
                    return (ok: true, error: null);
                });
                WriteJson(ctx, result.ok ? 200 : 400, new { ok = result.ok, error = result.error, device = deviceId });
                return;
            }

            case "/qa/select" when method == "POST":
            {
                var body = ReadBody(ctx);
                var id = JsonField(body, "id") ?? "";
                // JsonField reads only string values, so index is expected as a JSON string such
                // as "2"; a numeric index reads as null.
                var value = JsonField(body, "value");
                var indexRaw = JsonField(body, "index");

                var result = Dispatcher.UIThread.Invoke(() => SelectComboItem(id, value, indexRaw));
                WriteJson(ctx, result.Item1 ? 200 : 404,
                    new { ok = result.Item1, error = result.Item2, id = result.Item3, value = result.Item4 });
                return;
            }

            case "/qa/clipboard":
            {
                if (method == "GET")
                {
                    // A failed read answers 500 with a short error code from
                    // ReadClipboardTextAsync.
                    var read = Dispatcher.UIThread.InvokeAsync(ReadClipboardTextAsync).GetAwaiter().GetResult();
                    WriteJson(ctx, read.ok ? 200 : 500, new { ok = read.ok, text = read.text, error = read.error });
                    return;
                }
                if (method == "POST")
                {
                    // A missing text field writes an empty string to the clipboard.
                    var text = ReadBodyField(ctx, "text");
                    var wrote = Dispatcher.UIThread.InvokeAsync(() => SetClipboardTextAsync(text))
                        .GetAwaiter().GetResult();
                    WriteJson(ctx, wrote.ok ? 200 : 500, new { ok = wrote.ok, error = wrote.error });
                    return;
                }
                // Any other method on the clipboard path gets the same 404 as an unknown endpoint.
                WriteJson(ctx, 404, new { ok = false, error = $"unknown endpoint {method} {path}" });
                return;
            }

            default:
                WriteJson(ctx, 404, new { ok = false, error = $"unknown endpoint {method} {path}" });
                return;
        }
    }

    // ---------------------------------------------------------------- reading

    /// <summary>UI-thread state snapshot: route + every named control + window info.</summary>
    private static object ReadState()
    {
        // Keys are the ids from EnumerateNamedControls, so each id appears once and describes the
        // control that wins its precedence.
        var controls = new Dictionary<string, object?>();
        foreach (var (id, control) in EnumerateNamedControls())
        {
            controls[id] = Describe(control);
        }

        var windows = new List<object>();
        foreach (var w in Windows())
        {
            windows.Add(new
            {
                title = w.Title ?? "",
                active = w.IsActive,
                visible = w.IsVisible,
            });
        }

        // statusTruth is null when no MainWindow is open; the route is null when no Shell control
        // or CurrentRoute property exists.
        return new
        {
            ok = true,
            route = CurrentRoute(),
            windows,
            controls,
            statusTruth = Windows()
                .OfType<MainWindow>()
                .FirstOrDefault()?.CaptureStatusTruthEvidence(),
        };
    }

    /// <summary>
    /// The screenshot target: among visible windows, the active one first,
    /// and among those an owned (child) window before its opener.
    /// </summary>
    internal static Window? SelectScreenshotWindow(IEnumerable<Window> windows)
        => windows
            .Where(w => w.IsVisible)
            .OrderByDescending(w => w.IsActive)
            .ThenByDescending(w => w.Owner != null)
            .FirstOrDefault();

    private static (byte[]? Bytes, string? Error) CaptureScreenshot()
    {
        // When none is visible the result is an error pair; otherwise the chosen window is
        // rendered below.
        var window = SelectScreenshotWindow(Windows());
        if (window is null)
        {
            return (null, "no visible window");
        }

        // why: render the window itself as the root visual, covering its
        // full client rectangle, overlays and all.
        var captureRoot = (Visual)window;
        // The client size is in device-independent units and is rounded up with a floor of 1, so a
        // 1024.4 by 0 client area gives a 1025 by 1 bitmap rather than an empty size.
        var pixels = new PixelSize(
            Math.Max(1, (int)Math.Ceiling(window.ClientSize.Width)),
            Math.Max(1, (int)Math.Ceiling(window.ClientSize.Height)));
        // At 96 DPI one bitmap pixel maps to one device-independent unit, whatever the monitor
        // scaling is.
        using var bitmap = new RenderTargetBitmap(pixels, new Vector(96, 96));
        bitmap.Render(captureRoot);
        using var stream = new MemoryStream();
        // Bitmap.Save encodes PNG, which matches the image/png type the route sends.
        bitmap.Save(stream);
        return (stream.ToArray(), null);
    }

    private static object? ReadControl(string id)
    {
        // A linear scan in the same order Find uses, so /qa/control describes the control a click
        // on that id would reach.
        foreach (var (controlId, control) in EnumerateNamedControls())
        {
            if (controlId == id)
            {
                return Describe(control);
            }
        }
        return null;
    }

    private static object ReadNotificationTree()
    {
        // why: notification proof is not satisfied by author-declared diagnostic
        // ids. The QA agent needs the rendered tree itself, while still limiting
        // the snapshot to notification-owned visuals rather than the whole window.
        var items = Windows()
            .SelectMany(window => window.GetVisualDescendants())
            .Where(HasNotificationAncestor)
            .Select(DescribeVisual)
            .ToList();
        return new { ok = true, items };
    }

    /// <summary>
    /// The match is ordinal and case-sensitive on the full type name, so a type from a namespace
    /// containing "Notification" qualifies too.
    /// </summary>
    private static bool HasNotificationAncestor(Visual visual) =>
        visual.GetType().FullName?.Contains("Notification", StringComparison.Ordinal) == true
        || visual.GetVisualAncestors().Any(ancestor =>
            ancestor.GetType().FullName?.Contains("Notification", StringComparison.Ordinal) == true);

    private static object DescribeVisual(Visual visual)
    {
        var control = visual as Control;
        // Only TextBlock and ContentControl yield text; every other visual, and every visual that
        // is not a Control, reports null.
        var text = control switch
        {
            TextBlock textBlock => textBlock.Text,
            ContentControl contentControl => contentControl.Content?.ToString(),
            _ => null,
        };
        return new
        {
            type = visual.GetType().FullName,
            text,
            content = visual is ContentControl row ? row.Content?.ToString() : null,
            opacity = visual.Opacity,
            visible = visual.IsVisible,
            bounds = new
            {
                x = visual.Bounds.X,
                y = visual.Bounds.Y,
                width = visual.Bounds.Width,
                height = visual.Bounds.Height,
            },
            foreground = ReadVisualProperty(visual, "Foreground"),
            background = ReadVisualProperty(visual, "Background"),
        };
    }

    /// <summary>
    /// Looks up a public property by name through reflection; a type without it gives null, and a
    /// brush is reported by its ToString.
    /// </summary>
    private static string? ReadVisualProperty(Visual visual, string propertyName) =>
        visual.GetType().GetProperty(propertyName)?.GetValue(visual)?.ToString();

    private static object Describe(Control c)
    {
        // Case order matters: ComboBox and ListBox are ItemsControls, so they report their visible
        // TextBlocks joined by newlines, while a Button, being a ContentControl, reports its
        // content.
        var text = c switch
        {
            TextBox tb => tb.Text,
            TextBlock tbl => tbl.Text,
            // why: an ItemsControl may hold several read-only Text surfaces.
            // Report the visible ones in order instead of guessing a first child.
            ItemsControl itemsControl => string.Join("\n", itemsControl
                .GetVisualDescendants()
                .OfType<TextBlock>()
                .Where(t => t.IsEffectivelyVisible)
                .Select(t => t.Text)
                .Where(t => !string.IsNullOrEmpty(t))),
            ContentControl cc => cc.Content?.ToString(),
            _ => null,
        };

        // Null means the control is not toggle-like; for a three-state ToggleButton IsChecked can
        // itself be null.
        bool? toggleState = c switch
        {
            ToggleButton btn => btn.IsChecked,
            VellaTor.Launcher.Cross.Controls.TetherSwitch sw => sw.IsOn,
            _ => null,
        };

        // The effective flags are false when any ancestor is hidden or disabled, not just the
        // control itself.
        return new
        {
            type = c.GetType().Name,
            visible = c.IsEffectivelyVisible,
            enabled = c.IsEffectivelyEnabled,
            text,
            toggle = toggleState,
        };
    }

    // ---------------------------------------------------------------- writing

    private static (bool Ok, string? Error, string Id) Invoke(string id) =>
        Invoke(Windows(), id);

    /// <summary>
    /// Invokes the control with this automation id. Switches, buttons, toggles,
    /// radio buttons and expanders are addressable, so the QA agent can drive the
    /// UI without privileged test hooks. Their normal behaviour is executed
    /// (a RadioButton becomes checked, an Expander toggles), as a real click would.
    /// </summary>
    internal static (bool Ok, string? Error, string Id) Invoke(
        IEnumerable<Window> windows,
        string id)
    {
        // Find returns the control that wins the id precedence, so a visible control beats a
        // hidden one with the same id.
        var control = Find(windows, id);
        if (control is null)
        {
            return (false, $"no control '{id}'", id);
        }

        if (!control.IsEffectivelyVisible
            && control.DataContext is DeviceViewModel { IsDetailsOpen: false } device)
        {
            // QA drives the real route: open the device details first so the
            // hidden control becomes reachable.
            device.IsDetailsOpen = true;
            // Running the pending dispatcher jobs here on the UI thread lets bindings and layout
            // react to the opened details before the click; other hidden controls are clicked
            // while still hidden.
            Dispatcher.UIThread.RunJobs();
        }

        // Case order matters: RadioButton derives from ToggleButton and ToggleButton from Button,
        // so the more specific types must come first.
        switch (control)
        {
            case VellaTor.Launcher.Cross.Controls.TetherSwitch tetherSwitch:
                // The switch is flipped through IsOn alone; no click event is raised for it.
                tetherSwitch.IsOn = !tetherSwitch.IsOn;
                break;

            case RadioButton radio:
                // A radio is only ever set to checked, never unchecked, as a click on an
                // already-checked radio behaves.
                if (radio.IsChecked != true)
                {
                    // SetCurrentValue changes the value without replacing a binding on IsChecked
                    // with a local value.
                    radio.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
                }
                RaiseButtonClick(radio);
                break;

            case ToggleButton toggle:
                // False or null become true and true becomes false, so an indeterminate state is
                // never entered this way.
                toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, toggle.IsChecked != true);
                RaiseButtonClick(toggle);
                break;

            case Expander expander:
                expander.IsExpanded = !expander.IsExpanded;
                // An expander gets no click event; it is toggled and scrolled into view.
                expander.BringIntoView();
                break;

            case Button button:
                RaiseButtonClick(button);
                break;

            default:
                // Any other type fails with its type name, and nothing is logged.
                return (false, $"control '{id}' is {control.GetType().Name}, not clickable", id);
        }

        QaLogMirror.Write($"QA click -> {id}");
        return (true, null, id);
    }

    /// <summary>
    /// Raises a button's routed Click and, when nothing handled it, executes
    /// the bound Command if it can execute.
    /// </summary>
    private static void RaiseButtonClick(Button btn)
    {
        // Raising the routed event directly reaches the Click handlers; the Command runs
        // afterwards only if no handler marked the event handled and CanExecute accepts the same
        // CommandParameter.
        var args = new RoutedEventArgs(Button.ClickEvent, btn);
        btn.RaiseEvent(args);
        if (!args.Handled
            && btn.Command is { } command
            && command.CanExecute(btn.CommandParameter))
        {
            command.Execute(btn.CommandParameter);
        }
    }

    private static (bool Ok, string? Error, string Id) SetText(string id, string text)
    {
        var control = Find(id);
        if (control is null)
        {
            return (false, $"no control '{id}'", id);
        }
        if (control is not TextBox tb)
        {
            return (false, $"control '{id}' is {control.GetType().Name}, not a TextBox", id);
        }
        // The Text property is set directly, so focus does not move and no key events are raised.
        tb.Text = text;
        // Only the length is logged, never the text itself.
        QaLogMirror.Write($"QA set-text -> {id} ({text.Length} chars)");
        return (true, null, id);
    }

    /// <summary>
    /// Gives keyboard focus to a control, just as a click or Tab press would.
    ///
    /// `set-text` writes a TextBox's value but never moves focus, so a
    /// keyboard-only step could not be scripted. An optional text is written
    /// after focusing, with the caret placed at its end.
    /// </summary>
    private static (bool Ok, string? Error, string Id, bool Focused) FocusControl(
        string id,
        string? text)
    {
        var control = Find(id);
        if (control is null)
        {
            return (false, $"no control '{id}'", id, false);
        }
        if (control is not IInputElement input)
        {
            return (false, $"control '{id}' is {control.GetType().Name}, not focusable", id, false);
        }

        // Focus can be refused, for example by a control that is not focusable; ok stays true and
        // the focused field reports what actually happened.
        input.Focus(NavigationMethod.Unspecified);

        // Text is applied only to a TextBox; any other focusable control ignores it without
        // reporting an error.
        if (text is not null && control is TextBox textBox)
        {
            textBox.Text = text;
            // The caret goes to the end, so for "abc" it sits at index 3.
            textBox.CaretIndex = text.Length;
        }

        QaLogMirror.Write($"QA focus -> {id} (focused={input.IsFocused})");
        return (true, null, id, input.IsFocused);
    }

    /// <summary>
    /// Selects an item on a combo box or list.
    /// Matching is exact and ordinal against both the item tag and its displayed
    /// content so language-independent identifiers and visible wording remain
    /// usable between languages.
    /// </summary>
    private static (bool Ok, string? Error, string Id, string? Value) SelectComboItem(
        string id,
        string? value,
        string? indexRaw)
    {
        var control = Find(id);
        if (control is null)
        {
            return (false, $"no control '{id}'", id, null);
        }

        if (control is ListBox list)
        {
            // The index comes from index, or else from value read as a number, so value "2" with
            // no index selects the third item; bad or out-of-range input fails.
            if (!int.TryParse(indexRaw ?? value, out var index) || !TrySelectListBoxItem(list, index))
            {
                return (false, $"invalid ListBox index for '{id}'", id, null);
            }

            // The reported value is the item's ToString, which for a data item can be its type
            // name.
            return (true, null, id, list.SelectedItem?.ToString());
        }

        if (control is not ComboBox combo)
        {
            return (false, $"control '{id}' is {control.GetType().Name}, not a ComboBox or ListBox", id, null);
        }

        // A valid index wins; an out-of-range or non-numeric index falls through to value
        // matching, so index "9" on three items with value "en" still selects by value.
        if (int.TryParse(indexRaw, out var directIndex)
            && directIndex >= 0
            && directIndex < combo.ItemCount)
        {
            combo.SelectedIndex = directIndex;
        }
        else if (!string.IsNullOrEmpty(value))
        {
            var found = -1;
            for (var i = 0; i < combo.ItemCount; i++)
            {
                var item = combo.Items[i];
                // Tag and content are taken from container items such as ComboBoxItem, and content
                // falls back to ToString for plain data items; the first item matching either one
                // wins.
                var tag = (item as ContentControl)?.Tag?.ToString()
                    ?? (item as Control)?.Tag?.ToString();
                var content = (item as ContentControl)?.Content?.ToString()
                    ?? item?.ToString();
                if (string.Equals(tag, value, StringComparison.Ordinal)
                    || string.Equals(content, value, StringComparison.Ordinal))
                {
                    found = i;
                    break;
                }
            }

            if (found < 0)
            {
                return (false, $"no ComboBox item on '{id}' with tag/content == '{value}'", id, null);
            }

            combo.SelectedIndex = found;
        }
        else
        {
            return (false, "provide 'index' or 'value'", id, null);
        }

        // The reply carries the displayed content of the chosen item, not its tag.
        var chosen = (combo.SelectedItem as ContentControl)?.Content?.ToString()
            ?? combo.SelectedItem?.ToString();
        QaLogMirror.Write($"QA select -> {id} index={combo.SelectedIndex}");
        return (true, null, id, chosen);
    }

    /// <summary>
    /// Reads the clipboard from the live Avalonia TopLevel, the same object the
    /// app itself uses.
    /// </summary>
    private static Task<(bool ok, string? text, string? error)> ReadClipboardTextAsync()
    {
        // When no window exposes a clipboard, null is passed on and the read reports
        // provider_unavailable.
        return ReadClipboardTextAsync(FirstClipboard());
    }

    /// <summary>
    /// Reads clipboard text through the desktop clipboard adapter, or through the
    /// isolated backend when that is enabled.
    /// </summary>
    internal static async Task<(bool ok, string? text, string? error)> ReadClipboardTextAsync(
        IClipboard? clipboard)
    {
        // The isolated backend takes precedence over any window clipboard, even a null one.
        if (IsolatedClipboardBackend.IsEnabled)
        {
            // An empty or non-textual isolated clipboard is an honest negative read.
            var isolated = IsolatedClipboardBackend.TryGetText();
            return isolated is null
                ? (ok: false, text: null, error: "read_unavailable")
                : (ok: true, text: isolated, error: null);
        }

        if (clipboard is null)
        {
            return (ok: false, text: null, error: "provider_unavailable");
        }

        try
        {
            // The adapter hands the read result to the callback; when it carries no data the reply
            // is ok with null text, unlike the isolated path, where null text counts as a failure.
            var read = await DesktopClipboardAdapter.Current.ReadAsync(
                clipboard,
                async read => (
                    ok: true,
                    text: read.Data is null ? null : await read.Data.TryGetTextAsync(),
                    error: (string?)null));
            return read;
        }
        catch (TimeoutException)
        {
            // A timeout gets its own code so the client can tell it apart from a provider failure.
            return (ok: false, text: null, error: "timeout");
        }
        catch
        {
            // Raw provider exception text may contain private clipboard data.
            return (ok: false, text: null, error: "read_unavailable");
        }
    }

    /// <summary>Writes text back through the live Avalonia clipboard.</summary>
    private static Task<(bool ok, string? error)> SetClipboardTextAsync(string text)
    {
        return SetClipboardTextAsync(FirstClipboard(), text);
    }

    /// <summary>
    /// Publishes QA clipboard text through the same desktop clipboard adapter
    /// used by the app's own clipboard actions.
    /// </summary>
    internal static async Task<(bool ok, string? error)> SetClipboardTextAsync(
        IClipboard? clipboard,
        string text)
    {
        if (IsolatedClipboardBackend.IsEnabled)
        {
            // The isolated backend takes precedence here too, and a refused write reports
            // write_refused.
            return IsolatedClipboardBackend.TrySetText(text)
                ? (ok: true, error: null)
                : (ok: false, error: "write_refused");
        }

        // The payload holds a single plain-text item.
        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(DataFormat.Text, text));
        var result = await DesktopClipboardAdapter.Current.PublishAsync(clipboard, data);
        // The adapter's reason string is passed back as the error text.
        return (result.Succeeded, result.Reason);
    }

    /// <summary>
    /// The clipboard QA commands act on must be the SAME object the code under
    /// audit wrote to: the first window that exposes a clipboard.
    /// </summary>
    private static IClipboard? FirstClipboard()
    {
        // Windows are checked in lifetime order and the first one with a clipboard is used.
        foreach (var w in Windows())
        {
            if (w.Clipboard is { } clipboard)
            {
                return clipboard;
            }
        }
        return null;
    }

    // --------------------------------------------------------------- plumbing

    private static IReadOnlyList<Window> Windows()
    {
        // Without an application or with a non-desktop lifetime the list is empty, so every lookup
        // finds nothing and MainWindow routes report that no window exists.
        return Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows
            : [];
    }

    /// <summary>
    /// Enumerates every named control across the app's windows.
    /// Automation ids take precedence over Name; the Name fallback keeps the
    /// wider set reachable. First match wins.
    /// </summary>
    private static IEnumerable<(string Id, Control Control)> EnumerateNamedControls() =>
        EnumerateNamedControls(Windows());

    internal static IEnumerable<(string Id, Control Control)> EnumerateNamedControls(
        IEnumerable<Window> windows)
    {
        // Ids are compared ordinally, so they are case-sensitive: "shell" does not find "Shell".
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Visible controls come first, so a hidden view cannot shadow a visible
        // control with the same id.
        foreach (var visual in windows.SelectMany(w => w.GetVisualDescendants())
                     .OrderByDescending(v => v.IsEffectivelyVisible))
        {
            if (visual is not Control control)
            {
                continue;
            }
            // A control with an automation id is reachable only by that id; its Name is then
            // ignored.
            var id = AutomationProperties.GetAutomationId(control);
            if (string.IsNullOrEmpty(id))
            {
                id = control.Name;
            }
            // Later controls whose id is already taken are never yielded, so they cannot be found
            // by that id.
            if (!string.IsNullOrEmpty(id) && seen.Add(id))
            {
                yield return (id, control);
            }
        }
    }

    private static Control? Find(string id) => Find(Windows(), id);

    /// <summary>
    /// Returns the first control in EnumerateNamedControls order, or null when nothing matches.
    /// </summary>
    private static Control? Find(IEnumerable<Window> windows, string id)
    {
        foreach (var (controlId, control) in EnumerateNamedControls(windows))
        {
            if (controlId == id)
            {
                return control;
            }
        }
        return null;
    }

    internal static bool TrySelectListBoxItem(ListBox list, int index)
    {
        // For example, with three items only 0, 1 and 2 are accepted, and index 3 returns false
        // without touching the selection.
        if (index < 0 || index >= list.ItemCount)
        {
            return false;
        }

        list.SelectedIndex = index;
        return true;
    }

    private static string? CurrentRoute()
    {
        try
        {
            // The route is read by reflection from a public CurrentRoute property on the control
            // whose id is Shell; any exception leaves the route null.
            if (Find("Shell") is { } shell)
            {
                var prop = shell.GetType().GetProperty("CurrentRoute");
                return prop?.GetValue(shell)?.ToString();
            }
        }
        catch
        {
            // read-only probe
        }
        return null;
    }

    private static List<string> TailLog(int tail)
    {
        try
        {
            var path = LauncherRuntimeOptions.GetVellaTorPath("launcher-user.log");
            // A missing log file gives an empty list rather than an error.
            if (!File.Exists(path))
            {
                return [];
            }
            var all = File.ReadAllLines(path);
            return all[Math.Max(0, all.Length - Math.Max(1, tail))..].ToList();
        }
        catch
        {
            return [];
        }
    }

    // -------------------------------------------------------------------- http

    private static string ReadBody(HttpListenerContext ctx)
    {
        // The request stream is read to its end, so routes that need several fields read the body
        // once and then parse the string repeatedly.
        using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A missing field becomes an empty string rather than null.
    /// </summary>
    private static string ReadBodyField(HttpListenerContext ctx, string field) =>
        JsonField(ReadBody(ctx), field) ?? "";

    /// <summary>
    /// Blank or invalid JSON, a root that is not an object and a non-string value all give null,
    /// since their exceptions are caught; field names must match exactly.
    /// </summary>
    private static string? JsonField(string body, string field)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty(field, out var v) ? v.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts JSON booleans or the strings "true" and "false" in any case, so "TRUE" gives true,
    /// while 1 or null give the default.
    /// </summary>
    internal static bool JsonBool(string body, string field, bool defaultValue)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return defaultValue;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty(field, out var value))
            {
                return defaultValue;
            }
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase) => true,
                JsonValueKind.String when string.Equals(value.GetString(), "false", StringComparison.OrdinalIgnoreCase) => false,
                _ => defaultValue,
            };
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Accepts a number that fits Int32 or a numeric string, so 640 and "640" both work; 12.5, a
    /// missing field or invalid JSON give null.
    /// </summary>
    private static int? JsonInt(string body, string field)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty(field, out var v))
            {
                return null;
            }
            return v.ValueKind switch
            {
                JsonValueKind.Number when v.TryGetInt32(out var n) => n,
                JsonValueKind.String when int.TryParse(v.GetString(), out var n) => n,
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive names only affect deserialization; serialized responses keep the property
    /// names as written in the anonymous types.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static void WriteJson(HttpListenerContext ctx, int status, object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        // The length is set before any bytes are written, and closing the stream completes the
        // response.
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    private static void WriteBytes(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.OutputStream.Close();
    }

    private static void TryWriteJson(HttpListenerContext ctx, int status, object payload)
    {
        try
        {
            // Used only from Loop's catch, where the response may already be closed or the client
            // may be gone.
            WriteJson(ctx, status, payload);
        }
        catch { /* the client is already gone */ }
    }
}
