using System.Diagnostics;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.Diagnostics;

internal static class ContactClipboardMemoryDiagnostics
{
    private static long _nextTimestamp;
    private static int _writing;

    internal static void Poll()
    {
        var now = Stopwatch.GetTimestamp();
        // At most one note a minute and never two writes in flight: _writing is taken here and
        // released by the queued work, or here when queuing fails.
        if (now < Volatile.Read(ref _nextTimestamp) ||
            Interlocked.CompareExchange(ref _writing, 1, 0) != 0)
        {
            return;
        }
        // The next slot is set before queuing, so a failed write still waits the full 60 seconds.
        Volatile.Write(ref _nextTimestamp, now + (60 * Stopwatch.Frequency));

        try
        {
            // Captured at the poll, so the note shows memory at that moment rather than when the
            // worker runs.
            var snapshot = ContactClipboardSendLease.MemorySnapshot;
            if (!ThreadPool.QueueUserWorkItem(value =>
                {
                    try { DiagLog.Write(Format(value)); } finally { Volatile.Write(ref _writing, 0); }
                }, snapshot, false))
            {
                Volatile.Write(ref _writing, 0);
            }
        }
        catch
        {
            Volatile.Write(ref _writing, 0);
        }
    }

    internal static string Format(ContactClipboardSendMemorySnapshot value) =>
        $"[MEMORY][CONTACT-SEND] retained_offers={value.RetainedOffers} " +
        $"retained_ciphertext_bytes={value.RetainedCiphertextBytes} " +
        $"inflight_offers={value.InFlightOffers} inflight_ciphertext_bytes={value.InFlightCiphertextBytes} " +
        $"reserved_offers={value.ReservedOffers} reserved_bytes={value.ReservedBytes}";
}
