using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>In-flight state of contact offer polls and per-offer actions.</summary>
public partial class MainWindow
{
    private int _offerPollInFlight;
    private int _offerPollRerunRequested;
    private readonly HashSet<string> _offerActionsInFlight = new(StringComparer.Ordinal);
    private readonly PerTransferActionGate _contactOfferActionGate = new();

    /// <summary>Claims <paramref name="key"/> for one action; false while another action on it runs.</summary>
    private bool BeginOfferAction(string key)
    {
        lock (_offerActionsInFlight)
        {
            if (!_offerActionsInFlight.Add(key)) return false;
        }
        SetOfferRowBusy(key, true);
        return true;
    }

    /// <summary>Releases <paramref name="key"/>; the row and projection are redrawn only while <paramref name="stillCurrent"/> holds.</summary>
    private void EndOfferAction(string key, Func<bool> stillCurrent, TransferOperationContext? context = null)
    {
        lock (_offerActionsInFlight)
        {
            _offerActionsInFlight.Remove(key);
        }
        if (!stillCurrent()) return;
        SetOfferRowBusy(key, false);
        if (context is not null) PublishTransferProjection(context);
    }

    private void SetOfferRowBusy(string id, bool busy)
    {
        if (_contactOffers is not { } rows) return;
        for (var i = 0; i < rows.Count; i++)
        {
            if (string.Equals(rows[i].Id, id, StringComparison.Ordinal) && rows[i].IsBusy != busy)
                rows[i] = rows[i].WithBusy(busy);
        }
    }
}
