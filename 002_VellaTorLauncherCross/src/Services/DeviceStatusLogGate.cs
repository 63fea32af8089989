namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Suppresses repeated per-poll diag lines describing statuses the
/// user cannot act on. Logging fires only on state CHANGES; an unchanged
/// state stays silent, and <see cref="Reset"/> re-arms the next line.
/// </summary>
internal sealed class DeviceStatusLogGate
{
    private string? _lastKey;
    public bool ShouldLog(string stateKey)
    {
        // After Reset the stored key is null, so the next non-null key always logs.
        if (_lastKey == stateKey) return false;
        _lastKey = stateKey;
        return true;
    }
    public void Reset() => _lastKey = null;
}
