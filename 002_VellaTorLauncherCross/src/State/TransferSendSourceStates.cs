using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State;

/// <summary>Which recipients a send history route serves: own devices (None) or contacts.</summary>
public enum TransferSendRecipientKind
{
    None,
    Contacts,
}

/// <summary>The last refresh state of each send route, for the identity it was read under.</summary>
public sealed class TransferSendSourceStates
{
    private readonly object _gate = new();
    private readonly Dictionary<TransferSendRecipientKind, TransferSourceRefreshState> _states = new();
    private TransferOperationContext? _owner;

    /// <summary>Records the state; true when it differs from what this identity had. A new identity starts empty.</summary>
    public bool SetSendSourceState(TransferOperationContext context, TransferSendRecipientKind kind, TransferSourceRefreshState state)
    {
        lock (_gate)
        {
            if (_owner is null || !_owner.Matches(context))
            {
                _states.Clear();
                _owner = context;
            }
            if (_states.TryGetValue(kind, out var previous) && previous == state)
                return false;
            _states[kind] = state;
            return true;
        }
    }
}
