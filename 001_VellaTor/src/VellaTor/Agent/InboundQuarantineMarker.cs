/*
 * Decides which inbound synced items get an operating-system quarantine mark, then applies, checks
 * or removes that mark through a per-OS platform object. The For* and Should* helpers turn a
 * relative path and an uploader scope into an InboundQuarantineRequest, where null means no mark:
 * self uploads and passive leaves are skipped, but paths under a bundle directory still yield a
 * request. Mark* methods then call the platform: macOS sets an extended attribute through an open
 * descriptor, Windows hands a fixed payload to the caller's Zone.Identifier writer or rewrites the
 * stream, and other systems do nothing. Marks from MarkCandidateDescriptor, MarkCreatedDirectory,
 * MarkCandidateStream and MarkInstalledFile go through Attempt, which maps exceptions to Marked,
 * Unsupported or Failed and sends one telemetry notice per distinct failure. Remote renames follow
 * a fixed order: mark the source before the move, then remove that mark if the move fails or
 * refresh the stored fingerprint if it succeeds.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// The single, centralized policy boundary for marking inbound content as OS-quarantined.
///
/// Callers describe *what* was uploaded (how, by whom) and what relative path to mark at
/// installation time; every mark-versus-skip decision lives here.
/// </summary>
internal static class InboundQuarantineMarker
{
    /// <summary>
    /// Uploader scope compared ordinally, case included, in IsSelf; content uploaded with exactly
    /// this scope never gets a download request.
    /// </summary>
    internal const string SelfScope = "self";
    /// <summary>
    /// Extended attribute that macOS sets through a descriptor, that HasPathMark probes and that
    /// RemovePelverelPathMark may delete.
    /// </summary>
    internal const string MacAttributeName = "com.apple.quarantine";
    /// <summary>
    /// Appended to a full path to address the alternate data stream, e.g. C:\f\a.exe becomes
    /// C:\f\a.exe:Zone.Identifier.
    /// </summary>
    internal const string ZoneStreamSuffix = ":Zone.Identifier";
    /// <summary>
    /// Label passed to RootedInboundMutation.NotifyBeforeMutation just before a candidate's
    /// Zone.Identifier stream is written.
    /// </summary>
    internal const string ZoneIdentifierMutationPhase = "mark-candidate-zone-identifier";

    /// <summary>Digest-only refresh must not approximate hashing with a multi-GB whole-file read.</summary>
    internal const long MaxRefreshHashBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Resolved on every access: a test override for the current async flow wins, otherwise the
    /// platform chosen once for the running OS. Callers copy it into a local so the mechanism check
    /// and the later call use the same instance.
    /// </summary>
    internal static IInboundQuarantinePlatform Platform =>
        TestPlatform.Value ?? ProductionPlatform;

    /// <summary>
    /// Installs a platform and failure observer for the current async flow and returns a handle
    /// whose Dispose puts back the previous pair, so overrides can nest; AsyncLocal keeps parallel
    /// tests on other flows unaffected.
    /// </summary>
    internal static IDisposable UsePlatformForTesting(
        IInboundQuarantinePlatform platform,
        Action<string>? failureObserver = null)
    {
        var previousPlatform = TestPlatform.Value;
        var previousObserver = TestFailureObserver.Value;
        TestPlatform.Value = platform;
        TestFailureObserver.Value = failureObserver;
        return new Restore(() =>
        {
            TestPlatform.Value = previousPlatform;
            TestFailureObserver.Value = previousObserver;
        });
    }

    /// <summary>
    /// Leaves with these extensions are never file-marked; lookup ignores case and the key always
    /// comes from NormalizedExtension.
    /// </summary>
    private static readonly HashSet<string> PassiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".csv", ".tsv", ".json",
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".heic",
        ".mp3", ".wav", ".flac", ".ogg", ".m4a",
        ".mp4", ".mov", ".mkv", ".webm",
    };

    /// <summary>
    /// Directory suffixes that macOS treats as packages.
    /// </summary>
    private static readonly HashSet<string> BundleDirectoryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".app", ".bundle", ".workflow", ".pkg", ".mpkg", ".plugin",
        ".saver", ".prefpane", ".qlgenerator", ".mdimporter",
        ".kext", ".framework", ".appex", ".xpc", ".action", ".wdgt",
        ".osax", ".component",
    };

    /// <summary>
    /// Full, logical Zone.Identifier stream contents.
    /// </summary>
    internal static readonly byte[] ZoneIdentifierPayload =
        Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");

    /// <summary>
    /// Takes the last segment after either slash kind, trims trailing spaces and dots, and
    /// lower-cases its extension. Example: "dir\Setup.EXE. " gives leaf "Setup.EXE. ", trimmed
    /// "Setup.EXE", result ".exe". A name with no dot gives an empty string, which matches neither
    /// set.
    /// </summary>
    internal static string NormalizedExtension(string pathOrName)
    {
        var leaf = pathOrName.Replace('\\', '/');
        var slash = leaf.LastIndexOf('/');
        if (slash >= 0) leaf = leaf[(slash + 1)..];

        // NTFS ignores trailing spaces and dots.
        return Path.GetExtension(leaf.TrimEnd(' ', '.')).ToLowerInvariant();
    }

    internal static bool IsPassive(string pathOrName) =>
        PassiveExtensions.Contains(NormalizedExtension(pathOrName));

    internal static bool IsSelf(string uploadedByScope) =>
        string.Equals(uploadedByScope, SelfScope, StringComparison.Ordinal);

    /// <summary>
    /// Marks only when the uploader is not self and the leaf is not passive; unlike ForDownload it
    /// ignores bundle ancestors.
    /// </summary>
    internal static bool ShouldMarkDownload(string relativePath, string uploadedByScope) =>
        !IsSelf(uploadedByScope) && !IsPassive(relativePath);

    /// <summary>
    /// Short-circuit evaluation means sourceCarriedMark is invoked only for a non-passive
    /// destination with a self uploader; such a rename is marked just when its source already had a
    /// mark.
    /// </summary>
    internal static bool ShouldMarkRename(
        string destinationRelativePath, string uploadedByScope, Func<bool> sourceCarriedMark) =>
        !IsPassive(destinationRelativePath) &&
        (!IsSelf(uploadedByScope) || sourceCarriedMark());

    internal static bool IsBundleDirectoryName(string directoryName) =>
        BundleDirectoryExtensions.Contains(NormalizedExtension(directoryName));

    /// <summary>
    /// Splits on either slash kind, dropping empty segments from doubled or leading slashes. With
    /// includeLeaf false the last segment is skipped: "Foo.app/Contents/run" checks only Foo.app
    /// and Contents and returns true at Foo.app.
    /// </summary>
    internal static bool HasBundleDirectory(string relativePath, bool includeLeaf)
    {
        var parts = relativePath.Replace('\\', '/').Split(
            '/', StringSplitOptions.RemoveEmptyEntries);
        // For an empty path limit is -1 when the leaf is excluded, so the loop never runs and the
        // result is false.
        var limit = includeLeaf ? parts.Length : parts.Length - 1;
        for (var i = 0; i < limit; i++)
        {
            if (IsBundleDirectoryName(parts[i])) return true;
        }

        return false;
    }

    /// <summary>
    /// Inbound markability is fixed by the full path, not by whether the current leaf is
    /// passive.
    /// </summary>
    internal static InboundQuarantineRequest? ForDownload(
        string relativePath, string uploadedByScope)
    {
        if (IsSelf(uploadedByScope)) return null;

        // A non-passive leaf always gets a file mark. A passive leaf still yields a request with
        // MarkFile false when an ancestor is a bundle, e.g. "Foo.app/Contents/Info.json"; the
        // file-marking methods then skip it.
        var markFile = !IsPassive(relativePath);
        if (!markFile && !HasBundleDirectory(relativePath, includeLeaf: false)) return null;
        return new InboundQuarantineRequest(relativePath, markFile);
    }

    /// <summary>
    /// The leaf is included, so creating "Foo.app" itself qualifies, as does any directory below
    /// one. The request never asks for a file mark.
    /// </summary>
    internal static InboundQuarantineRequest? ForDirectoryCreation(
        string relativeDirectory, string uploadedByScope)
    {
        if (IsSelf(uploadedByScope) ||
            !HasBundleDirectory(relativeDirectory, includeLeaf: true)) return null;
        return new InboundQuarantineRequest(relativeDirectory, MarkFile: false);
    }

    internal static InboundQuarantineRequest? ForRenameTargetParent(
        string destinationRelativePath, string uploadedByScope)
    {
        var normalized = destinationRelativePath.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        // Uses the destination's parent; slash > 0 rules out a top-level name (-1) and a lone
        // leading slash (0). Example: "a/B.app/x" checks "a/B.app", while "x" returns null.
        return slash > 0
            ? ForDirectoryCreation(normalized[..slash], uploadedByScope)
            : null;
    }

    /// <summary>
    /// Copies the captured snapshot with OsQuarantine set to the ForDownload decision, null when no
    /// mark is due.
    /// </summary>
    internal static DownloadTargetSnapshot ForInboundItem(
        DownloadTargetSnapshot captured, string relativePath, string uploadedByScope) =>
        captured with { OsQuarantine = ForDownload(relativePath, uploadedByScope) };

    /// <summary>
    /// Keeps everything from the prefetched snapshot except OsQuarantine, which comes from the
    /// decorated one.
    /// </summary>
    internal static DownloadTargetSnapshot CarryInto(
        DownloadTargetSnapshot prefetched, DownloadTargetSnapshot decorated) =>
        prefetched with { OsQuarantine = decorated.OsQuarantine };

    /// <summary>
    /// Unix seconds as 8 lowercase hex digits, then an upper-case GUID. Example: 1700000000 becomes
    /// 6553f100. IsPelverelMacValue matches the third segment when removing a mark.
    /// </summary>
    internal static string MacAttributeValue(DateTimeOffset now, Guid eventId) =>
        $"0081;{now.ToUnixTimeSeconds():x8};Pelverel;{eventId.ToString("D").ToUpperInvariant()}";

    /// <summary>
    /// Built anew on each call, so each mark gets the current time and its own GUID.
    /// </summary>
    internal static byte[] NewMacAttributeValue() =>
        Encoding.UTF8.GetBytes(MacAttributeValue(DateTimeOffset.UtcNow, Guid.NewGuid()));

    /// <summary>
    /// Descriptor route: sets the attribute on the candidate's open handle. A null request, a
    /// request without MarkFile or a mechanism other than DescriptorAttribute returns NotRequested
    /// without touching the handle.
    /// </summary>
    internal static InboundQuarantineOutcome MarkCandidateDescriptor(
        InboundQuarantineRequest? request, SafeFileHandle candidate)
    {
        var platform = Platform;
        if (request is null || !request.MarkFile ||
            platform.Mechanism != InboundQuarantineMechanism.DescriptorAttribute)
        {
            return InboundQuarantineOutcome.NotRequested;
        }

        return Attempt(
            request.RelativePath,
            platform.Mechanism,
            () => platform.SetDescriptorAttribute(candidate, NewMacAttributeValue()));
    }

    /// <summary>
    /// Marks a just-created bundle directory through its already-leased descriptor.
    /// </summary>
    internal static InboundQuarantineOutcome MarkCreatedDirectory(
        InboundQuarantineRequest? request, string relativeDirectory, string directoryName,
        SafeFileHandle directory)
    {
        var platform = Platform;
        // MarkFile is not consulted; a non-null request, the descriptor mechanism and a bundle
        // name for this directory are required. Example: creating "Foo.app/Contents" has a request
        // through Foo.app but returns NotRequested because "Contents" is not a bundle name.
        if (request is null ||
            platform.Mechanism != InboundQuarantineMechanism.DescriptorAttribute ||
            !IsBundleDirectoryName(directoryName))
        {
            return InboundQuarantineOutcome.NotRequested;
        }

        return Attempt(relativeDirectory, platform.Mechanism,
            () => platform.SetDescriptorAttribute(
                directory, NewMacAttributeValue()));
    }

    /// <summary>
    /// Stream route for the ZoneIdentifierStream mechanism: the caller supplies the writer for the
    /// candidate's stream and the platform passes it ZoneIdentifierPayload.
    /// </summary>
    internal static InboundQuarantineOutcome MarkCandidateStream(
        InboundQuarantineRequest? request, Action<byte[]> writeCandidateStream)
    {
        var platform = Platform;
        if (request is null || !request.MarkFile ||
            platform.Mechanism != InboundQuarantineMechanism.ZoneIdentifierStream)
        {
            return InboundQuarantineOutcome.NotRequested;
        }

        // Reached only when a mark will really be attempted; it runs outside Attempt, so anything
        // it throws reaches the caller instead of becoming an outcome.
        RootedInboundMutation.NotifyBeforeMutation(ZoneIdentifierMutationPhase);

        return Attempt(request.RelativePath, platform.Mechanism,
            () => platform.WriteZoneIdentifier(writeCandidateStream, ZoneIdentifierPayload));
    }

    /// <summary>
    /// Marks the candidate stream, then runs the caller's seal.
    /// </summary>
    internal static async Task<TSealed> MarkThenSealAsync<TSealed>(
        InboundQuarantineRequest? request,
        Action<byte[]> writeCandidateStream,
        Func<Task<TSealed>> seal)
    {
        // The outcome is discarded and the seal runs after any outcome; the seal is skipped only
        // when an exception escapes MarkCandidateStream.
        MarkCandidateStream(request, writeCandidateStream);
        return await seal();
    }

    // -- Already-installed-file marking --

    /// <summary>True when the leaf already carries a quarantine mark.</summary>
    internal static bool HasMark(string folderRoot, string relativePath)
    {
        var platform = Platform;
        // With no mechanism the answer is false without touching the file system.
        if (platform.Mechanism == InboundQuarantineMechanism.None) return false;
        var full = FullPath(folderRoot, relativePath);
        try
        {
            return platform.HasPathMark(full);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or NotSupportedException
            or System.ComponentModel.Win32Exception)
        {
            return false; // unreadable -> attempt (and maybe skip) as if unmarked
        }
    }

    /// <summary>
    /// Marks one already-installed file: the macOS mechanism (com.apple.quarantine value with the
    /// Pelverel event id) on macOS, the Zone.Identifier stream mechanism on Windows.
    /// No-op when the mechanism is absent; an unsupported filesystem is logged and skipped.
    /// </summary>
    internal static InboundQuarantineOutcome MarkInstalledFile(string folderRoot, string relativePath)
    {
        var platform = Platform;
        // Both payloads are passed; the macOS platform uses only the attribute value and the
        // Windows platform only the zone payload.
        if (platform.Mechanism == InboundQuarantineMechanism.None) return InboundQuarantineOutcome.NotRequested;
        var full = FullPath(folderRoot, relativePath);
        return Attempt(
            relativePath,
            platform.Mechanism,
            () => platform.MarkPath(full, NewMacAttributeValue(), ZoneIdentifierPayload));
    }

    /// <summary>
    /// Runs before a remote rename's move, applying the passive and self rules to the destination
    /// name. An already marked source returns NotRequested, so a later failed move cannot strip a
    /// mark this code did not set.
    /// </summary>
    internal static InboundQuarantineOutcome MarkRemoteRenameSourceBeforeMove(
        string folderRoot,
        string sourceRelativePath,
        string destinationRelativePath,
        string uploadedByScope)
    {
        if (IsPassive(destinationRelativePath) || IsSelf(uploadedByScope))
            return InboundQuarantineOutcome.NotRequested;

        return HasMark(folderRoot, sourceRelativePath)
            ? InboundQuarantineOutcome.NotRequested
            : MarkInstalledFile(folderRoot, sourceRelativePath);
    }

    internal static void UnmarkRemoteRenameSourceAfterFailedMove(
        InboundQuarantineOutcome sourceMark, string folderRoot, string sourceRelativePath)
    {
        // Only a Marked result from MarkRemoteRenameSourceBeforeMove is undone; NotRequested,
        // Unsupported and Failed leave the file as it is.
        if (sourceMark != InboundQuarantineOutcome.Marked) return;

        var full = FullPath(folderRoot, sourceRelativePath);
        try
        {
            // macOS removes only a value carrying the Pelverel field; Windows deletes the whole
            // Zone.Identifier stream. Expected I/O errors below are logged and the mark stays.
            Platform.RemovePelverelPathMark(full);
            Console.WriteLine("[sync] quarantine mark removed after failed rename path=" + LogValue.Escape(sourceRelativePath));
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or NotSupportedException
            or System.ComponentModel.Win32Exception)
        {
            Console.WriteLine("[sync] quarantine mark kept after failed rename path=" + LogValue.Escape(sourceRelativePath) + " cause=" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Ordinal substring test for the third field from MacAttributeValue:
    /// "0081;6553f100;Pelverel;..." matches, a value without ";Pelverel;" does not.
    /// </summary>
    internal static bool IsPelverelMacValue(string value)
    {
        return value.Contains(";Pelverel;", StringComparison.Ordinal);
    }

    internal static void AfterRemoteRenameMove(
        InboundQuarantineOutcome sourceMark, string folderRoot, string destinationRelativePath,
        LocalStateStore stateStore, string expectedHash, CancellationToken token = default)
    {
        // Refreshes only when this code applied the mark during the rename, a store is given and a
        // digest is known; RefreshFingerprint's boolean result is dropped.
        if (sourceMark == InboundQuarantineOutcome.Marked &&
            stateStore is not null && !string.IsNullOrWhiteSpace(expectedHash))
            RefreshFingerprint(stateStore, folderRoot, destinationRelativePath, expectedHash, token);
    }

    /// <summary>
    /// After a mark changed the file's metadata, the recorded fingerprint is refreshed from the
    /// current on-disk file — but only if its bytes still hash to the already-committed digest.
    /// A user who saved different content wins: the digest stops matching and the old
    /// fingerprint is kept.
    /// </summary>
    internal static bool RefreshFingerprint(
        LocalStateStore stateStore, string folderRoot, string relativePath, string expectedHash,
        CancellationToken token = default)
    {
        try
        {
            var state = stateStore.Get(relativePath);
            // The stored record needs a size, a write time and the expected digest, compared
            // without case; otherwise nothing is refreshed.
            if (state?.SizeBytes is null || state.LastWriteTicks is null ||
                !string.Equals(state.LastSyncedHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                return false;
            var full = FullPath(folderRoot, relativePath);
            var current = new FileInfo(full);
            if (!current.Exists) return false;

            // Cheap guard before any whole-file read: the stat did not change since commit.
            if (ScanFingerprint.CheapMatch(state.SizeBytes, state.LastWriteTicks,
                    current.Length, current.LastWriteTimeUtc.Ticks))
                return true;

            // Files over 64 MiB (67,108,864 bytes) are not hashed and keep the old fingerprint.
            if (current.Length > MaxRefreshHashBytes)
            {
                Console.WriteLine("[sync] quarantine mark fingerprint kept path="
                    + LogValue.Escape(relativePath) + " cause=file-too-large");
                return false;
            }

            string digest;
            // ReadWrite and Delete sharing keep the hash from blocking other users of the file.
            // HashWithToken returns upper-case hex, which the case-insensitive comparison below
            // accepts.
            using (var hashStream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                digest = HashWithToken(hashStream, token);
            var after = new FileInfo(full);
            // The stat is read again after hashing and must equal the values from before the read,
            // so a write during hashing keeps the old fingerprint. Example: a 10-byte file that
            // grows to 12 mid-read fails the length check.
            if (!string.Equals(digest, expectedHash, StringComparison.OrdinalIgnoreCase) ||
                !after.Exists || after.Length != current.Length ||
                after.LastWriteTimeUtc.Ticks != current.LastWriteTimeUtc.Ticks)
            {
                Console.WriteLine("[sync] quarantine mark fingerprint kept path="
                    + LogValue.Escape(relativePath) + " cause=content-changed");
                return false;
            }

            // Records the size and write time taken before hashing, the record version read at the
            // start and a sample from ScanFingerprint; the store's answer becomes the result.
            return stateStore.TryBackfillSyncedFingerprint(
                relativePath, state.Version, expectedHash,
                current.Length, current.LastWriteTimeUtc.Ticks,
                ScanFingerprint.TryComputeSample(full, current.Length));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // Anything except out-of-memory and cancellation is logged by type name and yields
            // false; a cancellation from HashWithToken reaches the caller.
            Console.WriteLine("[sync] quarantine mark fingerprint kept path="
                + LogValue.Escape(relativePath) + " cause=" + ex.GetType().Name);
            return false;
        }
    }

    private static string HashWithToken(Stream stream, CancellationToken token)
    {
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // SHA-256 over 81,920-byte chunks, so memory stays fixed whatever the file size.
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checked after each read, so a cancelled token stops hashing within one chunk.
            token.ThrowIfCancellationRequested();
            incremental.AppendData(buffer, 0, read);
        }
        return Convert.ToHexString(incremental.GetHashAndReset());
    }

    /// <summary>
    /// HRESULT forms of the native errors listed for IsUnsupportedFileSystem, matched against
    /// IOException.HResult.
    /// </summary>
    private const int WindowsInvalidFunction = unchecked((int)0x80070001);
    private const int WindowsNotSupported = unchecked((int)0x80070032);
    private const int WindowsInvalidName = unchecked((int)0x8007007B);

    /// <summary>
    /// ERROR_INVALID_FUNCTION (1), ERROR_NOT_SUPPORTED (50) and ERROR_INVALID_NAME (123), as
    /// surfaced by a filesystem that cannot carry the mark. A mark that cannot be applied is
    /// "skipped", never broken.
    /// </summary>
    internal static bool IsUnsupportedFileSystem(Exception ex) => ex switch
    {
        NotSupportedException => true,
        System.ComponentModel.Win32Exception w => w.NativeErrorCode is 1 or 50 or 123,
        IOException io => io.HResult is WindowsInvalidFunction or WindowsNotSupported or WindowsInvalidName,
        _ => false,
    };

    /// <summary>
    /// Runs one mark and maps its result: success logs and gives Marked, an unsupported-filesystem
    /// error logs a skip and gives Unsupported. Any other error, except out-of-memory and
    /// UnsafeInboundMutationPathException, is logged, passed to the test observer and gives Failed.
    /// </summary>
    private static InboundQuarantineOutcome Attempt(
        string relativePath, InboundQuarantineMechanism mechanism, Action mark)
    {
        try
        {
            mark();
            Console.WriteLine($"[sync] quarantine mark applied path="
                + $"{LogValue.Escape(relativePath)} mechanism={mechanism}");
            return InboundQuarantineOutcome.Marked;
        }
        catch (Exception ex) when (IsUnsupportedFileSystem(ex))
        {
            Console.WriteLine($"[sync] quarantine mark skipped path="
                + $"{LogValue.Escape(relativePath)} mechanism={mechanism} "
                + "cause=unsupported-filesystem");
            return InboundQuarantineOutcome.Unsupported;
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException and not UnsafeInboundMutationPathException)
        {
            var cause = FailureCause(ex);
            Console.WriteLine($"[sync] quarantine mark could not be applied path="
                + $"{LogValue.Escape(relativePath)} mechanism={mechanism} cause={cause}");
            TestFailureObserver.Value?.Invoke(cause);
            // One notice per distinct cause per process: an unwritable folder must surface, but a
            // read-only round must not flood the dashboard with one Error card per file.
            if (NoticedFailures.TryAdd(mechanism + "/" + cause, 0))
            {
                // The key pairs mechanism and cause, e.g. "ZoneIdentifierStream/access-denied";
                // TryAdd succeeds for only one caller per key, so concurrent failures still send a
                // single notice.
                Telemetry.CaptureNotice(
                    "Inbound file could not receive its OS quarantine mark; it was kept "
                    + "unmarked. mechanism=" + mechanism + " cause=" + cause,
                    "agent-sync",
                    "agent-inbound-quarantine-mark-failed", mechanism.ToString(), cause);
            }
            return InboundQuarantineOutcome.Failed;
        }
    }

    /// <summary>
    /// Win32Exception keeps its native code; IOException keeps the low 16 bits of HResult, so
    /// 0x80070020 gives "io-32". A macOS Failure carries the errno as HResult, so errno 13 gives
    /// "io-13".
    /// </summary>
    private static string FailureCause(Exception ex) => ex switch
    {
        System.ComponentModel.Win32Exception w => "win32-" + w.NativeErrorCode,
        UnauthorizedAccessException => "access-denied",
        IOException io => "io-" + (io.HResult & 0xFFFF),
        _ => "unexpected",
    };

    /// <summary>
    /// Forward slashes in the stored relative path become the OS separator before joining;
    /// Path.Combine returns the second part alone when it is rooted.
    /// </summary>
    private static string FullPath(string folderRoot, string relativePath) =>
        Path.Combine(folderRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Chosen once by the static initializer. Systems other than macOS and Windows get the no-op
    /// platform, whose None mechanism makes each Mark* method return NotRequested.
    /// </summary>
    private static IInboundQuarantinePlatform CreateProductionPlatform()
    {
        if (OperatingSystem.IsMacOS()) return new MacQuarantinePlatform();
        if (OperatingSystem.IsWindows()) return new WindowsQuarantinePlatform();
        return new NoQuarantinePlatform();
    }

    /// <summary>
    /// Test overrides live per async flow, so one test's platform never leaks into another flow.
    /// </summary>
    private static readonly AsyncLocal<IInboundQuarantinePlatform?> TestPlatform = new();
    private static readonly AsyncLocal<Action<string>?> TestFailureObserver = new();
    private static readonly IInboundQuarantinePlatform ProductionPlatform =
        CreateProductionPlatform();
    /// <summary>
    /// Mechanism/cause keys already reported; entries are never removed during the process's
    /// lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> NoticedFailures = new();

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    /// <summary>
    /// Fallback with no mechanism: every operation does nothing and no path reports a mark.
    /// </summary>
    private sealed class NoQuarantinePlatform : IInboundQuarantinePlatform
    {
        public InboundQuarantineMechanism Mechanism => InboundQuarantineMechanism.None;

        public void SetDescriptorAttribute(SafeFileHandle candidate, byte[] value) { }

        public void WriteZoneIdentifier(Action<byte[]> writeCandidateStream, byte[] payload) { }

        public bool HasPathMark(string fullPath) => false;

        public void MarkPath(string fullPath, byte[] descriptorValue, byte[] zonePayload) { }

        public void RemovePelverelPathMark(string fullPath) { }
    }

    private sealed class MacQuarantinePlatform : IInboundQuarantinePlatform
    {
        private const int ErrorNoAttribute = 93;
        private const int ErrorNotSupported = 45;
        private const int OpenReadOnly = 0;
        private const int OpenNoFollow = 0x100;
        private const int OpenCloseOnExec = 0x1000000;

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags, int mode);

        [DllImport("libc", SetLastError = true)]
        private static extern int fsetxattr(int fd, string name, byte[] value, nuint size, uint position, int options);

        [DllImport("libc", EntryPoint = "fgetxattr", SetLastError = true)]
        private static extern nint GetXattrBuffer(int fd, string name, byte[] value, nuint size, uint position, int options);

        [DllImport("libc", SetLastError = true)]
        private static extern int fremovexattr(int fd, string name, int options);

        // Existence-only probe: a null buffer with size 0 reports the value length without
        // copying a byte.
        [DllImport("libc", EntryPoint = "fgetxattr", SetLastError = true)]
        private static extern nint GetXattr(int fd, string name, nint value, nuint size, uint position, int options);

        public InboundQuarantineMechanism Mechanism => InboundQuarantineMechanism.DescriptorAttribute;

        public void SetDescriptorAttribute(SafeFileHandle candidate, byte[] value)
        {
            var referenced = false;
            // AddRef pins the SafeHandle so its descriptor cannot be closed and reused while the
            // raw number is in use; release follows only if the AddRef took effect.
            candidate.DangerousAddRef(ref referenced);
            try
            {
                var result = fsetxattr(
                    candidate.DangerousGetHandle().ToInt32(), MacAttributeName,
                    value, (nuint)value.Length, 0, 0);
                // A nonzero result throws through Failure with the errno, which Attempt maps to
                // Unsupported or Failed.
                if (result != 0) throw Failure(Marshal.GetLastWin32Error());
            }
            finally
            {
                if (referenced) candidate.DangerousRelease();
            }
        }

        // The descriptor attribute is the only macOS mechanism.
        public void WriteZoneIdentifier(Action<byte[]> writeCandidateStream, byte[] payload)
        {
        }

        public bool HasPathMark(string fullPath)
        {
            // Opens the path without following a final symlink, then probes with a null buffer;
            // any non-negative length, zero included, counts as a mark.
            using var file = OpenNoFollowReadOnly(fullPath);
            var read = GetXattr(
                file.DangerousGetHandle().ToInt32(),
                MacAttributeName, nint.Zero, nuint.Zero, 0, 0);
            if (read >= 0) return true;
            var error = Marshal.GetLastWin32Error();
            // Only a missing attribute means unmarked; other errors throw, and HasMark turns the
            // expected kinds into false.
            if (error == ErrorNoAttribute) return false;
            throw Failure(error);
        }

        public void MarkPath(string fullPath, byte[] descriptorValue, byte[] zonePayload)
        {
            using var file = OpenNoFollowReadOnly(fullPath);
            SetDescriptorAttribute(file, descriptorValue);
        }

        public void RemovePelverelPathMark(string fullPath)
        {
            using var file = OpenNoFollowReadOnly(fullPath);
            var handle = file.DangerousGetHandle().ToInt32();
            // Reads the current value into a 256-byte buffer and removes the attribute only when
            // it carries the Pelverel field, so a quarantine value from other software is left in
            // place.
            var value = new byte[256];
            var read = GetXattrBuffer(handle, MacAttributeName, value, (nuint)value.Length, 0, 0);
            if (read < 0)
            {
                var error = Marshal.GetLastWin32Error();
                if (error == ErrorNoAttribute) return;
                throw Failure(error);
            }

            var current = Encoding.UTF8.GetString(value, 0, (int)read);
            if (!IsPelverelMacValue(current)) return;

            // A missing attribute at removal time, e.g. removed by someone else since the read, is
            // not an error.
            if (fremovexattr(handle, MacAttributeName, 0) != 0)
            {
                var error = Marshal.GetLastWin32Error();
                if (error != ErrorNoAttribute)
                    throw Failure(error);
            }
        }

        /// <summary>
        /// Read-only, no-follow, close-on-exec open; the SafeFileHandle owns the descriptor, so
        /// each caller's using block closes it.
        /// </summary>
        private static SafeFileHandle OpenNoFollowReadOnly(string fullPath)
        {
            var handle = open(
                fullPath, OpenReadOnly | OpenNoFollow | OpenCloseOnExec, 0);
            if (handle < 0) throw Failure(Marshal.GetLastWin32Error());
            return new SafeFileHandle(handle, ownsHandle: true);
        }

        /// <summary>
        /// ErrorNotSupported becomes NotSupportedException so IsUnsupportedFileSystem reports it as
        /// unsupported; any other errno becomes an IOException whose HResult is that errno.
        /// </summary>
        private static Exception Failure(int errno) => errno == ErrorNotSupported
            ? new NotSupportedException($"Extended attributes are not supported (errno={errno}).")
            : new IOException($"Extended attribute operation failed (errno={errno}).", errno);
    }

    private sealed class WindowsQuarantinePlatform : IInboundQuarantinePlatform
    {
        public InboundQuarantineMechanism Mechanism => InboundQuarantineMechanism.ZoneIdentifierStream;

        public void SetDescriptorAttribute(SafeFileHandle candidate, byte[] value) { }

        public void WriteZoneIdentifier(Action<byte[]> writeCandidateStream, byte[] payload)
        {
            // The candidate's writer performs the write; this platform only supplies the payload.
            writeCandidateStream(payload);
        }

        /// <summary>
        /// Opening the path's Zone.Identifier stream is the existence test; only
        /// FileNotFoundException means no mark, other errors reach HasMark.
        /// </summary>
        public bool HasPathMark(string fullPath)
        {
            string stream = fullPath + ZoneStreamSuffix;
            try
            {
                using var _ = new FileStream(
                    stream, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing stream content with the payload, and the flush
        /// forces it to disk before Attempt reports Marked.
        /// </summary>
        public void MarkPath(string fullPath, byte[] descriptorValue, byte[] zonePayload)
        {
            string stream = fullPath + ZoneStreamSuffix;
            using (var candidate = new FileStream(
                stream, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                candidate.Write(zonePayload);
                candidate.Flush(flushToDisk: true);
            }
        }

        /// <summary>
        /// Deletes the stream without reading it; File.Delete does not throw when it is absent.
        /// </summary>
        public void RemovePelverelPathMark(string fullPath)
        {
            File.Delete(fullPath + ZoneStreamSuffix);
        }
    }
}
