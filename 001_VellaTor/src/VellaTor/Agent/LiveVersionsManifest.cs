using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// The agent↔extension live file-version manifest: written while a versions view holds a lease,
/// so the view lists synced files without probing them one by one. The manifest holds version
/// metadata only (relative path, size, version, current hash, version date, author/actor) — never
/// file bytes.
/// </summary>
/// <remarks>
/// While a listing runs, the extension takes the <see cref="LeaseFileName"/> lease: the agent
/// writes this manifest only while the lease is valid and deletes it the moment it is released,
/// expires or stops being renewed. Writes are atomic temp+rename; a reader either sees a complete
/// previous file or nothing.
/// The manifest keeps each synced entry's authorLabel/authorScope (from
/// LastUploadedBy/LastUploadedByScope) and actorLabel/actorScope (from LastActedBy/LastActedByScope).
/// </remarks>
internal static class LiveVersionsManifest
{
    public const string ManifestFileName = "live-versions-manifest.json";
    public const string LeaseFileName = "versions-view.lease";
    public const int SchemaVersion = 1;

    /// <summary>Move retry attempts.</summary>
    private const int MoveAttempts = 4;

    private const int MoveRetryDelayMs = 100;

    /// <summary>Telemetry fingerprint of a failed manifest write.</summary>
    public const string WriteFailedFingerprint = "live-versions-manifest-write-failed";

    /// <summary>
    /// Whether the folder currently has an active versions-view lease (so writing the manifest is wanted).
    /// Writes the lease signature to <paramref name="signature"/> when present.
    /// </summary>
    public static bool TryReadActiveLease(string serviceRoot, DateTimeOffset now, out string signature)
    {
        // Every false return leaves the signature empty. Only an active lease fills it in.
        signature = string.Empty;
        try
        {
            var path = Path.Combine(serviceRoot, LeaseFileName);
            if (!File.Exists(path))
            {
                return false;
            }

            // The whole lease text is the signature, not just the expiry. Any rewrite of the lease
            // file, such as a renewal, yields a new signature that the pump compares ordinally.
            var content = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(content);
            // A non-object root, or a missing, non-string or unparseable expiresAtUtc, counts as
            // no lease. AssumeUniversal reads an offset-less timestamp as UTC.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("expiresAtUtc", out var expiryElement) ||
                expiryElement.ValueKind != JsonValueKind.String ||
                !DateTimeOffset.TryParse(
                    expiryElement.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var expiresAt))
            {
                return false;
            }

            // An expiry equal to now already counts as lapsed.
            if (expiresAt <= now)
            {
                return false;
            }

            signature = content;
            return true;
        }
        catch
        {
            // Any failure, including a lease caught mid-rewrite or holding malformed JSON, reads
            // as no lease. The pump then deletes the manifest.
            return false;
        }
    }

    /// <summary>
    /// The entries the manifest exposes: synced entries only, ordered by relative path so the
    /// projection is deterministic.
    /// </summary>
    public static IReadOnlyList<LocalStateEntry> Project(IEnumerable<LocalStateEntry> entries)
        => entries
            .Where(entry => entry.LastSyncedHash is not null)
            .OrderBy(entry => entry.RelativePath, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Hashes the projected manifest's content in one pass: each entry's identity, size, version,
    /// current hash, creation date, and author/actor fields. Timestamps hash at tick precision.
    /// Unchanged content means no file write at all — not even a temp file.
    /// </summary>
    public static string ContentHash(IReadOnlyList<LocalStateEntry> projected)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var entry in projected)
        {
            // Fields are NUL-joined and each record ends in a newline, so shifting text between
            // neighbours changes the hash. For example, path "ab" with size "c" and path "a" with
            // size "bc" hash differently. Null fields hash as empty, as Write omits them.
            string record = string.Join('\0', [
                entry.RelativePath,
                // Agreement with manifest carriage: the synced content this row serializes.
                (entry.SyncedSizeBytes ?? entry.SizeBytes)?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                entry.Version.ToString(CultureInfo.InvariantCulture),
                entry.LastSyncedHash ?? string.Empty,
                entry.VersionCreatedAtUtc?.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                entry.LastUploadedBy ?? string.Empty,
                entry.LastUploadedByScope ?? string.Empty,
                entry.LastActedBy ?? string.Empty,
                entry.LastActedByScope ?? string.Empty,
            ]) + "\n";
            hash.AppendData(Encoding.UTF8.GetBytes(record));
        }

        // Uppercase hex of the SHA-256, 64 characters. The pump compares it ordinally.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    public static bool ManifestExists(string serviceRoot)
    {
        try
        {
            // Any failure reads as absent, which makes the pump rewrite instead of skipping an
            // unchanged set.
            return File.Exists(Path.Combine(serviceRoot, ManifestFileName));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Writes the projected manifest atomically (temp file + rename). Throws on IO failure.</summary>
    public static void Write(string serviceRoot, IEnumerable<LocalStateEntry> entries, DateTimeOffset now)
    {
        Directory.CreateDirectory(serviceRoot);
        var finalPath = Path.Combine(serviceRoot, ManifestFileName);
        // The temp file sits beside the final file, so the move is a rename within one directory.
        var tempPath = finalPath + ".tmp";
        var projected = Project(entries);

        try
        {
            // Both using blocks must close before the move: the writer flushes on dispose, and the
            // stream is opened with FileShare.None.
            using (var stream = new FileStream(
                       tempPath,
                       CreateOptions()))
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schemaVersion", SchemaVersion);
                // The "O" format on a UTC DateTime ends in "Z" and keeps all seven fractional
                // digits.
                writer.WriteString("generatedAtUtc", now.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
                writer.WriteStartArray("files");
                foreach (var entry in projected)
                {
                    writer.WriteStartObject();
                    writer.WriteString("path", entry.RelativePath);
                    // Content-truthful, like the rest of the row: the synced version's size, not whatever
                    // the file on disk happens to weigh now.
                    if ((entry.SyncedSizeBytes ?? entry.SizeBytes) is { } sizeBytes)
                    {
                        writer.WriteNumber("sizeBytes", sizeBytes);
                    }

                    writer.WriteNumber("version", entry.Version);
                    // This is never null here, because Project keeps only entries with a synced
                    // hash.
                    writer.WriteString("hash", entry.LastSyncedHash);
                    if (entry.VersionCreatedAtUtc is { } versionCreatedAt)
                    {
                        writer.WriteString(
                            "versionCreatedAtUtc",
                            versionCreatedAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
                    }

                    // Null and empty values are both omitted, matching ContentHash, which hashes
                    // both as empty.
                    WriteIfPresent(writer, "authorLabel", entry.LastUploadedBy);
                    WriteIfPresent(writer, "authorScope", entry.LastUploadedByScope);
                    WriteIfPresent(writer, "actorLabel", entry.LastActedBy);
                    WriteIfPresent(writer, "actorScope", entry.LastActedByScope);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            MoveWithRetry(tempPath, finalPath);
        }
        catch (Exception)
        {
            try
            {
                // This is best-effort cleanup. The original exception is rethrown so the pump's
                // backoff and telemetry see the real cause.
                File.Delete(tempPath);
            }
            catch
            {
            }

            throw;
        }
    }

    /// <summary>
    /// FileMode.Create truncates any stale temp left by an earlier failed write. The owner-only
    /// Unix mode applies only when the file is newly created, and it is left unset on Windows.
    /// </summary>
    private static FileStreamOptions CreateOptions()
        => new()
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            BufferSize = 64 * 1024,
            UnixCreateMode = OperatingSystem.IsWindows()
                ? null
                : UnixFileMode.UserRead | UnixFileMode.UserWrite,
        };

    /// <summary>
    /// The rename briefly fails when the extension's lease-check read or an editor's open handle is
    /// in the way; a few spaced retries ride out the transient sharing conflict.
    /// </summary>
    private static void MoveWithRetry(string tempPath, string finalPath)
    {
        // There are four attempts: the first three IOExceptions each wait 100 ms, and the fourth
        // propagates, so the wait is at most about 300 ms. Other exception types propagate at
        // once.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(tempPath, finalPath, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < MoveAttempts)
            {
                Thread.Sleep(MoveRetryDelayMs);
            }
        }
    }

    /// <summary>Deletes the manifest file if present (used when the lease is released or expires).</summary>
    public static void DeleteManifest(string serviceRoot)
    {
        // Failures are swallowed, so a manifest may outlive its lease until a later delete
        // succeeds.
        try
        {
            var path = Path.Combine(serviceRoot, ManifestFileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void WriteIfPresent(Utf8JsonWriter writer, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            writer.WriteString(name, value);
        }
    }
}
