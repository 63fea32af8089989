namespace VellaTor.Launcher.Cross;

// What a join-approval key recovery captured when it began, checked again before its result applies.
public partial class MainWindow
{
    private struct JoinGrantRecoveryCheck
    {
        public CancellationTokenSource lifecycle;
        public long generation;
        public PendingJoinRequest request;
        public string? token;
        public string? server;
        public string? owner;
        public string? device;
    }

    /// <summary>The captured contact clipboard lifetime is still the live one.</summary>
    private bool CanUseContactClipboard(CancellationTokenSource lifecycle, long generation) =>
        IsCurrentContactClipboardLifecycle(lifecycle, generation);

    // Window-lifetime registrations released when the window closes.
    private readonly List<IDisposable> _windowServiceRegistrations = new();
}
