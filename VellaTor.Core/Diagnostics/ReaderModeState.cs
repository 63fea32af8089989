namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Whether this device may publish changes to a folder. A server refusal for an insufficient role,
/// or an authoritative reader role, suppresses outbound work; an authoritative writing role lifts
/// it. Each method reports whether it changed the state, so callers announce a change once.
/// </summary>
public sealed class ReaderModeState
{
    private readonly object _gate = new();
    private bool _suppressed;
    private bool _revalidationAllowed;

    /// <summary>Roles that may change folder content.</summary>
    public static bool IsWritingRole(string? role) =>
        role?.Trim().ToLowerInvariant() is "owner" or "editor" or "writer" or "contributor" or "member";

    /// <summary>Roles that may only read.</summary>
    public static bool IsReadOnlyRole(string? role) =>
        role?.Trim().ToLowerInvariant() is "viewer" or "reader" or "read-only" or "readonly";

    /// <summary>True while outbound publication is held (a one-off revalidation window lets one refresh through).</summary>
    public bool IsOutboundSuppressed
    {
        get { lock (_gate) return _suppressed && !_revalidationAllowed; }
    }

    /// <summary>The server refused a write; true when the folder was writable until now.</summary>
    public bool NoteWriteAccessDenied(string? deniedRole)
    {
        lock (_gate)
        {
            _revalidationAllowed = false;
            if (_suppressed) return false;
            _suppressed = true;
            return true;
        }
    }

    /// <summary>An authoritative writing role restores publication; true when it was held until now.</summary>
    public bool ApplyAuthoritativeRole(string? role)
    {
        if (!IsWritingRole(role)) return false;
        lock (_gate)
        {
            _revalidationAllowed = false;
            if (!_suppressed) return false;
            _suppressed = false;
            return true;
        }
    }

    /// <summary>An authoritative reader role holds publication; true when the folder was writable until now.</summary>
    public bool SuppressForAuthoritativeReaderRole(string? role) =>
        IsReadOnlyRole(role) && NoteWriteAccessDenied(role);

    /// <summary>Lets writes through until the next refusal, so a stale read-only projection can be refreshed.</summary>
    public void AllowRevalidation()
    {
        lock (_gate) if (_suppressed) _revalidationAllowed = true;
    }
}
