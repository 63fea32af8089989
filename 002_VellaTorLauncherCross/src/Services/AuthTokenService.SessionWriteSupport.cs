using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    // A folder write or removal that does not finish in this time answers as stalled.
    private static readonly TimeSpan FolderIoTimeout = TimeSpan.FromSeconds(5);
    // A read made on the UI thread may block it only this long.
    private static readonly TimeSpan UiFolderReadTimeout = TimeSpan.FromMilliseconds(750);
    /// <summary>How long a synchronous writer waits for the shared refresh lock.</summary>
    private static readonly TimeSpan SharedLockWaitForQa = TimeSpan.FromSeconds(30);

    /// <summary>The reason a removal waits for its folder root to be reachable again.</summary>
    private const string RootMissingReason = "root-missing";
    private const string TransientRefreshTimeoutMessage =
        "Token refresh did not reach the server (network timeout); will retry.";

    // Asks a cloud provider to bring a placeholder file down; true while the file is not local yet.
    private readonly Func<string, bool> _requestMaterialization = FolderSessionPathSafety.TryRequestMaterialization;
    private readonly AgentSessionWriteNotices _sessionWriteNotices = new();
    // Folder-session writes that stalled, retried once the folder answers again.
    private readonly ConcurrentDictionary<SessionRecoveryKey, byte> _sessionRecovery = new();
    // Folder key -> earliest time another owner backfill may start (MaxValue while one runs).
    private readonly ConcurrentDictionary<string, DateTimeOffset> _ownerBackfills = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _pendingRemovalLastReason = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _pendingRemovalRetryLogged = new(StringComparer.Ordinal);
    private readonly object _pendingRemovalRetryGate = new();
    private string? _pendingRemovalStorePath;
    // 1 once writes were paused for a custody hand-over; never cleared in this process.
    private int _custodyWritesPaused;
    private readonly string _authRefreshLockPath;
    // True when the account session lives in the launcher's own profile (custody applies there).
    private readonly bool _usesProductionCustodyProfile;
    // Optional account-generation binding: refresh results are kept only while it is current.
    private AccountGenerationGate? _accountGenerationGate;
    private Func<CancellationToken>? _captureLifecycleToken;
    // Remembers which UI folder reads already told about a stall, so it is told once.
    private readonly ConcurrentDictionary<string, FolderPathProbeState> _uiFolderReadIssues = new(StringComparer.Ordinal);

    /// <summary>Test seam: replaces the folder-session write of a recovery pass.</summary>
    internal Action<AgentAuthSessionFile, string?, string>? _fanOutWriterOverride;

    /// <summary>Test hook: called with the operation and path inside each bounded folder IO.</summary>
    internal Action<string, string>? FolderIoHookForTests { get; set; }

    internal Func<DateTimeOffset> OwnerBackfillClockForTests { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>Test seam: the handler the refresh client is built on.</summary>
    internal Func<HttpMessageHandler>? RefreshHandlerFactoryForTests { get; set; }

    /// <summary>The bounded folder probe folder IO goes through.</summary>
    internal FolderPathAccessProbe FolderAccessProbe { get; set; } = FolderPathAccessProbe.Shared;

    /// <summary>True for a folder left behind by a signed-out account; such a folder gets no session copy.</summary>
    internal Func<string, bool>? IsPreviousAccountFolder { get; set; }

    private static string DefaultAuthRefreshLockPath(string accountSessionPath)
    {
        // Same lock as the agents: VELLATOR_AUTH_REFRESH_LOCK, else beside the profile's stores.
        var configured = Environment.GetEnvironmentVariable("VELLATOR_AUTH_REFRESH_LOCK")?.Trim();
        return !string.IsNullOrWhiteSpace(configured)
            ? configured
            : Path.Combine(Path.GetDirectoryName(accountSessionPath) ?? ".", "auth-refresh.lock");
    }

    private static bool IsProductionProfile(string accountSessionPath)
    {
        var comparer = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        return comparer.Equals(
            FolderPathAccessProbe.NormalizePathKey(Path.GetDirectoryName(accountSessionPath) ?? string.Empty),
            FolderPathAccessProbe.NormalizePathKey(LauncherRuntimeOptions.GetAppDataFolder()));
    }

    /// <summary>The service may write: custody writes are not paused and this process holds custody.</summary>
    private bool Current() => Volatile.Read(ref _custodyWritesPaused) == 0 && CustodyReadCurrent;

    /// <summary>The stored account session still belongs to the configured relay.</summary>
    private bool RelayAccountTransportIsCurrent()
    {
        var account = ReadAccountSession();
        return account is null || SessionAllowsRelay(account, ServerUrl);
    }

    /// <summary>The folder token of the active folder for <paramref name="requestUrl"/>; empty when none.</summary>
    public string GetCurrentFolderAccessTokenForRelay(string requestUrl)
        => GetFolderAccessTokenForRelay(ActiveFolderPath, requestUrl);

    /// <summary>
    /// Runs folder IO on a bounded worker. With <paramref name="coalesceInFlight"/> a second call for the
    /// same folder and operation joins the one still running instead of starting another worker.
    /// </summary>
    private FolderPathProbeOutcome<T> RunBoundedFolderIo<T>(string folderPath, string operationKey,
        Func<string, T> work, bool coalesceInFlight = false)
        => FolderAccessProbe.RunBounded(folderPath, work, FolderIoTimeout, requirePathRoot: true,
            operation: operationKey, allowOneShotRepresentative: coalesceInFlight,
            retainRepresentativeOnTimeout: coalesceInFlight);

    /// <summary>A folder read made on the UI thread, bounded so a stalled folder cannot freeze it.</summary>
    private FolderPathProbeOutcome<T> RunUiFolderRead<T>(string folderPath, string operationKey, Func<string, T> read)
        => FolderAccessProbe.RunBounded(folderPath, read, UiFolderReadTimeout, operation: operationKey,
            allowOneShotRepresentative: true, retainRepresentativeOnTimeout: true);

    private Task<FolderPathProbeOutcome<T>> RunUiFolderReadAsync<T>(string folderPath, string operationKey,
        Func<string, T> read, CancellationToken cancellationToken)
        => FolderAccessProbe.RunAsync(folderPath, read, UiFolderReadTimeout, false, operationKey, true, true, cancellationToken);

    /// <summary>True when the UI read answered; a stall or denial is logged once per folder until it answers.</summary>
    private bool ObserveUiFolderRead(string folderPath, FolderPathProbeState state)
    {
        var key = FolderPathAccessProbe.NormalizePathKey(folderPath);
        if (state == FolderPathProbeState.Succeeded)
        {
            _uiFolderReadIssues.TryRemove(key, out _);
            return true;
        }
        if (_uiFolderReadIssues.TryGetValue(key, out var told) && told == state)
            return false;
        _uiFolderReadIssues[key] = state;
        DiagLog.Step("AUTH", $"folder session read on the UI thread gave no answer ({state}); treated as no session");
        return false;
    }

    /// <summary>
    /// Checks the folder, its service directory and both session files: links, cloud placeholders
    /// and unreadable entries refuse; <paramref name="note"/> names the refused entry.
    /// </summary>
    private static FolderSessionPathRefusal ProbeFolderSessionAccess(string folderPath, out string? note)
    {
        note = null;
        var serviceRoot = SyncPathSafety.ResolveServiceDirectoryPath(folderPath);
        var paths = new[]
        {
            folderPath, serviceRoot, Path.Combine(serviceRoot, "state"),
            Path.Combine(serviceRoot, "state", "auth-session.json"), Path.Combine(serviceRoot, "auth-session.json"),
        };
        foreach (var path in paths)
        {
            var refusal = FolderSessionPathSafety.ClassifyFolderSessionPath(path);
            if (refusal == FolderSessionPathRefusal.None && File.Exists(path))
            {
                try { using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { refusal = FolderSessionPathRefusal.Unreadable; }
            }
            if (refusal != FolderSessionPathRefusal.None)
            {
                note = refusal + ": " + Path.GetFileName(path);
                return refusal;
            }
        }
        return FolderSessionPathRefusal.None;
    }

    /// <summary>Throws when the folder's session cannot be read, so a bounded read ends as a failure, not as "no session".</summary>
    private static void ThrowIfFolderSessionUnreadable(string folderPath)
    {
        if (ProbeFolderSessionAccess(folderPath, out var note) != FolderSessionPathRefusal.None)
            throw new IOException("Folder session is not readable (" + note + ").");
    }

    /// <summary>A session without an issuer takes <paramref name="configuredServerUrl"/>; a blank one adopts nothing.</summary>
    private static AgentAuthSessionFile? AdoptLegacyIssuer(AgentAuthSessionFile? session, string? configuredServerUrl = null)
    {
        if (session is null || !string.IsNullOrWhiteSpace(session.ServerUrl) || string.IsNullOrWhiteSpace(configuredServerUrl))
            return session;
        return session with { ServerUrl = configuredServerUrl.Trim() };
    }

    private static string SessionWritePathKey(string? folderPath)
        => FolderPathAccessProbe.NormalizePathKey(folderPath ?? string.Empty);

    /// <summary>Tells once per cause (until the writes recover) that a folder session could not be written.</summary>
    private void ReportSessionWriteRefusal(string? folderPath, AuthSessionWriteDiagnosis diagnosis)
    {
        DiagLog.Warn("AUTH", $"folder session not written: {diagnosis.Cause}");
        _sessionWriteNotices.Refused(SessionWritePathKey(folderPath), diagnosis, () =>
        {
            _log?.Invoke(AuthSessionWriteFailure.UserText(diagnosis));
            Telemetry.CaptureNotice("Agent session could not be written into a sync folder: " + diagnosis.Cause + ".",
                "auth", "agent-session-write-" + diagnosis.Cause.ToString().ToLowerInvariant());
        });
    }

    // Keys never hold a raw refresh token.
    private static string AccountRefreshKey(string? apiServerUrl, string? refreshToken)
        => "account|" + NormalizeServerUrlForKey(apiServerUrl) + "|" + TokenDigest(refreshToken);

    private static string FolderRefreshKey(string serverUrl, string folderPath, AgentAuthSessionFile session)
        => "folder|" + NormalizeServerUrlForKey(serverUrl) + "|" + FolderPathAccessProbe.NormalizePathKey(folderPath)
            + "|" + TokenDigest(session.RefreshToken);

    private static string TokenDigest(string? token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? string.Empty)));

    /// <summary>The relay's refusal code of a failed refresh; null when the body names none.</summary>
    private static async Task<RelayRefreshRefusal?> ReadRelayRefreshRefusalAsync(HttpResponseMessage response)
    {
        if ((int)response.StatusCode is not (401 or 403))
            return null;
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (body.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            foreach (var name in new[] { "reasonCode", "code", "error" })
            {
                if (body.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(value.GetString()))
                    return new RelayRefreshRefusal(value.GetString());
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // The same network line is told at most every 30 s, and again after 5 min.
    private static RepeatLogThrottle NewTransientAuthLogThrottle()
        => new(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5));

    private static bool ShouldLogTransientAuthLine(string message)
    {
        lock (TransientAuthLogGate)
            return _transientAuthLogThrottle.ShouldLog(message, DateTime.UtcNow);
    }

    /// <summary>A queued folder-session recovery: the folder and the principal it was written for.</summary>
    private readonly record struct SessionRecoveryKey(string Path, string Owner, string Device)
    {
        public string FolderPath => Path;

        public static implicit operator SessionRecoveryKey((string Path, string Owner, string Device) key)
            => new(key.Path, key.Owner, key.Device);
    }

    /// <summary>Why an agent session could not be written into a folder, for notices and recovery.</summary>
    private static class AuthSessionWriteFailure
    {
        public static readonly AuthSessionWriteDiagnosis SessionBusy = new(AuthSessionWriteFailureCause.SessionBusy);
        public static readonly AuthSessionWriteDiagnosis UnsafePath = new(AuthSessionWriteFailureCause.UnsafePath);

        public static AuthSessionWriteDiagnosis Diagnose(Exception? error, bool readOnlyControl,
            bool localMaterializationCooldown, bool driveMaterializationRefusalPath)
        {
            if (driveMaterializationRefusalPath || localMaterializationCooldown)
                return new(AuthSessionWriteFailureCause.NotMaterialized);
            if (error is UnauthorizedAccessException || (readOnlyControl && error is null))
                return new(AuthSessionWriteFailureCause.AccessDenied, error?.GetType().Name);
            return error switch
            {
                null => new(AuthSessionWriteFailureCause.FolderMissing),
                DirectoryNotFoundException => new(AuthSessionWriteFailureCause.FolderMissing, error.GetType().Name),
                IOException io when IsDiskFull(io) => new(AuthSessionWriteFailureCause.DiskFull, error.GetType().Name),
                _ => new(AuthSessionWriteFailureCause.WriteFailed, error.GetType().Name),
            };
        }

        /// <summary>A folder or service directory that is a file cannot hold a session; null when the shape is fine.</summary>
        public static AuthSessionWriteDiagnosis? InspectStorageShape(string folderPath)
        {
            if (File.Exists(folderPath))
                return new(AuthSessionWriteFailureCause.NotADirectory, "folder");
            var serviceRoot = SyncPathSafety.ResolveServiceDirectoryPath(folderPath);
            if (File.Exists(serviceRoot) || File.Exists(Path.Combine(serviceRoot, "state")))
                return new(AuthSessionWriteFailureCause.NotADirectory, "service-directory");
            return null;
        }

        /// <summary>After a failed write: writes a probe file to learn why.</summary>
        public static AuthSessionWriteDiagnosis Probe(string folderPath)
        {
            var stateDir = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "state");
            var probe = Path.Combine(stateDir, ".write-probe-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(stateDir);
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return new(AuthSessionWriteFailureCause.WriteFailed);
            }
            catch (Exception ex)
            {
                return Diagnose(ex, readOnlyControl: false, localMaterializationCooldown: false, driveMaterializationRefusalPath: false);
            }
        }

        public static string UserText(AuthSessionWriteDiagnosis diagnosis) => diagnosis.Cause switch
        {
            AuthSessionWriteFailureCause.AccessDenied =>
                "The sync folder refuses writes (read-only or protected); the sign-in is kept for the account only.",
            AuthSessionWriteFailureCause.NotMaterialized =>
                "The sync folder is still downloading from its cloud drive; the sign-in will be written once it is local.",
            AuthSessionWriteFailureCause.DiskFull => "The disk of the sync folder is full; the sign-in could not be written there.",
            AuthSessionWriteFailureCause.FolderMissing => "The sync folder is not there; the sign-in is kept for the account only.",
            AuthSessionWriteFailureCause.SessionBusy => "Another VellaTor process is updating the sign-in; it will be written shortly.",
            _ => "The sign-in could not be written into the sync folder; it is kept for the account only.",
        };

        // ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL on Windows, ENOSPC elsewhere.
        private static bool IsDiskFull(IOException error)
            => (error.HResult & 0xFFFF) is 0x70 or 0x27 || error.HResult == 28;
    }
}
