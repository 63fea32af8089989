/*
 * Decides when an encrypted upload may be sent as a delta against the file's previous encrypted
 * (wire) bytes, and keeps a per-file base on disk that makes that possible. E2eDeltaUploadPolicy
 * gates the feature on environment variables, file size, policy state and server support.
 * E2eLineageBaseRecovery retries encryption on a fresh lineage when the stored base is rejected.
 * E2eLineageBaseStore loads, saves, forgets and prunes bases, each stored under a hashed name with
 * a signature file beside it. It also builds upload deltas from that signature and, for downloads,
 * rebuilds the previous wire bytes from the local plaintext. Most failures here log and return
 * null, so the file transfers in full rather than failing.
 */
using VellaTor.Core.Sync;

namespace VellaTor.Agent;
/// <summary>
/// A null Previous means the chain starts fresh, with no base to build a delta against.
/// </summary>
internal sealed record EncryptedUploadLineage(string LineageId, VellaTor.Core.Crypto.TbeFrameManifest? Previous);
internal static class E2eDeltaUploadPolicy
{
    /// <summary>
    /// The feature is on unless either variable is exactly "0". An unset variable, or any other
    /// value, leaves it enabled.
    /// </summary>
    internal static bool Enabled => Environment.GetEnvironmentVariable("VELLATOR_E2E_DELTA_ENABLED") != "0" && Environment.GetEnvironmentVariable("VELLATOR_DELTA_ENABLED") != "0";
    /// <summary>
    /// All four conditions must hold. For example, 1000 plaintext bytes with a 4096-byte minimum
    /// gives false before the policy state or server capability is even consulted.
    /// </summary>
    internal static bool UseLineage(string serverUrl, long plaintextBytes, long deltaMinBytes) => Enabled && plaintextBytes >= deltaMinBytes && E2ePolicyState.LineageFramesAllowed && RelayServerCapabilities.SupportsE2eLineageDelta(serverUrl);
    /// <summary>
    /// True only when the relay's record names the same wire bytes as the manifest. A blank hash
    /// never matches. The hash text is compared case-insensitively, and a record with no size is
    /// accepted on hash alone.
    /// </summary>
    internal static bool RelayHoldsWire(ServerFileRecord record, VellaTor.Core.Crypto.TbeFrameManifest manifest)
    {
        return !string.IsNullOrWhiteSpace(record.WireContentHash)
            && string.Equals(record.WireContentHash, manifest.WireSha256, StringComparison.OrdinalIgnoreCase)
            && (record.WireSizeBytes is null || record.WireSizeBytes == manifest.WireLength);
    }
}
internal static class E2eLineageBaseRecovery
{
    // If encryption rejects the stored delta base, the lineage is reset to a fresh
    // chain and the version uploads in full instead of failing forever.
    internal static T CreateOrRestart<T>(string folderRoot, string folderId, string relativePath, EncryptedUploadLineage? lineage,
        Func<EncryptedUploadLineage?, T> create, out EncryptedUploadLineage? used)
    {
        // Set before the first attempt, so on success the caller sees the lineage it passed in.
        used = lineage;
        // Only a CryptographicException with a stored previous manifest is recovered. The same
        // failure on a fresh lineage, or any failure of the retry, propagates.
        try { return create(lineage); }
        catch (System.Security.Cryptography.CryptographicException ex) when (lineage?.Previous is not null)
        {
            // Removing the on-disk base stops later versions from hitting the same rejected base.
            E2eLineageBaseStore.Forget(folderRoot, folderId, relativePath);
            Console.WriteLine($"[sync][E2E][DELTA] The encrypted delta base is broken; uploading as a new lineage path={LogValue.Escape(relativePath)}");
            Core.Diagnostics.Telemetry.CaptureNotice("An encrypted file's stored delta base failed authentication while encrypting the next version; the base was dropped and the file uploads in full.",
                "sync.delta", "e2e-lineage-base-rejected", ex.GetType().Name);
            // used is replaced before the retry, so the caller records the lineage the returned
            // value was actually built with.
            used = new EncryptedUploadLineage(VellaTor.Core.Crypto.TbeLineage.NewLineageId(), null);
            return create(used);
        }
    }
}
internal static partial class E2eLineageBaseStore
{
    // TBLB v2: magic, version, length-prefixed relative path and the frame manifest; the signature lives beside it.
    private const byte FileVersion = 2;
    internal const string SignatureSuffix = ".sig"; // {id}.tbl.sig beside {id}.tbl
    private static ReadOnlySpan<byte> FileMagic => "TBLB"u8;
    internal const string DirectoryName = "tbe-lineage";
    // Paths compare case-insensitively on Windows and macOS, ordinally elsewhere.
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    /// <summary>
    /// Separators always become '/'. On case-insensitive platforms the path is also upper-cased, so
    /// "Docs\a.txt" and "docs/A.TXT" share one key.
    /// </summary>
    internal static string NormalizeRelativePath(string relativePath) => (PathComparer == StringComparer.OrdinalIgnoreCase ? relativePath.Replace('\\', '/').ToUpperInvariant() : relativePath.Replace('\\', '/'));
    internal static string PathFor(string folderRoot, string folderId, string relativePath)
    {
        var root = VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(folderRoot);
        // The newline keeps the folder id and the path apart inside the hashed text.
        var key = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(folderId + "\n" + NormalizeRelativePath(relativePath)));
        // The name is the first 40 lowercase hex characters (160 bits) of the SHA-256 key,
        // followed by ".tbl".
        return Path.Combine(root, DirectoryName, Convert.ToHexString(key).ToLowerInvariant()[..40] + ".tbl");
    }
    internal sealed record Base(VellaTor.Core.Crypto.TbeFrameManifest Manifest, string SignaturePath, string RelativePath);
    internal static Base? TryLoad(string folderRoot, string folderId, string relativePath)
    {
        try
        {
            var path = PathFor(folderRoot, folderId, relativePath);
            // A missing file or a reparse point yields no base.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
            var buffer = File.ReadAllBytes(path);
            // The minimum size is 11 bytes: 4 of magic, 1 of version, 2 for the path length and 4
            // for the manifest length.
            if (buffer.Length < FileMagic.Length + 1 + 2 + 4 || !buffer.AsSpan(0, FileMagic.Length).SequenceEqual(FileMagic)
                || buffer[FileMagic.Length] != FileVersion) return null;
            int offset = FileMagic.Length + 1;
            ushort pathLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset)); offset += 2;
            // A path length that runs past the buffer makes GetString throw an ArgumentException
            // subtype, which the catch below turns into null.
            string storedPath = System.Text.Encoding.UTF8.GetString(buffer, offset, pathLength); offset += pathLength;
            int receiptLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset)); offset += 4;
            // The manifest length must be positive and fit in the remaining bytes. Any bytes after
            // the manifest are ignored.
            if (receiptLength <= 0 || receiptLength > buffer.Length - offset) return null;
            var manifest = VellaTor.Core.Crypto.TbeFrameManifest.TryDeserialize(buffer.AsSpan(offset, receiptLength)); offset += receiptLength;
            var signaturePath = path + SignatureSuffix;
            // The base is rejected unless the manifest's folder id and the stored path both match
            // the request and the signature file exists.
            if (manifest is null || !string.Equals(manifest.FolderId, folderId, StringComparison.Ordinal)
                || !string.Equals(NormalizeRelativePath(storedPath), NormalizeRelativePath(relativePath), StringComparison.Ordinal)
                || !File.Exists(signaturePath)) return null;
            // The path is returned as it was stored, not in the caller's spelling.
            return new Base(manifest, signaturePath, storedPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
    /// <summary>
    /// Deletion is best effort, and an IO or access error is ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Returns how many entries were removed. An enumeration error ends the sweep and returns the
    /// count reached so far.
    /// </summary>
    internal static int PruneOrphans(string folderRoot)
    {
        var removed = 0;
        try
        {
            var segment = Path.Combine(VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(folderRoot), DirectoryName);
            if (!Directory.Exists(segment)) return 0;
            foreach (var path in Directory.EnumerateFiles(segment, "*.tbl"))
            {
                // A base is orphaned when the file it tracks is no longer live under the sync root.
                var record = TryReadStoredPath(path, out var valid);
                if (!valid || record is null || !LiveFileExists(folderRoot, record))
                { TryDeleteFile(path); TryDeleteFile(path + SignatureSuffix); removed++; }
            }
            // Removes signatures whose .tbl file is gone, including any left behind when a
            // signature delete failed in the first pass.
            foreach (var path in Directory.EnumerateFiles(segment, "*.tbl" + SignatureSuffix))
            {
                // Strips the ".sig" suffix to find the matching base file.
                if (!File.Exists(path[..^SignatureSuffix.Length])) { TryDeleteFile(path); removed++; }
            }
            // A temporary file counts only if it is actually gone afterwards.
            foreach (var temporary in Directory.EnumerateFiles(segment, "*.tmp"))
            { TryDeleteFile(temporary); if (!File.Exists(temporary)) removed++; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return removed;
    }
    private static bool LiveFileExists(string folderRoot, string relativePath)
    {
        var rootFull = Path.GetFullPath(folderRoot);
        var full = Path.GetFullPath(Path.Combine(rootFull, relativePath));
        // Appending a separator to the root stops "C:\a" from matching "C:\ab\x". A relative path
        // that resolves outside the root counts as not live.
        return full.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full);
    }
    /// <summary>
    /// If deleting the .tbl file throws, the signature delete is not attempted and the error is
    /// swallowed.
    /// </summary>
    internal static void Forget(string folderRoot, string folderId, string relativePath)
    {
        try
        {
            var path = PathFor(folderRoot, folderId, relativePath);
            if (File.Exists(path)) File.Delete(path);
            if (File.Exists(path + SignatureSuffix)) File.Delete(path + SignatureSuffix);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }
    /// <summary>
    /// A failed save only logs and reports, so the next edit of this file uploads in full.
    /// </summary>
    internal static void TryCommit(string folderRoot, string relativePath, VellaTor.Core.Crypto.TbeFrameManifest manifest, string wirePath)
    {
        try { Commit(folderRoot, relativePath, manifest, wirePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or OverflowException)
        {
            Console.WriteLine($"[sync][E2E][DELTA] Could not keep the encrypted delta base path={LogValue.Escape(relativePath)}: {LogValue.Escape(ex.Message)}");
            Core.Diagnostics.Telemetry.CaptureNotice("An encrypted file's delta base could not be saved; its next edit uploads in full.",
                "sync.delta", "e2e-lineage-base-save-failed", ex.GetType().Name);
        }
    }
    internal static (string Path, long Length, string ContentHash)? TryBuildDelta(Base lineageBase,
        string newWirePath, string deltaDirectory, long newWireLength, int thresholdPercent, CancellationToken cancellationToken)
    {
        // Reads run against the wire snapshot, never the live plaintext file.
        var produced = $"delta-e2e-{Guid.NewGuid():N}.tmp";
        var producedPath = Path.Combine(deltaDirectory, produced);
        try
        {
            ProducedUploadIdentity identity;
            using (var signatureFile = new FileStream(lineageBase.SignaturePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var wireFile = new FileStream(newWirePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var deltaFile = RootedInboundMutation.OpenPartialFile(deltaDirectory, produced))
            using (var digest = new ProducedUploadDigestStream(deltaFile, true))
            {
                // The delta is computed from the new wire snapshot against the base signature,
                // with adjacent copy operations merged. Writing through the digest stream yields
                // the delta's length and hash without a second read.
                UploadDeltaBuilder.Build(wireFile, new FastRsync.Signature.SignatureReader(signatureFile, null),
                    new FastRsync.Core.AggregateCopyOperationsDecorator(new FastRsync.Delta.BinaryDeltaWriter(digest, 1024 * 1024)), cancellationToken);
                // Flushing before Complete ensures the delta is written out before its identity is
                // taken.
                deltaFile.Flush();
                identity = digest.Complete();
            }
            // Integer percent of the new wire size. A 30 MB delta of 100 MB is 30, so with a
            // threshold of 30 it is discarded (>=). Math.Max avoids dividing by zero for an empty
            // wire.
            if ((identity.Length * 100) / Math.Max(newWireLength, 1L) >= thresholdPercent) { TryDelete(deltaDirectory, produced); return null; }
            return (producedPath, identity.Length, identity.ContentHash);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { TryDelete(deltaDirectory, produced); throw; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.WriteLine($"[sync][E2E][DELTA] Encrypted delta could not be built: {LogValue.Escape(ex.Message)}");
            ReportOnce("e2e-delta-build-failed", ex, "An encrypted delta could not be built from the stored base; the file uploads in full.");
            TryDelete(deltaDirectory, produced);
            return null;
        }
    }
    /// <summary>
    /// Each fingerprint and error-type pair is reported once per process lifetime.
    /// </summary>
    private static readonly HashSet<string> ReportedFailures = new(StringComparer.Ordinal);
    internal static Action<string, string, string, string>? ReportHookForTesting; // (message, component, fingerprint, errorType)
    private static void ReportOnce(string fingerprint, Exception ex, string message)
    {
        var errorType = ex.GetType().Name;
        // The lock guards only the set, so the test hook and telemetry run outside it.
        lock (ReportedFailures) { if (!ReportedFailures.Add(fingerprint + "|" + errorType)) return; }
        ReportHookForTesting?.Invoke(message, "sync.delta", fingerprint, errorType);
        Core.Diagnostics.Telemetry.CaptureNotice(message, "sync.delta", fingerprint, errorType);
    }
    internal static void ResetReportsForTesting() { lock (ReportedFailures) ReportedFailures.Clear(); }
    internal static string ReconstructedBaseName(string id) => id + ".e2e-delta-base";
    /// <summary>
    /// 64 MiB of spare space beyond the rebuild itself.
    /// </summary>
    internal const long RebuildHeadroomBytes = 64L << 20;
    /// <summary>
    /// Replaceable in tests. A null result means unknown and does not block the rebuild.
    /// </summary>
    internal static Func<string, long?> AvailableFreeBytes { get; set; } = DefaultAvailableFreeBytes;
    private static long? DefaultAvailableFreeBytes(string directory)
    {
        try { return new DriveInfo(directory).AvailableFreeSpace; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
    /// <summary>
    /// Returns the path of the rebuilt previous wire file inside downloadsRoot, or null so that the
    /// file downloads in full.
    /// </summary>
    internal static string? TryReconstructBase(Base lineageBase, string folderRoot, string targetPath, string downloadsRoot, string id)
    {
        var baseName = ReconstructedBaseName(id);
        try
        {
            var key = Core.Crypto.FolderKeyHandoff.TryReadConfigured(folderRoot);
            if (key is null || !File.Exists(targetPath)) return null;
            var free = AvailableFreeBytes(downloadsRoot);
            // For a 100 MB wire, 200 MB plus 64 MiB is needed. checked turns overflow into an
            // OverflowException, which the catch handles.
            var needed = checked(lineageBase.Manifest.WireLength * 2 + RebuildHeadroomBytes);
            if (free is { } freeBytes && freeBytes < needed)
            {
                Console.WriteLine($"[sync][E2E][DELTA] Not enough free space to rebuild the encrypted delta base ({freeBytes} < {needed}); downloading in full path={LogValue.Escape(lineageBase.RelativePath)}");
                return null;
            }
            Console.WriteLine($"[sync][E2E][DELTA] Rebuild of encrypted delta base path={LogValue.Escape(lineageBase.RelativePath)}");
            bool matches;
            // Sharing ReadWrite and Delete avoids blocking other processes that hold the plaintext
            // open.
            using (var plaintext = new FileStream(targetPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var staging = RootedInboundMutation.OpenPartialFile(downloadsRoot, baseName))
            {
                // Truncates anything left from an earlier staging attempt under the same name.
                staging.SetLength(0);
                // A length mismatch short-circuits, skipping the cryptographic rebuild entirely.
                matches = plaintext.Length == lineageBase.Manifest.PlaintextLength
                    && Core.Crypto.TbeLineage.TryReconstructWire(lineageBase.Manifest, plaintext, staging, key.AsSpan(), lineageBase.Manifest.FolderId);
                staging.Flush();
            }
            // The staged file stays in place; DeleteReconstructedBase removes it by the same id.
            if (matches) return Path.Combine(downloadsRoot, baseName);
            Console.WriteLine($"[sync][E2E][DELTA] Local copy no longer matches its encrypted delta base; downloading in full path={LogValue.Escape(lineageBase.RelativePath)}");
            TryDelete(downloadsRoot, baseName);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException or OverflowException)
        {
            Console.WriteLine($"[sync][E2E][DELTA] Encrypted delta base could not be rebuilt ({ex.GetType().Name}: {LogValue.Escape(ex.Message)}); downloading in full");
            ReportOnce("e2e-base-rebuild-failed", ex, "The encrypted delta base could not be rebuilt from the local copy; the file downloads in full.");
            TryDelete(downloadsRoot, baseName);
            return null;
        }
    }
    internal static void DeleteReconstructedBase(string downloadsRoot, string id) => TryDelete(downloadsRoot, ReconstructedBaseName(id));
    private static void TryDelete(string directory, string name)
    {
        try { RootedInboundMutation.DeleteStagedFile(directory, name); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
