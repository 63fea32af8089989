using System.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Whether the device-wide upload ledger the folder agents share is usable, checked at start and
/// again on request. While it is not, uploads are held and a banner says why; a missing agent
/// keeps folder agents from starting at all.
/// </summary>
internal static class UploadLedgerStartup
{
    private static readonly object Gate = new();
    private static readonly HashSet<int> OwnAgentIds = new();
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(2);
    private static int _checking;

    /// <summary>Raised (on any thread) when the held state or the check in progress changes.</summary>
    public static event Action? Changed;

    public static UploadLedgerFailureKind HeldKind { get; private set; }

    /// <summary>What the hold names: the ledger directory, or the program holding the ledger.</summary>
    public static string? HeldSubject { get; private set; }

    public static bool Checking => Volatile.Read(ref _checking) != 0;

    /// <summary>When a hold last ended.</summary>
    public static DateTimeOffset? LastClearedAt { get; private set; }

    /// <summary>How long after an agent reports a lost ledger it is checked again.</summary>
    public static TimeSpan AgentReportRecheckDelay { get; } = TimeSpan.FromSeconds(10);

    /// <summary>Folder agents cannot run at all: the agent is missing or outdated, or this app's earlier agents still hold the ledger.</summary>
    public static bool BlocksFolderAgents =>
        HeldKind is UploadLedgerFailureKind.AgentMissing or UploadLedgerFailureKind.AgentTooOld or UploadLedgerFailureKind.OwnFolderAgents;

    /// <summary>A retry can help; a missing agent or a needed restart cannot be fixed by checking again.</summary>
    public static bool CanRetry(UploadLedgerFailureKind kind) =>
        kind is not (UploadLedgerFailureKind.None or UploadLedgerFailureKind.AgentMissing
            or UploadLedgerFailureKind.AgentTooOld or UploadLedgerFailureKind.OwnFolderAgents);

    /// <summary>How often the ledger is probed by itself while held; null when only the user can resolve it.</summary>
    public static TimeSpan? AutomaticProbeInterval(UploadLedgerFailureKind kind) => kind switch
    {
        UploadLedgerFailureKind.Busy or UploadLedgerFailureKind.TimedOut => TimeSpan.FromSeconds(10),
        UploadLedgerFailureKind.None or UploadLedgerFailureKind.OtherAgents or UploadLedgerFailureKind.Other => TimeSpan.FromSeconds(30),
        UploadLedgerFailureKind.LedgerLost or UploadLedgerFailureKind.LedgerUnwritable => TimeSpan.FromMinutes(1),
        _ => null,
    };

    /// <summary>
    /// A lost ledger an agent just reported is checked again once, unless an automatic recheck ran
    /// within the last five minutes and no hold has ended since.
    /// </summary>
    public static bool ShouldRecheckAfterAgentReport(UploadLedgerFailureKind previousKind, UploadLedgerFailureKind kind,
        DateTimeOffset lastAutoRecheckUtc, DateTimeOffset nowUtc, DateTimeOffset? lastClearedAt) =>
        kind == UploadLedgerFailureKind.LedgerLost
        && (previousKind != UploadLedgerFailureKind.LedgerLost || lastClearedAt > lastAutoRecheckUtc)
        && nowUtc - lastAutoRecheckUtc >= TimeSpan.FromMinutes(5);

    /// <summary>A check that lifted the agent block starts the folder agents, unless sync was stopped, they already run, or onboarding is open.</summary>
    public static bool ShouldStartAgentsWhileHeld(bool blockedBefore, bool blockedAfter, bool stoppedByUser,
        bool agentsRunningOrStarting, bool onboardingVisible) =>
        blockedBefore && !blockedAfter && !stoppedByUser && !agentsRunningOrStarting && !onboardingVisible;

    /// <summary>A folder whose uploads were held now reports them moving: the ledger works again.</summary>
    public static void NoteFolderHoldReleased(SyncCause previous, SyncCause current)
    {
        if (previous != SyncCause.UploadsHeld || current == SyncCause.UploadsHeld) return;
        if (!CanRetry(HeldKind) || HeldKind == UploadLedgerFailureKind.LedgerUnwritable) return;
        Set(UploadLedgerFailureKind.None, null);
    }

    /// <summary>An agent this app started; while one runs, a held ledger lock is this app's own work.</summary>
    public static void RegisterOwnAgent(Process process, bool pairedMode, Action<string>? log)
    {
        int id;
        try { id = process.Id; }
        catch (InvalidOperationException) { return; }
        lock (Gate) OwnAgentIds.Add(id);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => { lock (Gate) OwnAgentIds.Remove(id); };
        log?.Invoke($"[ledger] agent {id} registered ({(pairedMode ? "paired" : "unpaired")})");
    }

    /// <summary>Checks the ledger now, unless a check is already running.</summary>
    public static async Task RetryNow()
    {
        if (Interlocked.Exchange(ref _checking, 1) != 0) return;
        Changed?.Invoke();
        try
        {
            var check = Task.Run(Probe);
            var (kind, subject) = await Task.WhenAny(check, Task.Delay(CheckTimeout)).ConfigureAwait(false) == check
                ? await check.ConfigureAwait(false)
                : (UploadLedgerFailureKind.TimedOut, null);
            Set(kind, subject);
            AgentProcessFactory.SetUploadBudgetReady(kind == UploadLedgerFailureKind.None);
        }
        finally
        {
            Volatile.Write(ref _checking, 0);
            Changed?.Invoke();
        }
    }

    private static (UploadLedgerFailureKind, string?) Probe()
    {
        if (AgentProcessFactory.BuildStartInfo("--version") is null) return (UploadLedgerFailureKind.AgentMissing, null);
        var directory = UploadLedgerLocation.Directory();
        try
        {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, ".write-check-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (UploadLedgerFailureKind.LedgerUnwritable, directory);
        }
        // Reservations left behind without the ledger's identity marker belong to a ledger that is gone.
        var entries = Directory.EnumerateFiles(directory).Select(Path.GetFileName).ToArray();
        if (!entries.Contains("ledger.id") && entries.Any(name => name is not ("ledger.lock" or "ledger.id")))
            return (UploadLedgerFailureKind.LedgerLost, null);
        var started = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using var _ = new FileStream(Path.Combine(directory, "ledger.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return (UploadLedgerFailureKind.None, null);
            }
            catch (IOException) when (started.Elapsed < LockWait)
            {
                Thread.Sleep(100);
            }
            catch (IOException)
            {
                bool ownAgentsRunning;
                lock (Gate) ownAgentsRunning = OwnAgentIds.Count > 0;
                return (ownAgentsRunning ? UploadLedgerFailureKind.Busy : UploadLedgerFailureKind.OtherAgents, null);
            }
            catch (UnauthorizedAccessException)
            {
                return (UploadLedgerFailureKind.LedgerUnwritable, directory);
            }
        }
    }

    private static void Set(UploadLedgerFailureKind kind, string? subject)
    {
        bool changed;
        lock (Gate)
        {
            changed = HeldKind != kind || HeldSubject != subject;
            if (HeldKind != UploadLedgerFailureKind.None && kind == UploadLedgerFailureKind.None) LastClearedAt = DateTimeOffset.UtcNow;
            HeldKind = kind;
            HeldSubject = subject;
        }
        if (changed) Changed?.Invoke();
    }
}
