using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Core;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private sealed record AccountParticipantBinding(
        string Owner,
        string Device,
        string Server,
        long Generation,
        Guid Participant,
        DateTimeOffset LoadedAt);

    private sealed record InflightParticipantLookup(
        string Owner,
        string Device,
        string Server,
        string Token,
        long Generation,
        System.Threading.Tasks.Task<Guid> Task);

    /// <summary>
    /// Record equality compares Args by array reference, so two toasts with identical arguments are
    /// never equal.
    /// </summary>
    private sealed record LocalizedActionToast(
        string TitleKey,
        string BodyKey,
        object[] Args,
        bool Failure,
        CancellationTokenSource Dismissal);

    /// <summary>
    /// Forwards the process-wide account-block signal to the current window WITHOUT
    /// keeping the window (or an unsubscribed Avalonia event-tree defect it might
    /// leave reachable via XAML attached property-changed trees) rooted if the
    /// window is GC'd without unregistering. The handler itself is static so
    /// garbage windows cannot live through it; per-window lifecycle actions go
    /// through the weak reference and become no-ops once the window is gone.
    /// </summary>
    internal sealed class ClientBlockForwarder
    {
        private readonly System.WeakReference<MainWindow> _window;

        public ClientBlockForwarder(MainWindow window)
        {
            _window = new System.WeakReference<MainWindow>(window);
        }

        /// <summary>
        /// Null once the window has been collected, so callers must check before use.
        /// </summary>
        public MainWindow? Owner => _window.TryGetTarget(out var w) ? w : null;

        public void Handle(object? sender, EventArgs e)
        {
            // Copying the target into a local keeps the window alive for the whole call once
            // TryGetTarget succeeds.
            var w = Owner;
            if (w is not null)
            {
                w.OnClientBlockChanged(sender, e);
                return;
            }
            // The window is gone: detach so the singleton stops referencing this forwarder.
            ClientBlockState.Instance.BlockedChanged -= Handle;
        }
    }

    private sealed record PreviousAccountFolderMask(
        IReadOnlySet<string> FolderIds,
        IReadOnlyList<string> LivePaths);

    private sealed record StartFreshFolder(
        string LocalPath,
        string DisplayName,
        bool Paused);

    private sealed class AnonymousMintFlight
    {
        /// <summary>
        /// null! only silences the nullable warning; the field stays null until a caller assigns
        /// it.
        /// </summary>
        public System.Threading.Tasks.Task<EmailVerifyOutcome> Task = null!;
        public bool Joined;
        public EmailAuthOutcome Outcome;
        public int? HttpStatus;
        public TimeSpan? RetryAfter;
        public string? ErrorCode;
        /// <summary>
        /// Continuations awaiting Settled run asynchronously, so whoever completes it does not run
        /// the waiters inline on its own thread.
        /// </summary>
        public readonly TaskCompletionSource Settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
