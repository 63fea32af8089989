/*
 * Pairs a manual shell send's optional settled event with how the send ended, and derives a
 * verdict from the two.
 */
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private sealed record ShellSendResult(
        SendSettledEventArgs? Settled,
        ManualSendEnd End)
    {
        /// <summary>
        /// Recomputed on every read; a null Settled passes null as the sent value to Classify.
        /// </summary>
        public ShellSendVerdict Verdict => ShellSendFlow.Classify(Settled?.Sent, End);
    }
}
