/*
 * Keeps a set of account ids as newline-separated UTF-8 lines in one file. Every change takes the
 * static Gate lock, reads the current set through ReadAt, gives up when that read returns null,
 * and replaces the file through Write. A removal that empties the set deletes the file instead,
 * because a missing file reads back as an empty record. The lock only orders callers inside this
 * process.
 */
namespace VellaTor.Launcher.Cross.Services;

/// <summary>Durable account ids whose local endpoint identity was explicitly cleared
/// and whose deterministic account-key purge may still be incomplete.</summary>
internal static class AccountKeyResetPendingRecord
{
    internal const string FileName = "account-key-reset-pending";
    private static readonly object Gate = new();

    internal static string DefaultPath
        => LauncherRuntimeOptions.GetVellaTorPath(FileName);

    /// <summary>Unreadable means unknown; an empty file is a proven empty record.</summary>
    internal static IReadOnlyList<string>? ReadAt(string path)
        => ReadAt(path, out _);

    /// <summary>Exposes whether nonblank lines failed the account-id bound, so startup
    /// can preserve sibling-owned rows while still reporting the partial purge defect.</summary>
    internal static IReadOnlyList<string>? ReadAt(string path, out bool malformed)
    {
        malformed = false;
        // Any exception while reading yields null, which callers treat as unknown and never
        // overwrite.
        try
        {
            if (!File.Exists(path)) return [];
            var nonBlank = File.ReadAllLines(path, System.Text.Encoding.UTF8)
                .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            // Lines over 256 characters or holding any control character are dropped and set
            // malformed. For example, the lines "a", blank, " a " and "b<tab>c" give ["a"] with
            // malformed true.
            var bounded = nonBlank.Where(line => line.Length <= 256
                                                 && !line.Any(char.IsControl))
                .ToArray();
            malformed = bounded.Length != nonBlank.Length;
            return bounded.Distinct(StringComparer.Ordinal).ToArray();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns true when the trimmed id is already recorded or reads back after writing. Write
    /// swallows its own failures, so the final re-read is the only evidence that the write landed.
    /// An id over 256 characters or with a control character is filtered out by ReadAt, so it
    /// always returns false.
    /// </summary>
    internal static bool TryAdd(string path, string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return false;
        accountId = accountId.Trim();
        lock (Gate)
        {
            var current = ReadAt(path);
            // An unreadable file is left alone rather than replaced by a list holding only this
            // id.
            if (current is null) return false;
            if (current.Contains(accountId, StringComparer.Ordinal)) return true;
            Write(path, current.Append(accountId).ToArray());
            return ReadAt(path)?.Contains(accountId, StringComparer.Ordinal) == true;
        }
    }

    internal static bool TryAddAll(string path, IReadOnlyCollection<string> lines)
    {
        // A single blank entry rejects the whole batch before anything is written.
        if (lines.Any(string.IsNullOrWhiteSpace)) return false;
        var wanted = lines.Select(line => line.Trim()).ToArray();
        lock (Gate)
        {
            var current = ReadAt(path);
            if (current is null) return false;
            // For example, recorded [a] with lines [a, b, b] writes [a, b]; a batch that is
            // already fully present returns true without touching the file.
            var prepared = wanted.Where(line => !current.Contains(line, StringComparer.Ordinal))
                .Distinct(StringComparer.Ordinal).ToArray();
            if (prepared.Length == 0) return true;
            // Only missing lines are written, so existing entries are never duplicated.
            Write(path, current.Concat(prepared).ToArray());
            var after = ReadAt(path);
            // Success needs every requested id to be readable afterwards, not just the ones this
            // call wrote.
            return after is not null && wanted.All(line => after.Contains(line, StringComparer.Ordinal));
        }
    }

    /// <summary>Removes only the matching lines; all other entries stay recorded.</summary>
    internal static void RemoveWhere(string path, Func<string, bool> match)
    {
        lock (Gate)
        {
            var current = ReadAt(path);
            // An unreadable file, or no matching line, leaves the file untouched.
            if (current is null || !current.Any(match)) return;
            var remaining = current.Where(line => !match(line)).ToArray();
            // An emptied set deletes the file, which ReadAt then reports as a proven empty record;
            // if the delete fails, the old lines stay.
            if (remaining.Length == 0)
            {
                try { File.Delete(path); } catch (Exception) { } // best effort
                return;
            }

            Write(path, remaining);
        }
    }

    internal static void Remove(string path, string accountId)
    {
        lock (Gate)
        {
            var current = ReadAt(path);
            // Matching is ordinal and exact on the id as given; unlike TryAdd, the id is not
            // trimmed first.
            if (current is null || !current.Contains(accountId, StringComparer.Ordinal)) return;
            var remaining = current.Where(id => !string.Equals(id, accountId, StringComparison.Ordinal)).ToArray();
            if (remaining.Length == 0)
            {
                try { File.Delete(path); } catch (Exception) { } // best effort
                return;
            }

            Write(path, remaining);
        }
    }

    private static void Write(string path, IReadOnlyList<string> accounts)
    {
        // Temp-write + flush to disk + replace: a crash cannot leave a truncated file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // A unique temp name plus FileMode.CreateNew stops concurrent writers from sharing a
            // temp file. Any failure deletes the temp and leaves the previous file as it was,
            // without reporting, so callers must re-read to learn the outcome.
            var directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            using (var stream = new FileStream(temp, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None))
            {
                // Each id ends with a newline, including the last one.
                var bytes = System.Text.Encoding.UTF8.GetBytes(
                    string.Join('\n', accounts) + "\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temp, path, overwrite: true);
        }
        catch (Exception)
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
        }
    }
}
