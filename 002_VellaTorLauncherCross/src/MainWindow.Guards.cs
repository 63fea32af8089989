using System.Diagnostics;
using System.Net.Http;
using Avalonia.Threading;
using VellaTor.Core.Devices;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ShellActions;

namespace VellaTor.Launcher.Cross;

/// <summary>Gates, generations, one-shot flags and timers used across the window.</summary>
public partial class MainWindow
{
    // Run once by the sign-in surface after a successful sign-in, then cleared.
    private Action? _pendingAfterSignIn;

    private readonly SemaphoreSlim _incomingPollGate = new(1, 1);
    private readonly SemaphoreSlim _shareLinksRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _deviceOperationGate = new(1, 1);
    private readonly object _mintAnonGate = new();

    // Receive failures reported in the current episode, and when each may remind again.
    private readonly HashSet<string> _reportedReceiveFailures = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _receiveFailureReminderDue = new(StringComparer.Ordinal);

    private readonly HashSet<string> _keyStoreUnavailableSources = new(StringComparer.Ordinal);
    private KeyStoreStatusReporter? _keyStoreStatusReporter;
    private readonly HashSet<string> _relayUsageUnavailableReported = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _refusedWithdrawTransferStatus = new(StringComparer.Ordinal);

    private readonly RelayUsageRefreshGenerationGate _relayUsageRefreshGeneration = new();
    private readonly RelayUsageRefreshGenerationGate _targetedClipboardGeneration = new();
    private readonly RelayUsageRefreshGenerationGate _contactClipboardIncomingGeneration = new();

    // Account generations captured when the e-mail was confirmed / a share upload began; -1 is never current.
    private long _accountEmailConfirmedGeneration = -1;
    private long _shareUploadAccountGeneration = -1;

    private string? _lastTransfersLoadingSources;
    private string? _lastShareLinkListCounts;

    private HttpClient? _foldersOffHttp;
    private FolderBrowsePlainState? _folderBrowsePlainState;

    // 0/1 flags flipped with Interlocked.
    private int _folderBrowsePlainHttpReported;
    private int _clipboardHistoryNoDateReported;
    private int _rdUnavailableTeardownNoticed;
    private int _sentFilePresenceRefreshQueued;

    private readonly Stopwatch _shellActionsSince = Stopwatch.StartNew();
    private Task _shellMenuWrite = Task.CompletedTask;

    private DispatcherTimer? _presenceClockTimer;
    private DispatcherTimer? _deviceRefreshTimerCore;

    // Advances relative presence text ("10m ago") between roster polls.
    private DispatcherTimer _presenceClock => _presenceClockTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };

    // Devices-page roster poll while the page or the agents are running; each tick also supervises the
    // remote-access listener and shared-folder browsing (OnDevicePresenceClockElapsed).
    private DispatcherTimer _deviceRefreshTimer => _deviceRefreshTimerCore ??= CreateDeviceRefreshTimer();

    private DispatcherTimer CreateDeviceRefreshTimer()
    {
        var timer = new DispatcherTimer { Interval = DevicePresencePolicy.RosterRefreshInterval };
        timer.Tick += (_, e) =>
        {
            if (_isClosing) timer.Stop();
            else OnDevicePresenceClockElapsed(timer, e);
        };
        return timer;
    }

    /// <summary>A relay usage result applies only under the same account and while no newer request began.</summary>
    private bool IsCurrentRelayUsageRefresh(long accountGeneration, long requestGeneration)
        => !_isClosing
           && _accountGeneration.IsCurrent(accountGeneration)
           && _relayUsageRefreshGeneration.IsCurrent(requestGeneration);

    // Folder member checks run one at a time; a call made while one runs waits for its turn.
    private readonly SerialTaskGate _folderMembersRefreshGate = new();

    // Sends started from the shell menu run one at a time.
    private readonly SerialTaskGate _shellSendGate = new();
    private ShellRecents? _shellRecents;

    // Folder agent starts, one dispatch at a time with queued requests merged.
    private CoalescedStartupDispatch<AgentStartRequest, AgentStartDispatchOutcome>? _agentStartDispatch;

    private sealed class SerialTaskGate
    {
        private readonly SemaphoreSlim _gate = new(1, 1);

        public async Task RunAsync(Func<Task> work)
        {
            await _gate.WaitAsync();
            try
            {
                await work();
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
