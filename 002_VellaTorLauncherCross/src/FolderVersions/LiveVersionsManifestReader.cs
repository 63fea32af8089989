using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>
/// A row for the diff dialog's fallback mode. Has the same fields and drives the same diff as
/// <see cref="VersionEntryItem"/>, but it is built from the service's live manifest snapshot instead
/// of from the chain itself — so it exists only while that snapshot is still in memory.
/// </summary>
public sealed record LiveVersionEntry(
    string Path,
    long? SizeBytes,
    long Version,
    string Hash,
    DateTimeOffset? VersionCreatedAtUtc,
    string AuthorLabel,
    string AuthorScope,
    string ActorLabel,
    string ActorScope);

/// <summary>The service's live destination tree, captured in one read of the manifest.</summary>
public sealed record LiveVersionsManifestSnapshot(
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<LiveVersionEntry> Files);

/// <summary>
/// Reads the service's <c>live-versions-manifest.json</c>: every file currently synced into its
/// destination folder, with the version that put it there. The launcher reads this when it has no
/// chain to read — a <c>LiveToLocal2</c> destination the launcher never inited — so a file with no
/// chain is not shown as "no version" but as "not yet on this PC".
/// </summary>
public static class LiveVersionsManifestReader
{
    public const string ManifestFileName = "live-versions-manifest.json";
    public const int SupportedSchemaVersion = 1;

    public static string PathFor(string serviceRoot) =>
        Path.Combine(serviceRoot, ManifestFileName);

    /// <summary>
    /// The manifest's last-write time, or null when it does not exist. One stat, for watching for
    /// changes far more often than re-reading the file.
    /// </summary>
    public static DateTime? LastWriteUtc(string serviceRoot)
    {
        try
        {
            var path = PathFor(serviceRoot);
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when the manifest is missing, unreadable, or has a schema this build does not
    /// understand — which the caller treats the same as "no manifest": an absent folder, never an
    /// error, since the .init fallback is a soft path.
    /// </summary>
    public static LiveVersionsManifestSnapshot TryRead(string serviceRoot)
    {
        try
        {
            // ReadWrite and Delete sharing lets the service rewrite or replace the manifest while
            // it is open here. A half-written file then fails to parse and comes back as null.
            using var stream = new FileStream(
                PathFor(serviceRoot),
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan);
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            // A fractional or out-of-range schemaVersion makes GetInt32 throw FormatException,
            // which the catch below turns into null.
            if (!root.TryGetProperty("schemaVersion", out var schema)
                || schema.ValueKind != JsonValueKind.Number
                || schema.GetInt32() != SupportedSchemaVersion)
                return null;
            if (!root.TryGetProperty("files", out var filesElement)
                || filesElement.ValueKind != JsonValueKind.Array)
                return null;

            // A missing or unparseable generation time does not reject the snapshot; it becomes
            // MinValue.
            var generatedAt = ReadTime(root, "generatedAtUtc") ?? DateTimeOffset.MinValue;
            // Sized to the whole array, so it is an upper bound once bad rows are skipped.
            var files = new List<LiveVersionEntry>(filesElement.GetArrayLength());
            foreach (var element in filesElement.EnumerateArray())
            {
                // Bad rows are dropped one by one, and the rest of the manifest is still returned.
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                var path = ReadString(element, "path");
                var hash = ReadString(element, "hash");
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(hash))
                    continue;
                files.Add(new LiveVersionEntry(
                    Path: path.Replace('\\', '/'),
                    SizeBytes: element.TryGetProperty("sizeBytes", out var size) && size.ValueKind == JsonValueKind.Number
                        ? size.GetInt64()
                        : null,
                    Version: element.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.Number
                        ? version.GetInt64()
                        : 0,
                    Hash: hash,
                    VersionCreatedAtUtc: ReadTime(element, "versionCreatedAtUtc"),
                    AuthorLabel: ReadString(element, "authorLabel"),
                    AuthorScope: ReadString(element, "authorScope"),
                    ActorLabel: ReadString(element, "actorLabel"),
                    ActorScope: ReadString(element, "actorScope")));
            }

            return new LiveVersionsManifestSnapshot(generatedAt, files);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null both when the property is absent and when it is not a JSON string, including JSON null.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    private static DateTimeOffset? ReadTime(JsonElement element, string name)
    {
        var raw = ReadString(element, name);
        // A time without an offset is taken as UTC. One with an offset is shifted to UTC, so
        // "+02:00" comes back two hours earlier with a zero offset.
        return raw != null &&
               DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : null;
    }
}
