using System.Globalization;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>
/// Keeps the desktop agent permitted to open the Versions catalogue.
///
/// While a Versions view is open, a small lease file below the service root is renewed before it
/// expires. The timestamp-only file grants no authority and contains no account, device, session,
/// version, or path data.
/// </summary>
public sealed class VersionsViewLease : IDisposable
{
    public const string LeaseFileName = "versions-view.lease";

    /// <summary>
    /// Twice the refresh interval, so one missed refresh still leaves the lease valid: written at
    /// t, it expires at t+60s and is renewed at t+30s.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);

    private readonly Func<string> _resolveServiceRoot;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private Timer? _timer;
    private bool _disposed;
    private string? _writtenPath;

    public VersionsViewLease(string serviceRoot, Func<DateTimeOffset>? clock = null)
        : this(() => serviceRoot, clock)
    {
    }

    /// <param name="resolveServiceRoot">Called at every refresh. The agent's custom sync directory is
    /// mutable, so binding the lease to the startup value would watch an abandoned folder.</param>
    public VersionsViewLease(Func<string> resolveServiceRoot, Func<DateTimeOffset>? clock = null)
    {
        _resolveServiceRoot = resolveServiceRoot;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Resolves the root again on each read, so after the sync directory moves this names the new
    /// location, not the one last written.
    /// </summary>
    public string LeasePath => Path.Combine(
        _resolveServiceRoot(),
        LeaseFileName);

    public void Start(bool startTimer = true)
    {
        // The first write is synchronous, so the lease exists before the timer's first tick 30
        // seconds later.
        Refresh();
        if (!startTimer)
            return;
        lock (_gate)
        {
            // Prevents a second timer and any timer started after Dispose.
            if (_disposed || _timer is not null)
                return;
            _timer = new Timer(_ => Refresh(), null, RefreshInterval, RefreshInterval);
        }
    }

    /// <summary>Creates or renews the lease. False means this refresh could not be written.</summary>
    public bool Refresh()
    {
        lock (_gate)
        {
            if (_disposed)
                return false;
            var serviceRoot = _resolveServiceRoot();
            // When the root's parent is gone, nothing is recreated; only the root itself is
            // created below.
            var parent = Path.GetDirectoryName(serviceRoot);
            if (parent is not null && !Directory.Exists(parent))
                return false;
            try
            {
                Directory.CreateDirectory(serviceRoot);
                var path = Path.Combine(serviceRoot, LeaseFileName);
                // Round-trip format of the UTC instant, ending in Z, so it reads back the same
                // under any culture.
                var expiresAt = _clock().Add(Lifetime).UtcDateTime
                                        .ToString("O", CultureInfo.InvariantCulture);
                var content = JsonSerializer.Serialize(
                    new Dictionary<string, string> { ["expiresAtUtc"] = expiresAt });
                // The lease is written to a uniquely named temporary file and moved over, so a
                // reader never sees a partly written lease.
                var tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(tempPath, content);
                File.Move(tempPath, path, overwrite: true);
                // When the root changed since the last write, the lease at the old root is removed
                // so only the current one remains.
                if (_writtenPath is not null
                    && !string.Equals(_writtenPath, path, StringComparison.Ordinal))
                    TryDelete(_writtenPath);
                _writtenPath = path;
                return true;
            }
            // The diagnosis is content-free: the path can reveal an identity, device, or workspace name.
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Telemetry.CaptureNotice(
                    "Files & versions could not write its view lease; the list may not refresh while open.",
                    "folder-versions",
                    new[] { "folder-versions-lease-write-failed", exception.GetType().Name });
                return false;
            }
        }
    }

    public void Dispose()
    {
        Timer? timer;
        lock (_gate)
        {
            if (_disposed)
                return;
            // Set before the timer is released, so a callback already queued finds the flag in
            // Refresh and writes nothing.
            _disposed = true;
            timer = _timer;
            _timer = null;
        }
        timer?.Dispose();
        lock (_gate)
        {
            // Both the last written lease and the one at the current root are removed; they differ
            // when the root moved after the last refresh.
            if (_writtenPath is not null
                && !string.Equals(_writtenPath, LeasePath, StringComparison.Ordinal))
                TryDelete(_writtenPath);
            TryDelete(LeasePath);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Content-free: retaining a lease for its expiry window is harmless and needs no user step.
            Telemetry.CaptureNotice(
                "Files & versions could not remove its view lease on close.",
                "folder-versions",
                new[] { "folder-versions-lease-delete-failed", exception.GetType().Name });
        }
    }
}
