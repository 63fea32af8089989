namespace VellaTor.Launcher.Cross.Controls;

// The Home view's named parts (SyncDashboardView.axaml) that the window looks up.
public partial class SyncDashboardView
{
    public SyncDashboardView() => InitializeComponent();
}
