using System.Collections.Concurrent;

namespace VellaTor.Agent;

/// <summary>
/// Local files the agent could not read (locked, denied, I/O error) on their last attempt, with
/// the time of the first failure in the current streak. A later successful read, or the file
/// vanishing, clears the entry.
/// </summary>
internal static class LocalSyncReadFailures
{
    private static readonly ConcurrentDictionary<string, DateTimeOffset> Failing = new(
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public static int Count => Failing.Count;

    public static void Note(string path) => Failing.TryAdd(path, DateTimeOffset.UtcNow);

    public static void Clear(string path) => Failing.TryRemove(path, out _);
}
