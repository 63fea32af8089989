namespace VellaTor.Launcher.Cross.Services;

/// <summary>One coalesced UI refresh for a batch of persisted setting changes.</summary>
internal sealed class UiRefreshBatch(Action refresh)
{
    private readonly Action _refresh = refresh;
    private int _depth;
    private bool _pending;

    internal IDisposable Begin()
    {
        _depth++;
        return new Scope(this);
    }

    internal void Request()
    {
        if (_depth > 0)
        {
            _pending = true;
            return;
        }
        _refresh();
    }

    private void End()
    {
        if (--_depth != 0 || !_pending) return;
        _pending = false;
        _refresh();
    }

    private sealed class Scope(UiRefreshBatch owner) : IDisposable
    {
        private UiRefreshBatch? _owner = owner;

        public void Dispose()
        {
            var owner = _owner;
            _owner = null;
            owner?.End();
        }
    }
}
