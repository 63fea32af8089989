namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>
/// Keeps a repeating error from flooding the log. A new message is logged once at least
/// <c>minInterval</c> has passed since the last logged line; the same message again only after
/// <c>repeatInterval</c>. A success clears the memory, so the next error is logged at once.
/// </summary>
internal sealed class RepeatLogThrottle
{
    private readonly TimeSpan _minInterval;
    private readonly TimeSpan _repeatInterval;
    private readonly object _gate = new();
    private string? _lastMessage;
    private DateTime _lastLoggedUtc;

    internal RepeatLogThrottle(TimeSpan minInterval, TimeSpan repeatInterval)
    {
        _minInterval = minInterval;
        _repeatInterval = repeatInterval;
    }

    internal bool ShouldLog(string message, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_lastMessage is not null)
            {
                var wait = string.Equals(_lastMessage, message, StringComparison.Ordinal) ? _repeatInterval : _minInterval;
                if (nowUtc - _lastLoggedUtc < wait)
                    return false;
            }
            _lastMessage = message;
            _lastLoggedUtc = nowUtc;
            return true;
        }
    }

    internal void NoteSuccess()
    {
        lock (_gate)
            _lastMessage = null;
    }
}
