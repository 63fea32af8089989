namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>Value comparisons shared by the settings paths.</summary>
public static class SharedBytes
{
    /// <summary>
    /// Same entries with the same counts, in any order; null counts as empty.
    /// </summary>
    public static bool DictionaryEqual<T>(IEnumerable<T>? left, IEnumerable<T>? right) where T : notnull
    {
        var counts = new Dictionary<T, int>();
        foreach (var item in left ?? []) counts[item] = counts.GetValueOrDefault(item) + 1;
        foreach (var item in right ?? [])
        {
            if (!counts.TryGetValue(item, out var count)) return false;
            if (count == 1) counts.Remove(item);
            else counts[item] = count - 1;
        }
        return counts.Count == 0;
    }
}
