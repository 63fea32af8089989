using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The receive side of the Transfers list for <paramref name="context"/>: one row per transfer id,
    /// where a saved receipt wins over a pending row for the same id. Order is kept otherwise.
    /// </summary>
    private IEnumerable<TransferViewModel> ReceiveHistoryProjection(
        TransferOperationContext context, IEnumerable<TransferViewModel> rows)
    {
        if (!IsCurrentTransferContext(context)) return [];
        var list = rows.ToList();
        var received = list
            .Where(row => !row.IsPendingReceive)
            .Select(row => row.Id)
            .ToHashSet(StringComparer.Ordinal);
        return list
            .Where(row => !row.IsPendingReceive || !received.Contains(row.Id))
            .DistinctBy(row => row.Id, StringComparer.Ordinal);
    }
}
