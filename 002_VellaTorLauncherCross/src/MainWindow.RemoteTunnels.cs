namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>1 while a tunnel-target refresh runs (taken and cleared with Interlocked).</summary>
    private int _remoteTunnelRefreshActive;
}
