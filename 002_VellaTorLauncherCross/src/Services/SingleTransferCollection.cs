using System.Threading;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Several files sent one by one to one target as a collection. Each file keeps its client
/// transfer id across retries, so a retry resumes after the last file the relay accepted. Delivery
/// receipts from the sent history mark files delivered or undelivered.
/// </summary>
internal sealed partial class SingleTransferCollection
{
    private readonly object _gate = new();
    private readonly Entry[] _entries;
    private readonly ManualSendTarget _target;
    private int _sending = -1;

    internal SingleTransferCollection(IReadOnlyList<SendFileDraftItem> files, ManualSendTarget target, string note)
    {
        _entries = files.Select(file => new Entry(file, Guid.NewGuid().ToString("N"))).ToArray();
        _target = target;
        NoteText = note;
    }

    internal string NoteText { get; }

    internal int Count => _entries.Length;

    internal int SentCount { get { lock (_gate) return _entries.Count(e => e.TransferId is not null); } }

    internal int DeliveredCount { get { lock (_gate) return _entries.Count(e => e.Delivery == DeliveryState.Delivered); } }

    internal bool Complete => SentCount == Count;

    /// <summary>The outcome of the last file that did not go through; null before any failure.</summary>
    internal FileSendOutcome? LastOutcome { get; private set; }

    /// <summary>The file being sent, else the first file not yet sent; null once all are sent.</summary>
    internal string? CurrentFileName
    {
        get
        {
            lock (_gate)
            {
                if (_sending >= 0) return _entries[_sending].File.FileName;
                return _entries.FirstOrDefault(e => e.TransferId is null)?.File.FileName;
            }
        }
    }

    /// <summary>The first sent file the relay reports as not delivered (failed, declined, expired...).</summary>
    internal string? UndeliveredFile
    {
        get { lock (_gate) return _entries.FirstOrDefault(e => e.Delivery == DeliveryState.Undelivered)?.File.FileName; }
    }

    /// <summary>Transfer ids sent and still waiting for a delivery receipt.</summary>
    internal IReadOnlyList<string> PendingReceiptIds
    {
        get { lock (_gate) return _entries.Where(e => e.TransferId is not null && e.Delivery == DeliveryState.Waiting).Select(e => e.TransferId!).ToList(); }
    }

    /// <summary>
    /// Sends every file not yet accepted, in order, stopping at the first that does not go
    /// through (kept as LastOutcome). Each accepted file is handed to acceptSent.
    /// </summary>
    internal async Task SendAsync(
        Func<FileSendRequest, CancellationToken, Task<FileSendOutcome>> sendOne,
        Action<FileSendRequest, FileSendOutcome> acceptSent,
        CancellationToken cancellationToken)
    {
        for (var index = 0; index < _entries.Length; index++)
        {
            var entry = _entries[index];
            lock (_gate)
            {
                if (entry.TransferId is not null) continue;
                _sending = index;
            }
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var request = new FileSendRequest(
                    entry.File.SourcePath, entry.File.FileName, _target, entry.ClientTransferId, NoteText,
                    string.IsNullOrWhiteSpace(entry.File.Fingerprint) ? null : entry.File.Fingerprint);
                var outcome = await sendOne(request, cancellationToken).ConfigureAwait(true);
                var transferId = outcome.Ok ? ManualTransferDeliveryReceipt.TryGetTransferId(outcome.SuccessJson) : null;
                if (!outcome.Ok)
                {
                    LastOutcome = outcome;
                    return;
                }
                lock (_gate) entry.TransferId = transferId ?? entry.ClientTransferId;
                acceptSent(request, outcome);
            }
            finally
            {
                lock (_gate) _sending = -1;
            }
        }
    }

    /// <summary>Applies a sent-history answer (an array of {id, status}) to the files waiting for receipts.</summary>
    internal void ApplyReceipts(string json)
    {
        lock (_gate)
        {
            foreach (var entry in _entries.Where(e => e.TransferId is not null && e.Delivery == DeliveryState.Waiting))
            {
                entry.Delivery = ManualTransferDeliveryReceipt.FromSentHistory(json, entry.TransferId!) switch
                {
                    ManualTransferDeliveryStatus.Delivered or ManualTransferDeliveryStatus.Received => DeliveryState.Delivered,
                    ManualTransferDeliveryStatus.FailedToSave or ManualTransferDeliveryStatus.Cancelled
                        or ManualTransferDeliveryStatus.Declined or ManualTransferDeliveryStatus.Withdrawn
                        or ManualTransferDeliveryStatus.Expired => DeliveryState.Undelivered,
                    _ => DeliveryState.Waiting,
                };
            }
        }
    }

    private enum DeliveryState
    {
        Waiting,
        Delivered,
        Undelivered,
    }

    private sealed class Entry(SendFileDraftItem file, string clientTransferId)
    {
        public SendFileDraftItem File { get; } = file;
        public string ClientTransferId { get; } = clientTransferId;
        public string? TransferId { get; set; }
        public DeliveryState Delivery { get; set; }
    }
}
