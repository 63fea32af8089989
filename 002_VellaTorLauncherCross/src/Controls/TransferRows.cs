using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>Applies a new row list onto a bound collection in place, so the list keeps its source and unchanged rows keep their state.</summary>
internal static class TransferRows
{
    /// <param name="matchingOwner">False when the snapshot belongs to another account or scope: no row is carried over.</param>
    /// <param name="retireScopedAction">Run on each row that leaves the collection.</param>
    public static void ApplySnapshot(
        ObservableCollection<TransferViewModel> target,
        IReadOnlyList<TransferViewModel> snapshot,
        bool matchingOwner = true,
        Action<TransferViewModel>? retireScopedAction = null)
    {
        var keep = matchingOwner ? new HashSet<TransferViewModel>(snapshot) : new HashSet<TransferViewModel>();
        for (var i = target.Count - 1; i >= 0; i--)
        {
            var row = target[i];
            if (keep.Contains(row)) continue;
            target.RemoveAt(i);
            retireScopedAction?.Invoke(row);
        }
        for (var i = 0; i < snapshot.Count; i++)
        {
            var row = snapshot[i];
            var at = target.IndexOf(row);
            if (at == i) continue;
            if (at >= 0) target.Move(at, i);
            else target.Insert(i, row);
        }
        // Only a snapshot listing one row twice leaves a tail.
        while (target.Count > snapshot.Count)
            target.RemoveAt(target.Count - 1);
    }
}
