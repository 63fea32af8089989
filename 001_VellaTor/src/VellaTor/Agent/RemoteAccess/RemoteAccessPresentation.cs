using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent.RemoteAccess;

internal enum RemoteAccessPresentationCarrierRejection
{
    Missing,
    Inconsistent,
}

internal sealed record RemoteAccessPresentationCapability(bool IsRestrictive);

/// <summary>What the durable presentation carrier (<c>presentation-carrier.json</c>) said when read.</summary>
internal sealed record RemoteAccessPresentationObservation(RemoteAccessPresentationCapability Capability, string? SessionId, bool WebEnabled, bool Present);

/// <summary>A verified presentation: which surfaces the owner lets this session present.</summary>
internal sealed record RemoteAccessPresentationProjection(string? SessionId, bool WebEnabled);

internal sealed record AardvarkWebPresentation(bool Enabled, bool ReadOnly);

/// <summary>A presentation scoped to one context: a closed context presents nothing.</summary>
internal sealed record RemoteAccessScopedPresentation(AardvarkWebPresentation AardvarkWeb, string? SessionId, string? Error);

internal static class RemoteAccessPresentationCarrierReader
{
    /// <summary>Reads the carrier; a missing or unreadable carrier is an absent, non-restrictive observation.</summary>
    public static Task<RemoteAccessPresentationObservation> ReadDurableAsync(string storagePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var absent = new RemoteAccessPresentationObservation(new(false), null, false, false);
        if (!FolderSessionPathSafety.TryReadTextFile(Path.Combine(storagePath, "presentation-carrier.json"), out var text)) return Task.FromResult(absent);
        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            bool Flag(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
            return Task.FromResult(new RemoteAccessPresentationObservation(
                new(Flag(root, "restrictive")),
                root.TryGetProperty("sessionId", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null,
                root.TryGetProperty("aardvarkWeb", out var web) && Flag(web, "enabled"),
                true));
        }
        catch (JsonException)
        {
            return Task.FromResult(absent);
        }
    }
}

internal static class RemoteAccessPresentationCarrierProjection
{
    /// <summary>A restrictive carrier closes the context it is applied to.</summary>
    public static void ApplyToContext(RemoteAccessContextHolder? holder, RemoteAccessPresentationObservation observation)
    {
        if (holder is not null && observation.Capability.IsRestrictive) holder.Close("presentation_carrier_capability_reset");
    }

    /// <summary>The projection when the carrier is present, not restrictive, and names the session the grant was issued in; otherwise null.</summary>
    public static Task<RemoteAccessPresentationProjection?> TryReadVerifiedAsync(RemoteAccessPresentationObservation observation, JsonElement? preContext, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!observation.Present || observation.Capability.IsRestrictive) return Task.FromResult<RemoteAccessPresentationProjection?>(null);
        var grantSession = preContext is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty("sessionId", out var s) ? s.GetString() : null;
        if (grantSession is not null && !string.Equals(grantSession, observation.SessionId, StringComparison.Ordinal))
            return Task.FromResult<RemoteAccessPresentationProjection?>(null);
        return Task.FromResult<RemoteAccessPresentationProjection?>(new(observation.SessionId, observation.WebEnabled));
    }
}

internal static class RemoteAccessScopedPresentationProjection
{
    public static RemoteAccessScopedPresentation ForContext(RemoteAccessPresentationProjection projection, RemoteAccessContextHolder holder)
        => new(new AardvarkWebPresentation(projection.WebEnabled && !holder.Closed, holder.Capability != "write"),
            holder.SessionId ?? projection.SessionId,
            projection.WebEnabled && holder.Closed ? "context_closed:" + holder.ClosedReason : null);
}

internal static class RemoteAccessPresentationCarrierDiagnostics
{
    public static string AuthoritativeUpdateRejected(RemoteAccessPresentationCarrierRejection rejection, string surface)
        => $"[remote] presentation update rejected ({surface}; carrier={rejection.ToString().ToLowerInvariant()}); the existing session remains.";

    public static void EmitVisibleProgression(RemoteAccessScopedPresentation presentation, string stage)
        => Console.WriteLine($"[remote] presentation {stage}: web={(presentation.AardvarkWeb.Enabled ? presentation.AardvarkWeb.ReadOnly ? "read-only" : "read-write" : "off")}");
}

internal static class RemoteAccessProjectionEventAdapter
{
    public static void EmitIfError(RemoteAccessScopedPresentation presentation, RemoteAccessContextHolder holder, string sessionId, Action<string> write)
    {
        if (presentation.Error is { } error) write($"Remote access presentation not applied (session={sessionId}; {error}).");
    }
}

/// <summary>The local folder a web presentation serves from and the access token file the host checks.</summary>
internal sealed record LocalAccessPaths(string Root, string TokenFile);

/// <summary>
/// Stand-in for the host program that presents the folder over the web (remote desktop / web
/// view). It only keeps which projection is applied so the daemon's ownership checks and shutdown
/// run; it serves nothing.
/// </summary>
internal sealed class RemoteAccessPresentationServer(string rootFolder, LocalAccessPaths paths) : IDisposable, IAsyncDisposable
{
    private readonly object _gate = new();
    private RemoteAccessScopedPresentation? _applied;
    private RemoteAccessContextHolder? _holder;

    public string RootFolder { get; } = rootFolder;
    public LocalAccessPaths Paths { get; } = paths;

    public Task ApplyProjectionAsync(RemoteAccessScopedPresentation presentation, RemoteAccessContextHolder holder, string? deviceId, string? folderId)
    {
        lock (_gate)
        {
            _applied = presentation.AardvarkWeb.Enabled ? presentation : null;
            _holder = holder;
        }
        return Task.CompletedTask;
    }

    public bool OwnsAnyPresentation()
    {
        lock (_gate) return _applied is not null;
    }

    /// <summary>Presentation authority: an applied presentation whose context is still open.</summary>
    public bool OwnsPresentationAuthority()
    {
        lock (_gate) return _applied is not null && _holder is { Closed: false };
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _applied = null;
            _holder = null;
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
