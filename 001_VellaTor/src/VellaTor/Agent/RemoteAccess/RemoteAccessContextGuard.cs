using System.Runtime.CompilerServices;
using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent.RemoteAccess;

/// <summary>A session the owner minted for remote access (the body of a remote-access grant signal).</summary>
internal sealed record SessionMintResponse(string Token, DateTimeOffset ExpiresAtUtc, string? SessionId, string? Capability);

internal static class Json
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>Deserializes the body; a malformed or empty (null) document throws.</summary>
    public static T DeserializeOrThrow<T>(string body)
        => JsonSerializer.Deserialize<T>(body, Options) ?? throw new JsonException("Empty document for " + typeof(T).Name + ".");
}

/// <summary>
/// The remote-access state a context carries beyond its credentials: the minted session, whether
/// it was closed (and why), whether its fallback stays retained while the runtime lives, and a
/// pinned requester fingerprint. One holder per context; a replacement holder is prepared for a
/// new grant and becomes active only when promoted.
/// </summary>
internal sealed class RemoteAccessContextHolder(RemoteAccessContext context)
{
    private static readonly ConditionalWeakTable<RemoteAccessContext, RemoteAccessContextHolder> Holders = new();

    public RemoteAccessContext Context { get; } = context;
    public string? Token { get; init; }
    public string? SessionId { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public string Capability { get; init; } = "read";
    public string? RemoteAddress { get; set; }
    public string? PinnedFingerprint { get; set; }
    public bool Closed { get; private set; }
    public string? ClosedReason { get; private set; }
    public bool RetainFallbackWhileRuntimeLives { get; init; }

    /// <summary>Disposing the terminal ends the session the holder carries.</summary>
    public IDisposable Terminal => new TerminalHandle(this);

    public void Close(string reason)
    {
        if (Closed) return;
        Closed = true;
        ClosedReason = reason;
    }

    public static RemoteAccessContextHolder For(RemoteAccessContext context) => Holders.GetValue(context, c => new RemoteAccessContextHolder(c));

    public static implicit operator RemoteAccessContextHolder(RemoteAccessContext context) => For(context);

    private sealed class TerminalHandle(RemoteAccessContextHolder holder) : IDisposable
    {
        public void Dispose() => holder.Close("terminal_disposed");
    }
}

/// <summary>
/// Guards which remote-access context is active in this process. The carrier of the active context
/// is persisted in the context's storage (<c>context-carrier.json</c>) so a restarted runtime adopts
/// it instead of renegotiating; terminalizing closes the context and records why.
/// </summary>
internal sealed class RemoteAccessContextGuard(RemoteAccessContext owner) : IDisposable
{
    private static readonly object Gate = new();
    private static RemoteAccessContextHolder? _active;
    private readonly List<IDisposable> _owned = [];

    public static RemoteAccessContextHolder? Active
    {
        get { lock (Gate) return _active; }
    }

    private static string CarrierPath(RemoteAccessContext context) => Path.Combine(context.StoragePath, "context-carrier.json");

    /// <summary>Makes the owner context the active one; disposing the result clears it again if still active.</summary>
    public IDisposable Install()
    {
        var holder = RemoteAccessContextHolder.For(owner);
        lock (Gate) _active = holder;
        return new Uninstall(holder);
    }

    public void Register(IDisposable resource) => _owned.Add(resource);

    /// <summary>Adopts the persisted carrier: the session it names, closed or not, as it was; null without one.</summary>
    public RemoteAccessContextHolder? TryAdoptCapabilityCarrier(TimeSpan shutdownTimeout)
    {
        if (!FolderSessionPathSafety.TryReadTextFile(CarrierPath(owner), out var text)) return null;
        try
        {
            var carrier = JsonSerializer.Deserialize<Carrier>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (carrier is null) return null;
            var holder = new RemoteAccessContextHolder(owner)
            {
                Token = carrier.Token, SessionId = carrier.SessionId, ExpiresAtUtc = carrier.ExpiresAtUtc,
                Capability = carrier.Capability ?? "read", RetainFallbackWhileRuntimeLives = carrier.RetainFallback,
            };
            if (carrier.Closed || carrier.ExpiresAtUtc <= DateTimeOffset.UtcNow) holder.Close(carrier.ClosedReason ?? "carrier_expired");
            lock (Gate) _active = holder;
            return holder;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public RemoteAccessContextHolder TryTerminalize(RemoteAccessContext context, string reason, TimeSpan shutdownTimeout)
    {
        var holder = RemoteAccessContextHolder.For(context);
        holder.Close(reason);
        Persist(holder);
        Console.WriteLine($"[remote] remote access terminalized ({reason}).");
        return holder;
    }

    /// <summary>A replacement for a grant: null when the minted session is blank, expired, or carries a capability this runtime does not accept.</summary>
    public RemoteAccessContextHolder? TryPrepareReplacement(RemoteAccessContext context, SessionMintResponse candidate, DateTimeOffset now, TimeSpan shutdownTimeout, string? remoteAddress, bool acceptsSessionCapability)
    {
        if (string.IsNullOrWhiteSpace(candidate.Token) || candidate.ExpiresAtUtc <= now) return null;
        var capability = candidate.Capability ?? "read";
        if (capability is not ("read" or "write") || (capability == "write" && !acceptsSessionCapability)) return null;
        return new RemoteAccessContextHolder(context)
        {
            Token = candidate.Token, SessionId = candidate.SessionId, ExpiresAtUtc = candidate.ExpiresAtUtc, Capability = capability, RemoteAddress = remoteAddress,
        };
    }

    public void ApplyActiveContext(RemoteAccessContext context)
    {
        lock (Gate) _active = RemoteAccessContextHolder.For(context);
    }

    public void Promote(RemoteAccessContextHolder replacement)
    {
        lock (Gate) _active = replacement;
    }

    public void Abort(RemoteAccessContextHolder replacement)
    {
        replacement.Close("replacement_aborted");
        lock (Gate)
        {
            if (ReferenceEquals(_active, replacement)) _active = RemoteAccessContextHolder.For(owner);
        }
    }

    /// <summary>Terminalizes the context unless a promoted replacement took over in the meantime.</summary>
    public Task TryTerminalizeIfStillRejected(RemoteAccessContext context, string reason, TimeSpan shutdownTimeout)
    {
        var active = Active;
        if (active is null || active.Context == context && ReferenceEquals(active, RemoteAccessContextHolder.For(context)) || active.Closed)
            TryTerminalize(context, reason, shutdownTimeout);
        return Task.CompletedTask;
    }

    public Task DurableCommit(RemoteAccessContextHolder holder)
    {
        Persist(holder);
        return Task.CompletedTask;
    }

    private static void Persist(RemoteAccessContextHolder holder)
    {
        Directory.CreateDirectory(holder.Context.StoragePath);
        FolderSessionPathSafety.TryWriteAtomicFile(CarrierPath(holder.Context), JsonSerializer.Serialize(
            new Carrier(holder.Token, holder.SessionId, holder.ExpiresAtUtc, holder.Capability, holder.Closed, holder.ClosedReason, holder.RetainFallbackWhileRuntimeLives),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    }

    public void Dispose()
    {
        foreach (var resource in _owned) resource.Dispose();
        _owned.Clear();
    }

    private sealed record Carrier(string? Token, string? SessionId, DateTimeOffset? ExpiresAtUtc, string? Capability, bool Closed, string? ClosedReason, bool RetainFallback);

    private sealed class Uninstall(RemoteAccessContextHolder holder) : IDisposable
    {
        public void Dispose()
        {
            lock (Gate)
            {
                if (ReferenceEquals(_active, holder)) _active = null;
            }
        }
    }
}
