using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Diagnostics;

internal sealed class AgentSessionWriteNotices
{
    // Remembered failures are bounded. Overflow disables the recovery reset until the next Clear,
    // rather than keeping an unbounded set of failed paths.
    private const int MaxTrackedPaths = 512;

    private readonly object _gate = new();
    private readonly HashSet<string> _pending = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly HashSet<AuthSessionWriteFailureCause> _reported = [];
    private bool _overflowed;

    internal void Refused(string path, AuthSessionWriteDiagnosis diagnosis, Action capture)
    {
        lock (_gate)
        {
            // A path already tracked is always kept; a new one beyond 512 only marks overflow.
            if (_pending.Count < MaxTrackedPaths || _pending.Contains(path))
                _pending.Add(path);
            else
                _overflowed = true;
            // One notice per cause until the failures clear.
            if (_reported.Contains(diagnosis.Cause))
                return;
            capture();
            _reported.Add(diagnosis.Cause);
        }
    }

    internal void Recovered(string path)
    {
        lock (_gate)
        {
            // Causes are reported again only after every tracked path has recovered and no path
            // was dropped to overflow.
            if (!_pending.Remove(path) || _pending.Count != 0 || _overflowed)
                return;
            _reported.Clear();
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _pending.Clear();
            _reported.Clear();
            _overflowed = false;
        }
    }
}
