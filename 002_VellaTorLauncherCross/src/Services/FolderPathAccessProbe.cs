// The same probe states under the name the auth and folder callers use.
global using FolderPathAccessState = VellaTor.Launcher.Cross.Services.FolderPathProbeState;
global using BoundedProbeState = VellaTor.Launcher.Cross.Services.FolderPathProbeState;
using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>How a bounded folder-path probe ended. The success value is the default.</summary>
public enum FolderPathProbeState
{
    Succeeded,
    /// <summary>The probe did not answer within its time (a stalled mount, for example).</summary>
    TimedOut,
    /// <summary>The operating system refused access to the path.</summary>
    Denied,
    /// <summary>The path, or its root, is not there.</summary>
    Missing,
    /// <summary>The probe failed for another reason.</summary>
    Faulted,
    /// <summary>The caller's cancellation ended the wait.</summary>
    Cancelled,

    // Names other callers use for the same values.
    Completed = Succeeded,
    Available = Succeeded,
    Accessible = Succeeded,
    Success = Succeeded,
    Answered = Succeeded,
    Value = Succeeded,
    Ok = Succeeded,
    PermissionDenied = Denied,
}

/// <summary>Result of one bounded probe; Value is meaningful only when State is Succeeded.</summary>
public sealed record FolderPathProbeOutcome<T>(FolderPathProbeState State, T? Value, string? Detail = null)
{
    /// <summary>Stalled and denied paths are the ones a caller must not wait on again right away.</summary>
    public bool IsStalledOrDenied => State is FolderPathProbeState.TimedOut or FolderPathProbeState.Denied;

    /// <summary>What the caller takes when the probe did not answer (see the timeoutResult overload).</summary>
    public T? TimeoutResult { get; init; }

    /// <summary>The probed value, or the caller's stand-in when the probe did not succeed.</summary>
    public T? Result => State == FolderPathProbeState.Succeeded ? Value : TimeoutResult;
}

/// <summary>
/// Runs file-system work on a folder path on a daemon worker with a time limit, so a stalled
/// mount or a denied folder answers as such instead of freezing the caller. A path that stalled
/// or was denied is remembered as blocked until a later probe of it succeeds or it is invalidated.
/// With a representative allowed, a second probe of the same path and operation waits on the one
/// already running instead of starting another worker; a retained representative stays registered
/// after its caller gave up, so a stalled mount keeps at most one worker per operation.
/// </summary>
public sealed class FolderPathAccessProbe
{
    public static FolderPathAccessProbe Shared { get; } = new();

    private readonly ConcurrentDictionary<string, byte> _blocked = new(PathComparer);
    private readonly ConcurrentDictionary<(string Path, string Operation, Type Type), Task> _inFlight = new();

    private static StringComparer PathComparer
        => OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>The full path without trailing separators (the root keeps its own).</summary>
    public static string NormalizePathKey(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        var full = Path.GetFullPath(path.Trim());
        var trimmed = Path.TrimEndingDirectorySeparator(full);
        return trimmed.Length == 0 ? full : trimmed;
    }

    /// <summary>True when the directory exists and its first entry can be read.</summary>
    public static bool ProbeDirectoryReadability(string path)
    {
        if (!Directory.Exists(path))
            return false;
        using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
        entries.MoveNext();
        return true;
    }

    public bool IsBlockedByPermissionOrStall(string path)
        => !string.IsNullOrWhiteSpace(path) && _blocked.ContainsKey(NormalizePathKey(path));

    /// <summary>Forgets an earlier stall or denial of the path, so the next probe decides afresh.</summary>
    public void Invalidate(string path)
    {
        if (!string.IsNullOrWhiteSpace(path))
            _blocked.TryRemove(NormalizePathKey(path), out _);
    }

    public FolderPathProbeOutcome<T> RunBounded<T>(
        string path,
        Func<string, T> probe,
        TimeSpan timeout,
        bool requirePathRoot = false,
        string operation = "probe",
        bool allowOneShotRepresentative = false,
        bool retainRepresentativeOnTimeout = false)
        => RunCoreAsync(path, probe, timeout, new ProbeOptions(operation, requirePathRoot,
            Representative: allowOneShotRepresentative, RetainRepresentative: retainRepresentativeOnTimeout),
            CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>A probe whose outcome reads <paramref name="timeoutResult"/> as its Result when it does not answer.</summary>
    public async Task<FolderPathProbeOutcome<T>> RunAsync<T>(
        string path,
        Func<string, T> probe,
        TimeSpan timeout,
        T timeoutResult,
        string reason,
        CancellationToken cancellationToken = default)
        => await RunCoreAsync(path, probe, timeout, new ProbeOptions(reason), cancellationToken).ConfigureAwait(false)
            with { TimeoutResult = timeoutResult };

    /// <summary>The same with the caller's <paramref name="fallback"/> as the unanswered Result.</summary>
    public Task<FolderPathProbeOutcome<T>> RunAsync<T>(
        string path,
        Func<string, T> probe,
        TimeSpan? timeout,
        T fallback,
        string operationName)
        => RunAsync(path, probe, timeout ?? DefaultBound, timeoutResult: fallback, reason: operationName);

    /// <summary>
    /// requestBudgetBounded: the wait ends at the timeout (otherwise it lasts until the work ends or
    /// is cancelled). nonFatalDetail names the operation in the outcome's detail. rechecks: a path
    /// remembered as stalled or denied is probed again (otherwise it answers from that memory at once).
    /// cooldown: a stall or denial is remembered for the path.
    /// </summary>
    public Task<FolderPathProbeOutcome<T>> RunAsync<T>(
        string path,
        Func<string, T> probe,
        TimeSpan? timeout,
        bool requestBudgetBounded = true,
        string? nonFatalDetail = "probe",
        bool rechecks = true,
        bool cooldown = true,
        CancellationToken cancellationToken = default)
        => RunCoreAsync(path, probe, timeout, new ProbeOptions(nonFatalDetail ?? "probe",
            Bounded: requestBudgetBounded, Recheck: rechecks, RememberBlocked: cooldown), cancellationToken);

    /// <summary>requireDirectory: a path that is not an existing folder answers Missing without running the probe.</summary>
    public Task<FolderPathProbeOutcome<T>> RunAsync<T>(
        string path,
        Func<string, T> probe,
        TimeSpan timeout,
        bool requireDirectory,
        string operationName)
        => RunCoreAsync(path, probe, timeout, new ProbeOptions(operationName, RequireDirectory: requireDirectory),
            CancellationToken.None);

    /// <summary>
    /// logPrefix names the operation. checkMacProtected: on macOS the folder's listing is read first,
    /// so a privacy-protected folder answers Denied. autoRecover: a path remembered as blocked is probed again.
    /// </summary>
    public Task<FolderPathProbeOutcome<T>> RunAsync<T>(
        string path,
        Func<string, T> probe,
        TimeSpan timeout,
        string logPrefix,
        bool checkMacProtected,
        bool autoRecover,
        CancellationToken cancellationToken = default)
        => RunCoreAsync(path, probe, timeout, new ProbeOptions(logPrefix, Recheck: autoRecover,
            MacProtectedCheck: checkMacProtected), cancellationToken);

    private static readonly TimeSpan DefaultBound = TimeSpan.FromSeconds(2);

    private sealed record ProbeOptions(
        string Operation,
        bool RequirePathRoot = false,
        bool RequireDirectory = false,
        bool Bounded = true,
        bool Recheck = true,
        bool RememberBlocked = true,
        bool MacProtectedCheck = false,
        bool Representative = false,
        bool RetainRepresentative = false);

    private async Task<FolderPathProbeOutcome<T>> RunCoreAsync<T>(
        string path,
        Func<string, T> probe,
        TimeSpan? timeout,
        ProbeOptions options,
        CancellationToken cancellationToken)
    {
        var (requirePathRoot, operation, allowOneShotRepresentative, retainRepresentativeOnTimeout) =
            (options.RequirePathRoot, options.Operation, options.Representative, options.RetainRepresentative);
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            return new FolderPathProbeOutcome<T>(FolderPathProbeState.Missing, default, "path is not absolute");
        var key = NormalizePathKey(path);
        if (requirePathRoot && Path.GetPathRoot(key) is { Length: > 0 } root && !Directory.Exists(root))
            return new FolderPathProbeOutcome<T>(FolderPathProbeState.Missing, default, "path root is missing");
        if (options.RequireDirectory && !Directory.Exists(key))
            return new FolderPathProbeOutcome<T>(FolderPathProbeState.Missing, default, operation + ": not a folder");
        if (!options.Recheck && _blocked.ContainsKey(key))
            return new FolderPathProbeOutcome<T>(FolderPathProbeState.TimedOut, default, operation + ": path is still blocked");
        if (options.MacProtectedCheck && OperatingSystem.IsMacOS())
        {
            var inner = probe;
            probe = p => { if (Directory.Exists(p)) ProbeDirectoryReadability(p); return inner(p); };
        }

        // Callers without their own bound get the short folder-read bound.
        var bound = options.Bounded ? timeout ?? DefaultBound : Timeout.InfiniteTimeSpan;
        var slot = (key, operation, typeof(T));
        Task<T> work;
        if (allowOneShotRepresentative && _inFlight.TryGetValue(slot, out var running) && running is Task<T> representative)
        {
            work = representative;
        }
        else
        {
            work = StartWorker(() => probe(path));
            if (allowOneShotRepresentative)
            {
                _inFlight[slot] = work;
                _ = work.ContinueWith(_ => _inFlight.TryRemove(new KeyValuePair<(string, string, Type), Task>(slot, work)),
                    TaskScheduler.Default);
            }
        }

        var finished = await Task.WhenAny(work, Task.Delay(bound, cancellationToken)).ConfigureAwait(false);
        if (finished != work)
        {
            if (allowOneShotRepresentative && !retainRepresentativeOnTimeout)
                _inFlight.TryRemove(new KeyValuePair<(string, string, Type), Task>(slot, work));
            if (cancellationToken.IsCancellationRequested)
                return new FolderPathProbeOutcome<T>(FolderPathProbeState.Cancelled, default, operation + " cancelled");
            if (options.RememberBlocked) _blocked[key] = 0;
            return new FolderPathProbeOutcome<T>(FolderPathProbeState.TimedOut, default, $"{operation} did not answer within {bound.TotalSeconds:0.##} s");
        }

        try
        {
            var value = await work.ConfigureAwait(false);
            _blocked.TryRemove(key, out _);
            return new FolderPathProbeOutcome<T>(FolderPathProbeState.Succeeded, value);
        }
        catch (UnauthorizedAccessException ex)
        {
            if (options.RememberBlocked) _blocked[key] = 0;
            return new FolderPathProbeOutcome<T>(FolderPathProbeState.Denied, default, ex.Message);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            return new FolderPathProbeOutcome<T>(FolderPathProbeState.Missing, default, ex.Message);
        }
        catch (Exception ex)
        {
            return new FolderPathProbeOutcome<T>(FolderPathProbeState.Faulted, default, ex.Message);
        }
    }

    // A dedicated background thread, not a pool thread: a probe stuck in the kernel must not
    // starve the pool.
    private static Task<T> StartWorker<T>(Func<T> run)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(run()); }
            catch (Exception ex) { completion.SetException(ex); }
        })
        { IsBackground = true, Name = "folder-path-probe" };
        thread.Start();
        return completion.Task;
    }
}
