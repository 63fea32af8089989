using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

// Keyed content identities for end-to-end encrypted folders. Local content
// identities are keyed under the folder key, bound to the folder id, before
// they reach the relay, but only while the relay's E2E policy gate allows it.
// Keyed values the relay returns are decoded back under the same key.
//
// With no key (no handoff file, no configured folder, no key path) keyed values
// pass through unchanged, and a keyed value that does not authenticate is also
// passed through unchanged after a one-time notice.
//
// Seams:
//   * The engine digest over current state: each hash is keyed before folding.
//   * Decode-on-receipt for relay records: manifest records, poll batches,
//     batch download entries and restage entries.
internal static class KeyedContentIdentity
{
    // Folder root whose key handoff is read. When unset, the key-handoff path
    // environment variable is used instead.
    private static string? _folderRoot;

    // The folder these records belong to; keyed values are bound to it, so a
    // value minted for one folder fails to decode for another under the same key.
    private static string? _folderId;

    // Test seam only: when set, replaces the handoff-files key source.
    private static Func<FolderKey?>? _keyProviderOverride;

    // Last key that resolved this run. Written only by successful resolution;
    // a failed read falls back to it.
    private static FolderKey? _lastKey;

    // One-shot (process lifetime) diagnostics for the no-key and undecodable paths.
    private static int _reportedNoKey;
    private static int _reportedUndecodable;

    // A gate-closed announcement carrying this cause is repeated once the cause
    // becomes a definite one.
    private const string PolicyUnknownCause = "policy-unknown";

    /// <summary>
    /// Repointing the agent also clears the cached key, so a key resolved for the previous folder
    /// is never reused for this one.
    /// </summary>
    public static void Configure(string folderRoot, string folderId)
    {
        Volatile.Write(ref _folderRoot, folderRoot);
        // A blank id is stored as null. Keyed values then pass through undecoded, and
        // MayDisclosePlaintextHash reports true.
        Volatile.Write(ref _folderId, string.IsNullOrWhiteSpace(folderId) ? null : folderId.Trim());
        Volatile.Write(ref _lastKey, null);
    }

    // Bare local identities become relay-facing keyed identities when the
    // keyed-identity gate is open; otherwise they pass through untouched.
    public static string? ToRelay(string? plaintextHash, FolderKey key, string? folderId)
        => ToRelay(plaintextHash, key, folderId, E2ePolicyState.KeyedContentHashAllowed);

    // Seam for tests that drive the gate directly.
    internal static string? ToRelay(string? plaintextHash, FolderKey key, string? folderId, bool keyedAllowed)
    {
        // The key is required even when the gate is closed, so a null key throws before the gate
        // is consulted.
        ArgumentNullException.ThrowIfNull(key);

        if (!keyedAllowed)
        {
            ReportGateClosed(folderId);
            return plaintextHash;
        }

        // Only ArgumentException is absorbed here; any other failure from Encode reaches the
        // caller.
        try
        {
            return KeyedContentHash.Encode(plaintextHash, key.AsSpan(), folderId!);
        }
        catch (ArgumentException)
        {
            // Not a SHA-256: the identity is sent unkeyed and reported.
            Telemetry.CaptureNotice(
                "An encrypted upload's content identity was not a SHA-256 and was " +
                "sent unkeyed.",
                "agent-sync",
                "keyed-content-hash-encode-refused");
            return plaintextHash;
        }
    }

    // Announced with the gate's actual cause. A folder with no id triggers nothing.
    private static void ReportGateClosed(string? folderId)
    {
        // A null or blank id never reaches the announcement map, so such folders are never
        // announced.
        var id = (folderId ?? string.Empty).Trim();
        if (id.Length == 0)
        {
            return;
        }

        // The cause is read once so the console line, the dedupe entry and the telemetry all carry
        // the same value.
        var cause = E2ePolicyState.KeyedGateClosedCause;
        if (!ShouldReportGateClosed(id, cause))
        {
            return;
        }

        Console.WriteLine(
            $"[sync][E2E] Encrypted folder {id} declares bare content hashes to the relay: " +
            $"keyed-identity gate closed cause={cause}");
        Telemetry.CaptureNotice(
            GateClosedNotice(id, cause),
            "agent-sync",
            "keyed-content-hash-gate-closed",
            cause);
    }

    // Announce once per folder, re-announcing only the step from the unknown
    // policy cause to a definite cause.
    internal static bool ShouldReportGateClosed(string folderId, string cause)
    {
        // The check and the update happen under one lock, so two threads cannot both announce the
        // same folder and cause.
        lock (ReportedGateClosedFolders)
        {
            if (ReportedGateClosedFolders.TryGetValue(folderId, out var announced))
            {
                // Example: "policy-unknown" and then "folder-not-e2e" announces twice. A third
                // cause, "device-without-e2e", stays silent. A definite cause followed by
                // "policy-unknown" also stays silent.
                if (!(announced == PolicyUnknownCause && cause != PolicyUnknownCause))
                {
                    return false;
                }
            }
            ReportedGateClosedFolders[folderId] = cause;
            return true;
        }
    }

    internal static string GateClosedNotice(string folderId, string cause)
    {
        // Unrecognised causes still produce a notice, quoting the raw cause.
        var reason = cause switch
        {
            "policy-unknown" => "the relay has not answered the folder's E2E policy yet",
            "folder-not-e2e" => "the relay's policy says the folder is not end-to-end encrypted",
            "device-without-e2e" => "a device on the folder does not support end-to-end encryption",
            "relay-without-keyed-capability" =>
                "the relay does not report the keyed-identity capability (relay older than migration 101)",
            "device-without-keyed-identity" =>
                "a device on the folder does not read keyed identities (an older desktop, an Android device, or a dormant device)",
            _ => $"cause {cause}",
        };
        return $"End-to-end encrypted folder {folderId} still declares bare content hashes to the relay: " +
               $"its keyed-identity gate is closed because {reason}. cause={cause}";
    }

    // Engine digest over current state: each hash is keyed before folding when
    // the gate is open. Gate closed: the plaintext digest. Gate open without a
    // key or folder id: no digest.
    public static FolderDigestResult? ComputeFolderDigest(IEnumerable<FolderManifestEntry> entries)
    {
        // The gate is read once, so the same value picks the digest path and decides whether the
        // key is read. A closed gate never reads the key.
        var folderKeyedAllowed = E2ePolicyState.KeyedContentHashAllowed;
        return ComputeFolderDigest(
            entries,
            folderKeyedAllowed,
            folderKeyedAllowed ? ResolveKey() : null,
            Volatile.Read(ref _folderId));
    }

    // Seam for tests that drive the gate directly.
    internal static FolderDigestResult? ComputeFolderDigest(
        IEnumerable<FolderManifestEntry> entries, bool keyedAllowed, FolderKey? key, string? folderId)
    {
        if (!keyedAllowed)
        {
            return FolderDigest.Compute(entries);
        }

        // With the gate open, a missing key or id yields no digest rather than the plaintext one.
        if (key is null || string.IsNullOrWhiteSpace(folderId))
        {
            return null;
        }

        // One encoder serves every hash in the digest and is disposed when the method returns.
        using var encoder = KeyedContentHash.CreateEncoder(key.AsSpan(), folderId);
        var digest = FolderDigest.Compute(
            entries,
            hash => encoder.TryEncode(hash, out var keyed) ? keyed : hash);
        // The prefix keeps keyed digests distinct from plaintext ones: digest "abc" becomes
        // "kd1:abc".
        return digest with { Digest = "kd1:" + digest.Digest };
    }

    // A plaintext hash may leave the device when no folder is configured, or
    // when the relay's known policy says the folder is not E2E.
    public static bool MayDisclosePlaintextHash
        => Volatile.Read(ref _folderId) is null || (E2ePolicyState.PolicyKnown && !E2ePolicyState.FolderEnabled);

    // Relay → plaintext: a keyed value decodes under the folder key; everything
    // else passes through. Use FromRelay(records) for batches so the key is
    // resolved once.
    public static string? FromRelay(string? relayValue)
    {
        // Checked before ResolveKey, so unkeyed values never cause a key read.
        if (!KeyedContentHash.IsKeyed(relayValue))
        {
            return relayValue;
        }

        return FromRelay(relayValue, ResolveKey(), Volatile.Read(ref _folderId));
    }

    // Seam for tests that supply the key directly.
    internal static string? FromRelay(string? relayValue, FolderKey? key, string? folderId)
    {
        if (!KeyedContentHash.IsKeyed(relayValue))
        {
            return relayValue;
        }

        // A blank folder id is treated like a missing key, because keyed values are bound to the
        // id.
        if (key is null || string.IsNullOrWhiteSpace(folderId))
        {
            // Exchange lets exactly one caller see 0, so the notice fires once per process.
            if (Interlocked.Exchange(ref _reportedNoKey, 1) == 0)
            {
                Telemetry.CaptureNotice(
                    "A keyed content identity arrived for a folder this device holds no key for. " +
                    "Those items are treated as unknown content until the folder key arrives.",
                    "folder-key-grant",
                    "keyed-content-hash-no-folder-key");
            }
            // No key source: pass the opaque token through unchanged.
            return relayValue;
        }

        if (KeyedContentHash.TryDecode(relayValue!, key.AsSpan(), folderId, out var decoded))
        {
            return decoded;
        }

        if (Interlocked.Exchange(ref _reportedUndecodable, 1) == 0)
        {
            Telemetry.CaptureNotice(
                "A keyed content identity from the relay did not authenticate under this folder's " +
                "key (wrong key, another folder's value, or a forged record). The item is treated " +
                "as unknown content and its download fails closed.",
                "agent-sync",
                "keyed-content-hash-undecodable");
        }

        // The still-keyed token is returned, so callers see a value that matches no local hash.
        return relayValue;
    }

    // A whole relay manifest record: only the keyed hashes decode; the row's
    // relative path (and everything else) passes through.
    public static ServerFileRecord FromRelay(ServerFileRecord record)
        => FromRelay(record, ResolveKeyIfNeeded(record.ContentHash, record.LogicalContentHash), Volatile.Read(ref _folderId));

    // Seam for tests that supply the key directly.
    internal static ServerFileRecord FromRelay(ServerFileRecord record, FolderKey? key, string? folderId)
    {
        // With no keyed hash, the same instance is returned and the key is never used.
        if (!KeyedContentHash.IsKeyed(record.ContentHash) && !KeyedContentHash.IsKeyed(record.LogicalContentHash))
        {
            return record;
        }

        return record with
        {
            ContentHash = FromRelay(record.ContentHash, key, folderId) ?? string.Empty,
            LogicalContentHash = FromRelay(record.LogicalContentHash, key, folderId),
        };
    }

    // A whole poll batch, decoded with the key resolved once.
    public static List<ServerFileRecord> FromRelay(IEnumerable<ServerFileRecord> records)
    {
        FolderKey? key = null;
        var resolved = false;
        var folderId = Volatile.Read(ref _folderId);
        var decoded = new List<ServerFileRecord>();
        foreach (var record in records)
        {
            // The key is read lazily and at most once, at the first keyed record. A batch with no
            // keyed records never reads it. Earlier records carry a null key, which their unkeyed
            // fast path ignores.
            if (!resolved)
            {
                if (KeyedContentHash.IsKeyed(record.ContentHash) || KeyedContentHash.IsKeyed(record.LogicalContentHash))
                {
                    key = ResolveKey();
                    resolved = true;
                }
            }

            decoded.Add(FromRelay(record, key, folderId));
        }

        return decoded;
    }

    public static BatchDownloadManifestEntry FromRelay(BatchDownloadManifestEntry entry)
        => KeyedContentHash.IsKeyed(entry.LogicalContentHash)
            ? entry with { LogicalContentHash = FromRelay(entry.LogicalContentHash) }
            : entry;

    public static RestageNeededEntry FromRelay(RestageNeededEntry entry)
        => KeyedContentHash.IsKeyed(entry.ContentHash)
            ? entry with { ContentHash = FromRelay(entry.ContentHash) }
            : entry;

    private static FolderKey? ResolveKeyIfNeeded(string? first, string? second)
        => KeyedContentHash.IsKeyed(first) || KeyedContentHash.IsKeyed(second) ? ResolveKey() : null;

    // True when this device currently resolves a folder key.
    internal static bool HasKeyForHistoryRecovery
        => ResolveKey() is not null;

    // Resolve the key: a fresh read wins; when the read yields nothing, the
    // last key that resolved this run is used.
    private static FolderKey? ResolveKey()
    {
        // A fresh read runs first so a changed handoff replaces the cached key.
        var fresh = ReadKey();
        if (fresh is not null)
        {
            Volatile.Write(ref _lastKey, fresh);
            return fresh;
        }

        // If the handoff cannot be read, the last key from this run is used. This is null until
        // one has resolved.
        return Volatile.Read(ref _lastKey);
    }

    private static FolderKey? ReadKey()
    {
        // The override wins over both the folder root and the environment variable.
        var provider = Volatile.Read(ref _keyProviderOverride);
        if (provider is not null)
        {
            return provider();
        }

        var folderRoot = Volatile.Read(ref _folderRoot);
        if (!string.IsNullOrWhiteSpace(folderRoot))
        {
            return FolderKeyHandoff.TryReadConfigured(folderRoot);
        }

        var path = Environment.GetEnvironmentVariable("VELLATOR_FOLDER_KEY_PATH");
        return string.IsNullOrWhiteSpace(path) ? null : FolderKeyHandoff.TryReadPath(path);
    }

    // The sync root containing an agent-local service directory, found by
    // walking up the ancestors of the file's directory to the first service
    // directory segment and returning that segment's parent.
    internal static string? SyncRootForServiceFile(string path)
    {
        // GetFullPath resolves relative and ".." segments before the walk. The innermost service
        // segment wins. The result is null when no ancestor is a service segment or that segment
        // has no parent.
        var canonicalDirectory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        var directory = new DirectoryInfo(canonicalDirectory);
        while (directory is not null
            && !VellaTor.Core.Paths.SyncPathSafety.IsServiceDirectorySegment(directory.Name))
        {
            directory = directory.Parent;
        }

        return directory?.Parent?.FullName;
    }

    internal static void ConfigureForTests(string? folderId, Func<FolderKey?> keyProvider)
    {
        Volatile.Write(ref _folderRoot, null);
        Volatile.Write(ref _folderId, folderId);
        Volatile.Write(ref _keyProviderOverride, keyProvider);
        Volatile.Write(ref _lastKey, null);
        Interlocked.Exchange(ref _reportedNoKey, 0);
        Interlocked.Exchange(ref _reportedUndecodable, 0);
        lock (ReportedGateClosedFolders)
        {
            ReportedGateClosedFolders.Clear();
        }
    }

    // folder id → the cause the last announcement carried (run-local).
    private static readonly Dictionary<string, string> ReportedGateClosedFolders =
        new(StringComparer.Ordinal);
}
