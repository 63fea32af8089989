using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// What one contact clipboard send holds in memory (reserved, in flight or retained ciphertext)
/// until it is retired. Retiring is one-way; a retired lease refuses to hold anything again.
/// </summary>
internal sealed class ContactClipboardSendLease(Action? onRetired)
{
    internal enum Stage { Reserved, InFlight, Retained }

    private static readonly ConcurrentDictionary<ContactClipboardSendLease, byte> Live = new();
    private readonly object _gate = new();
    private (Stage Stage, int Bytes)? _holding;
    private int _retired;

    public bool IsRetired => Volatile.Read(ref _retired) != 0;

    /// <summary>Records what the send holds now; false once the lease is retired.</summary>
    public bool Hold(Stage stage, int bytes)
    {
        lock (_gate)
        {
            if (IsRetired) return false;
            _holding = (stage, Math.Max(0, bytes));
            Live[this] = 0;
            return true;
        }
    }

    public void Retire()
    {
        if (Interlocked.Exchange(ref _retired, 1) != 0) return;
        lock (_gate) _holding = null;
        Live.TryRemove(this, out _);
        onRetired?.Invoke();
    }

    /// <summary>Counts and bytes over every live lease, split by stage.</summary>
    public static ContactClipboardSendMemorySnapshot MemorySnapshot
    {
        get
        {
            int ro = 0, rb = 0, io = 0, ib = 0, so = 0, sb = 0;
            foreach (var lease in Live.Keys)
            {
                (Stage Stage, int Bytes)? held;
                lock (lease._gate) held = lease._holding;
                if (held is not { } h) continue;
                switch (h.Stage)
                {
                    case Stage.Retained: ro++; rb += h.Bytes; break;
                    case Stage.InFlight: io++; ib += h.Bytes; break;
                    default: so++; sb += h.Bytes; break;
                }
            }
            return new ContactClipboardSendMemorySnapshot(ro, rb, io, ib, so, sb);
        }
    }
}
