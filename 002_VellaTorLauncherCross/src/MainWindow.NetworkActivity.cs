using Avalonia.Threading;

namespace VellaTor.Launcher.Cross;

// The sidebar's network activity dot: lit while contact clipboard work was marked recently.
public partial class MainWindow
{
    private SidebarNetworkActivity NetworkActivityState { get; } = new();

    private void UpdateSidebarNetworkActivity()
    {
        var now = DateTime.UtcNow;
        SidebarNetworkActivityDot.IsVisible = NetworkActivityState.ClipboardInProgress(now);
        // Checked again once the mark has run out, so the dot goes out without another event.
        if (SidebarNetworkActivityDot.IsVisible)
            DispatcherTimer.RunOnce(UpdateSidebarNetworkActivity, SidebarNetworkActivity.Window + TimeSpan.FromMilliseconds(50));
    }

    /// <summary>When clipboard work was last marked in progress; it counts as ongoing for <see cref="Window"/>.</summary>
    private sealed class SidebarNetworkActivity
    {
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

        private DateTime _clipboardMarkedAtUtc = DateTime.MinValue;

        public void MarkClipboardInProgress() => _clipboardMarkedAtUtc = DateTime.UtcNow;

        public bool ClipboardInProgress(DateTime nowUtc) => nowUtc - _clipboardMarkedAtUtc < Window;
    }
}
