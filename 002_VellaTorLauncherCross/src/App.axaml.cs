using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The launcher application: theme and shared resources (App.axaml), the main window, the
/// hand-over of links and shell actions that reach this instance.
/// </summary>
public sealed partial class App : Application
{
    /// <summary>
    /// A link the launcher was started with (or that arrived before any window listened); the
    /// main window takes and clears it when it opens.
    /// </summary>
    public static string? PendingInviteUrl { get; set; }

    /// <summary>A link forwarded by a second launch while this one runs, raised on the UI thread.</summary>
    public static event Action<string>? InviteUrlReceived;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            StartDesktop(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Creates the main window and the services that live as long as the app.</summary>
    partial void StartDesktop(IClassicDesktopStyleApplicationLifetime desktop);

    /// <summary>
    /// Brings <paramref name="window"/> back in front of the user: shown if hidden, restored if
    /// minimized, then activated.
    /// </summary>
    public static void RestoreWindowForUser(Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>Hands a forwarded link to the listening window, or keeps it for the next one.</summary>
    internal static void DeliverInviteUrl(string url)
    {
        if (InviteUrlReceived is { } handler) handler(url);
        else PendingInviteUrl = url;
    }
}
