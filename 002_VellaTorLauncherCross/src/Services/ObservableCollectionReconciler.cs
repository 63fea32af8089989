/*
 * Rewrites an ObservableCollection in place to match a desired list by key. It uses Move, Insert
 * and tail removals rather than a reset, so bound views get item-level notifications and matched
 * items keep their identity.
 */
namespace VellaTor.Launcher.Cross.Services;

internal static class ObservableCollectionReconciler
{
    public static void ReconcileByKey<T, TKey>(
        System.Collections.ObjectModel.ObservableCollection<T> target,
        System.Collections.Generic.IReadOnlyList<T> desired,
        Func<T, TKey> keySelector,
        Action<T, T> updateExisting,
        System.Collections.Generic.IEqualityComparer<TKey>? comparer = null)
    {
        comparer ??= System.Collections.Generic.EqualityComparer<TKey>.Default;

        for (var i = 0; i < desired.Count; i++)
        {
            var source = desired[i];
            var key = keySelector(source);

            // Slots before i already match desired, so a key is looked for only at i and beyond.
            if (i < target.Count && comparer.Equals(keySelector(target[i]), key))
            {
                updateExisting(target[i], source);
                continue;
            }

            var existingIndex = -1;
            for (var j = i + 1; j < target.Count; j++)
            {
                if (comparer.Equals(keySelector(target[j]), key))
                {
                    existingIndex = j;
                    break;
                }
            }

            if (existingIndex >= 0)
            {
                target.Move(existingIndex, i);
                updateExisting(target[i], source);
            }
            else
            {
                target.Insert(i, source);
            }
        }

        // The first desired.Count slots now match, and any leftover items are stale. For example,
        // target [A,B,C] with desired [C,A] moves C to the front, keeps A and trims B.
        while (target.Count > desired.Count)
            target.RemoveAt(target.Count - 1);
    }
}
