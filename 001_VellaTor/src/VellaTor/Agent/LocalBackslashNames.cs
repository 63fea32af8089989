using System.Collections.Concurrent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Local file or folder names that contain a backslash on a platform where '\' is a legal name
/// character rather than a separator. Other devices would read such a name as a folder path, so
/// it is kept on this device only until renamed.
/// </summary>
internal static class LocalBackslashNames
{
    /// <summary>
    /// Whether <paramref name="rawRelativePath"/> holds a backslash on a platform where the
    /// backslash is not the directory separator.
    /// </summary>
    internal static bool IsBlocked(string rawRelativePath)
        => Path.DirectorySeparatorChar != '\\' && rawRelativePath.Contains('\\');

    /// <summary>
    /// The key is folder, NUL, then raw path. The value keeps the raw path so Current can return it
    /// without parsing the key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Observed = new(StringComparer.Ordinal);

    /// <summary>Exists only to reset state between tests.</summary>
    internal static void ResetForTests() => Observed.Clear();

    /// <summary>
    /// NUL cannot occur in a path, so distinct (folder, path) pairs never share a key.
    /// </summary>
    private static string Key(string rootFolder, string raw) => rootFolder + '\0' + raw;

    /// <summary>
    /// Records one freshly observed local backslash name, once per (folder, path) per daemon process,
    /// and reports it to the console and to telemetry.
    /// </summary>
    internal static void Observe(string rootFolder, string rawRelativePath)
    {
        // TryAdd lets exactly one caller report a given pair per process, even under concurrency.
        if (!Observed.TryAdd(Key(rootFolder, rawRelativePath), rawRelativePath))
        {
            return;
        }

        Console.WriteLine(
            $"[sync][BLOCKED] reason=SYNC_INCOMPATIBLE_NAME path={LogValue.Escape(rawRelativePath)} " +
            "local name contains \"\\\"; kept on this device only. Rename it to sync it.");
        Telemetry.CaptureNotice(
            "A local file name contains a backslash, which other devices read as a folder separator; it is kept on this device only until renamed.",
            "agent-sync",
            new[] { "agent-local-backslash-name" });
    }

    /// <summary>
    /// The observed backslash names under <paramref name="rootFolder"/> that still exist on disk,
    /// in ordinal order; names gone from disk are forgotten.
    /// </summary>
    internal static IReadOnlyList<string> Current(string rootFolder)
    {
        // The trailing NUL stops folder "/a" from matching keys under "/ab".
        var marker = rootFolder + '\0';
        var result = new List<string>();
        foreach (var (key, raw) in Observed)
        {
            if (!key.StartsWith(marker, StringComparison.Ordinal))
            {
                continue;
            }

            // On these hosts the backslash is an ordinary name character, so this names the
            // literal entry.
            var onDisk = Path.Combine(rootFolder, raw);
            if (File.Exists(onDisk) || Directory.Exists(onDisk))
            {
                result.Add(raw);
            }
            else
            {
                // A forgotten name is reported again if it reappears and is observed.
                Observed.TryRemove(key, out _);
            }
        }

        result.Sort(StringComparer.Ordinal);
        return result;
    }
}
