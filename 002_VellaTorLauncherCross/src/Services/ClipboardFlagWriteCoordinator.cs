namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Orders the writes of each device's clipboard-sharing flag. Every requested value gets a ticket; only
/// the newest ticket of a device owns what the switch shows, and a value requested while older writes
/// ran is handed on to whoever closes a ticket last. All state belongs to one account context
/// (BindOwner) and goes with it.
/// </summary>
internal sealed class ClipboardFlagWriteCoordinator
{
    internal sealed class WriteTicket
    {
        internal WriteTicket(string deviceId, bool desired, long sequence)
        {
            DeviceId = deviceId;
            Desired = desired;
            Sequence = sequence;
        }

        public string DeviceId { get; }
        public bool Desired { get; }
        internal long Sequence { get; }
    }

    private sealed class DeviceState
    {
        public long Sequence;
        public bool LatestDesired;
        public bool Pending;
        public bool? Confirmed;
        public long ConfirmedStampMs;
        public readonly HashSet<WriteTicket> Live = [];
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, DeviceState> _devices = new(StringComparer.OrdinalIgnoreCase);
    private TransferOperationContext? _owner;

    /// <summary>A different account context drops every device's state of the previous one.</summary>
    public void BindOwner(TransferOperationContext owner)
    {
        lock (_gate)
        {
            if (Equals(_owner, owner)) return;
            _devices.Clear();
            _owner = owner;
        }
    }

    public WriteTicket Begin(string deviceId, bool enabled)
    {
        lock (_gate)
        {
            var state = StateOf(deviceId);
            var ticket = new WriteTicket(deviceId, enabled, ++state.Sequence);
            state.LatestDesired = enabled;
            state.Pending = true;
            state.Live.Add(ticket);
            return ticket;
        }
    }

    /// <summary>True while the ticket is open and no newer value was requested for its device.</summary>
    public bool IsCurrent(WriteTicket write)
    {
        lock (_gate)
            return _devices.TryGetValue(write.DeviceId, out var state)
                && state.Sequence == write.Sequence && state.Live.Contains(write);
    }

    /// <summary>
    /// Closes the ticket. A success records the server's value. Returns whether the ticket owned the
    /// device's state; then <paramref name="latestEnabled"/> is what the switch shows (the written value,
    /// or after a failure the last confirmed one). <paramref name="hasNewer"/> asks the caller to push the
    /// newest requested value when no open ticket is left to carry it.
    /// </summary>
    public bool Complete(WriteTicket write, bool success, long serverStampMs,
        out bool latestEnabled, out bool hasNewer, out bool newerEnabled)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(write.DeviceId, out var state) || !state.Live.Remove(write))
            {
                latestEnabled = write.Desired;
                hasNewer = false;
                newerEnabled = false;
                return false;
            }
            if (success)
                Confirm(state, write.Desired, serverStampMs);
            var owned = state.Sequence == write.Sequence;
            if (owned)
            {
                state.Pending = false;
                latestEnabled = success ? write.Desired : state.Confirmed ?? !write.Desired;
                hasNewer = false;
            }
            else
            {
                latestEnabled = state.LatestDesired;
                hasNewer = state.Pending && !state.Live.Any(ticket => ticket.Sequence > write.Sequence);
            }
            newerEnabled = state.LatestDesired;
            return owned;
        }
    }

    /// <summary>Closes a ticket that was not completed; the value it carried is no longer requested.</summary>
    public void Abandon(WriteTicket write)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(write.DeviceId, out var state) || !state.Live.Remove(write))
                return;
            if (state.Sequence == write.Sequence)
                state.Pending = false;
        }
    }

    /// <summary>The value requested for the device and not yet settled, if any.</summary>
    public bool TryGetDesired(string deviceId, out bool desired)
    {
        lock (_gate)
        {
            desired = _devices.TryGetValue(deviceId, out var state) && state.LatestDesired;
            return state is { Pending: true };
        }
    }

    /// <summary>A value the server reported (roster); an older stamp than the one held is ignored.</summary>
    public void ObserveConfirmed(string deviceId, bool enabled, long serverStampMs)
    {
        lock (_gate)
            Confirm(StateOf(deviceId), enabled, serverStampMs);
    }

    public void Reset()
    {
        lock (_gate)
        {
            _devices.Clear();
            _owner = null;
        }
    }

    private static void Confirm(DeviceState state, bool enabled, long serverStampMs)
    {
        if (state.Confirmed is not null && serverStampMs < state.ConfirmedStampMs)
            return;
        state.Confirmed = enabled;
        state.ConfirmedStampMs = serverStampMs;
    }

    private DeviceState StateOf(string deviceId)
    {
        if (!_devices.TryGetValue(deviceId, out var state))
            _devices[deviceId] = state = new DeviceState();
        return state;
    }
}
