namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private readonly ContactBatchActionGate _contactBatchAction = new();

    /// <summary>
    /// One accept/decline at a time per contact batch. A click while another action holds the batch
    /// queues its decision; the latest queued decision wins and earlier waiters get no lease.
    /// </summary>
    private sealed class ContactBatchActionGate
    {
        private sealed class Slot
        {
            public readonly SemaphoreSlim Gate = new(1, 1);
            public string Decision = string.Empty;
            public long Ticket;
            public int Users;
        }

        internal sealed class Lease(ContactBatchActionGate owner, string batchId, string decision) : IDisposable
        {
            private int _disposed;

            public string Decision { get; } = decision;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.Leave(batchId, true);
            }
        }

        private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);

        /// <summary>Null when a later click for the same batch superseded this one.</summary>
        public async Task<Lease?> EnterAsync(string batchId, string decision, Action<string> onQueued, CancellationToken ct)
        {
            Slot slot;
            long ticket;
            lock (_slots)
            {
                if (!_slots.TryGetValue(batchId, out slot!)) _slots[batchId] = slot = new Slot();
                slot.Users++;
                ticket = ++slot.Ticket;
                slot.Decision = decision;
            }
            try
            {
                if (!slot.Gate.Wait(0))
                {
                    onQueued(decision);
                    await slot.Gate.WaitAsync(ct);
                }
            }
            catch
            {
                Leave(batchId, false);
                throw;
            }
            lock (_slots)
            {
                if (slot.Ticket == ticket) return new Lease(this, batchId, slot.Decision);
            }
            Leave(batchId, true);
            return null;
        }

        private void Leave(string batchId, bool holdsGate)
        {
            lock (_slots)
            {
                if (!_slots.TryGetValue(batchId, out var slot)) return;
                if (holdsGate) slot.Gate.Release();
                if (--slot.Users == 0) _slots.Remove(batchId);
            }
        }
    }
}
