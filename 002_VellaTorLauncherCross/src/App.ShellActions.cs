using VellaTor.Launcher.Cross.Services.ShellActions;

namespace VellaTor.Launcher.Cross;

public sealed partial class App
{
    private static readonly object ShellGate = new();
    private static readonly Queue<ShellActionRequest> PendingShellActions = new();
    private static Action<ShellActionRequest>? _shellActionSink;

    /// <summary>True when this launch came from a shell action (a context-menu verb), not the user.</summary>
    public static bool StartedForShellAction { get; private set; }

    /// <summary>The shell action this process was started with; it waits for the window's sink.</summary>
    internal static void QueueStartShellAction(string line)
    {
        StartedForShellAction = true;
        DeliverShellAction(line);
    }

    /// <summary>Sets the window's sink and runs the shell actions that arrived before it.</summary>
    public static void SetShellActionSink(Action<ShellActionRequest> sink)
    {
        ShellActionRequest[] waiting;
        lock (ShellGate)
        {
            _shellActionSink = sink;
            waiting = PendingShellActions.ToArray();
            PendingShellActions.Clear();
        }

        foreach (var request in waiting) sink(request);
    }

    /// <summary>Drops the sink if it is still <paramref name="sink"/>; later actions queue again.</summary>
    public static void ReleaseShellActionSink(Action<ShellActionRequest> sink)
    {
        lock (ShellGate)
        {
            if (_shellActionSink == sink) _shellActionSink = null;
        }
    }

    internal static void DeliverShellAction(string line)
    {
        if (!ShellActionRequest.TryParse(line, out var request)) return;
        Action<ShellActionRequest>? sink;
        lock (ShellGate)
        {
            sink = _shellActionSink;
            if (sink == null) PendingShellActions.Enqueue(request);
        }

        sink?.Invoke(request);
    }
}
