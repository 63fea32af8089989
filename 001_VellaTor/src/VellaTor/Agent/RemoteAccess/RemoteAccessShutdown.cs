using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent.RemoteAccess;

internal static class RemoteAccessShutdownPolicy
{
    /// <summary>How long a guarded shutdown lets remote sessions finish before they are cut.</summary>
    public static readonly TimeSpan GuardedGracefulTimeout = TimeSpan.FromSeconds(10);
}

/// <summary>
/// Shuts remote access down once: the first global (or cancel) request names the reason; the drain
/// closes the carrier's session and waits out the grace period (or the cancellation).
/// </summary>
internal sealed class RemoteAccessShutdownCoordinator(string? protocolSessionScopeId, TimeSpan grace)
{
    private readonly object _gate = new();
    private RemoteAccessContextHolder? _carrier;

    public string SessionId { get; } = string.IsNullOrWhiteSpace(protocolSessionScopeId) ? Guid.NewGuid().ToString("N") : protocolSessionScopeId;
    public string? Reason { get; private set; }
    public bool RuntimeUsable { get; private set; } = true;
    public bool Cancelled { get; private set; }

    public void ApplyCarrier(RemoteAccessContextHolder carrier)
    {
        lock (_gate) _carrier = carrier;
    }

    public void BeginGlobal(string reason, bool runtimeUsable = true)
    {
        lock (_gate)
        {
            if (Reason is not null) return;
            Reason = reason;
            RuntimeUsable = runtimeUsable;
        }
        Console.WriteLine($"[remote] remote access shutting down ({reason}; runtime_usable={runtimeUsable.ToString().ToLowerInvariant()}).");
    }

    public void BeginCancel(string reason)
    {
        Cancelled = true;
        BeginGlobal(reason);
    }

    public async Task DrainAsync(string reason, CancellationToken cancellationToken)
    {
        BeginGlobal(reason);
        RemoteAccessContextHolder? carrier;
        lock (_gate) carrier = _carrier;
        carrier?.Close(Reason ?? reason);
        if (grace > TimeSpan.Zero)
        {
            try { await Task.Delay(grace, cancellationToken); }
            catch (OperationCanceledException) { }
        }
    }
}

/// <summary>The folder remote access serves, as captured at startup: its full path and creation time (a replaced folder differs).</summary>
internal sealed record RemoteAccessRootIdentity(string FullPath, DateTime CreatedUtc)
{
    public static RemoteAccessRootIdentity? Capture(string rootFolder)
    {
        var full = Path.GetFullPath(rootFolder);
        return Directory.Exists(full) ? new RemoteAccessRootIdentity(full, Directory.GetCreationTimeUtc(full)) : null;
    }
}

/// <summary>The capability this runtime was granted before (<c>capability-ledger.json</c> in the context storage).</summary>
internal sealed record RemoteAccessCapabilityLedger(string Kind, DateTimeOffset RecordedAtUtc)
{
    public static RemoteAccessCapabilityLedger? Read(string storagePath)
    {
        if (!FolderSessionPathSafety.TryReadTextFile(Path.Combine(storagePath, "capability-ledger.json"), out var text)) return null;
        try
        {
            return JsonSerializer.Deserialize<RemoteAccessCapabilityLedger>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web)) is { Kind.Length: > 0 } ledger ? ledger : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>FP_REMOTE_ACCESS_THREAT_PIN=1 pins a session to the requester it was granted to.</summary>
internal static class RemoteAccessSessionThreatPin
{
    public static bool IsEnabled() => Environment.GetEnvironmentVariable("FP_REMOTE_ACCESS_THREAT_PIN") == "1";

    public static void ApplyIfEnabled(RemoteAccessContextHolder? holder, string? fingerprint)
    {
        if (holder is null || !IsEnabled()) return;
        holder.PinnedFingerprint = fingerprint ?? holder.PinnedFingerprint;
    }
}

/// <summary>Remote access runs only while both the runtime admission and the product envelope authorize it.</summary>
internal static class RemoteAccessDualAuthorizationObserver
{
    public static Task<bool> ReadHardenedAsync(RemoteAccessContext context, string? runtimeAdmission, string? productEnvelope, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        static bool Authorizes(string? value) => !string.IsNullOrWhiteSpace(value) && value.Trim() is not ("0" or "false" or "revoked" or "denied");
        return Task.FromResult(Authorizes(runtimeAdmission) && Authorizes(productEnvelope) && Directory.Exists(context.StoragePath));
    }
}
