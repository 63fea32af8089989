using System.Collections.ObjectModel;

namespace VellaTor.Launcher.Cross;

/// <summary>Applies a new list of Transfers rows onto a bound collection without replacing the collection.</summary>
internal static class TransferRows
{
    /// <summary>
    /// Makes <paramref name="target"/> hold <paramref name="snapshot"/> in order. Under the same owner
    /// a row replaced by a new object with its id keeps its expanded state; every row object that
    /// leaves the list is handed to <paramref name="retireScopedAction"/>.
    /// </summary>
    internal static void ApplySnapshot(
        ObservableCollection<TransferViewModel>? target,
        IReadOnlyList<TransferViewModel> snapshot,
        bool matchingOwner = true,
        Action<TransferViewModel>? retireScopedAction = null)
    {
        if (target is null) return;
        var previous = target.ToList();
        if (matchingOwner)
        {
            var expanded = previous
                .Where(row => row.IsDetailsExpanded)
                .Select(row => row.Id)
                .ToHashSet(StringComparer.Ordinal);
            foreach (var row in snapshot)
            {
                if (expanded.Contains(row.Id) && !row.IsDetailsExpanded && !previous.Contains(row))
                    row.IsDetailsExpanded = true;
            }
        }

        var kept = new HashSet<TransferViewModel>(snapshot, ReferenceEqualityComparer.Instance);
        // Remove leavers first, then move or insert each snapshot row into its place.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!kept.Contains(target[i])) target.RemoveAt(i);
        }
        for (var i = 0; i < snapshot.Count; i++)
        {
            var row = snapshot[i];
            if (i < target.Count && ReferenceEquals(target[i], row)) continue;
            var at = IndexOf(target, row, i + 1);
            if (at >= 0) target.Move(at, i);
            else target.Insert(i, row);
        }
        while (target.Count > snapshot.Count) target.RemoveAt(target.Count - 1);

        if (retireScopedAction is null) return;
        foreach (var row in previous.Where(row => !kept.Contains(row)))
            retireScopedAction(row);
    }

    private static int IndexOf(ObservableCollection<TransferViewModel> list, TransferViewModel row, int from)
    {
        for (var i = from; i < list.Count; i++)
        {
            if (ReferenceEquals(list[i], row)) return i;
        }
        return -1;
    }
}
