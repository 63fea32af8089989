using Avalonia.Interactivity;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // The Join pass itself; the click and QA entry points wrap it in their single-flight gates.
    private Task RunJoinConfirmAsync(object? sender, RoutedEventArgs e) => ConfirmJoinAsync();

    // Allow/Deny of the pending join request; a storage retry re-runs an approval whose grant
    // could not be stored.
    private Task DecidePendingJoinAsync(bool approved, bool retryGrantStorage = false)
        => ApprovePendingJoinAsync(approved, retryGrantStorage);
}
