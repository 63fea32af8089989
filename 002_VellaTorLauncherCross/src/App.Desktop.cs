using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

public sealed partial class App
{
    private QaControlServer? _qaControl;
    private PosixSignalRegistration? _sigterm;

    /// <summary>The single-instance claim Program.Main took; its pipe listens once the window is up.</summary>
    internal static SingleInstanceGuard? InstanceGuard { get; set; }

    partial void StartDesktop(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var window = new MainWindow();
        desktop.MainWindow = window;
        _qaControl = QaControlServer.TryStart();

        if (InstanceGuard is { } guard)
        {
            // The guard raises these on its pipe thread.
            guard.ActivationRequested += () => Dispatcher.UIThread.Post(() => RestoreWindowForUser(window));
            guard.UrlReceived += url => Dispatcher.UIThread.Post(() =>
            {
                RestoreWindowForUser(window);
                DeliverInviteUrl(url);
            });
            guard.ShellActionReceived += line => Dispatcher.UIThread.Post(() => DeliverShellAction(line));
            // Listening starts once, when the window is first up.
            EventHandler? listen = null;
            listen = (_, _) =>
            {
                window.Opened -= listen;
                guard.StartListening();
            };
            window.Opened += listen;
        }

        // Program.Main releases the single-instance guard once the lifetime returns.
        desktop.Exit += (_, _) => _qaControl?.Stop();
        // SIGTERM quits like closing the window, so the window's close stops the folder agents.
        _sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
        {
            ctx.Cancel = true;
            DiagLog.Step("LIFETIME", "SIGTERM; shutting down");
            Dispatcher.UIThread.Post(() => desktop.Shutdown());
        });
    }
}
