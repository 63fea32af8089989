namespace VellaTor.Core.Sync;

/// <summary>
/// Turns bytes handed to the transport into a progress figure observers may claim as received:
/// the last <c>holdback</c> bytes handed may still sit in socket buffers, so they count only
/// once the request returns (<see cref="Complete"/>). Reports never go backwards.
/// </summary>
public sealed class InFlightHoldbackProgress : IDisposable
{
    /// <summary>Largest holdback: roughly what send buffers along the way can hold.</summary>
    public const long MaxHoldbackBytes = 4L * 1024 * 1024;
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    private readonly long _totalLength;
    private readonly Action<long> _onCumulativeBytes;
    private readonly long _holdback;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private long _handed;
    private long _reported;
    private long _lastReportTimestamp;
    private bool _closed;

    public InFlightHoldbackProgress(long totalLength, Action<long> onCumulativeBytes, long holdback, TimeProvider? time = null)
    {
        _totalLength = Math.Max(0, totalLength);
        _onCumulativeBytes = onCumulativeBytes;
        _holdback = Math.Clamp(holdback, 0, _totalLength);
        _time = time ?? TimeProvider.System;
    }

    public static long HoldbackFor(long totalLength) => Math.Clamp(totalLength, 0, MaxHoldbackBytes);

    /// <summary>Bytes just handed to the transport (a <see cref="ProgressReadStream"/> callback).</summary>
    public void OnHanded(long bytes)
    {
        long report;
        lock (_gate)
        {
            if (_closed || bytes <= 0) return;
            _handed = Math.Min(_totalLength, _handed + bytes);
            long claimable = Math.Max(0, _handed - _holdback);
            long now = _time.GetTimestamp();
            if (claimable <= _reported || _time.GetElapsedTime(_lastReportTimestamp, now) < ReportInterval) return;
            _lastReportTimestamp = now;
            report = _reported = claimable;
        }
        _onCumulativeBytes(report);
    }

    /// <summary>The request returned: everything counts.</summary>
    public void Complete()
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            if (_reported >= _totalLength) return;
            _reported = _totalLength;
        }
        _onCumulativeBytes(_totalLength);
    }

    /// <summary>Ends reporting without claiming the held-back bytes (the send failed).</summary>
    public void Dispose()
    {
        lock (_gate) _closed = true;
    }
}
