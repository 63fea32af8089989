namespace VellaTor.Launcher.Cross.Services;

/// Per-process queue for a notification click that arrived before the
/// shell attached. The platform pushes a route when the user clicks
/// a desktop notification on a hidden, cold-start app; this buffer
/// holds that route until the shell's single Activated subscription
/// attaches, then drains it through the same handler a warm
/// click already uses.
internal sealed class NotificationActivationBuffer
{
    private readonly object _gate = new();
    private readonly Queue<string> _pending = new();
    private Action<string>? _activated;

    internal event Action<string> Activated
    {
        add
        {
            ArgumentNullException.ThrowIfNull(value);
            List<string>? drained = null;
            lock (_gate)
            {
                // Only the subscriber that finds no handler attached drains the queue; later
                // subscribers receive none of the buffered routes.
                var first = _activated is null;
                _activated += value;
                if (first && _pending.Count > 0)
                {
                    drained = new List<string>(_pending);
                    _pending.Clear();
                }
            }

            // Buffered routes run in arrival order after the lock is released, so no handler ever
            // executes while holding _gate.
            if (drained is not null)
            {
                foreach (var route in drained)
                    value(route);
            }
        }
        remove
        {
            lock (_gate)
            {
                _activated -= value;
            }
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _pending.Clear();
        }
    }

    internal void Publish(string route)
    {
        Action<string>? consumer;
        lock (_gate)
        {
            consumer = _activated;
            if (consumer is null)
            {
                // At 512 queued routes the oldest is dropped, so a long cold start keeps only the
                // newest 512 clicks.
                if (_pending.Count >= 512)
                    _pending.Dequeue();
                _pending.Enqueue(route);
                return;
            }
        }

        // The handler runs outside the lock, as in the drain path.
        consumer(route);
    }
}
