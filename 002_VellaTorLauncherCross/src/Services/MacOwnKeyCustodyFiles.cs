/*
 * Keeps a directory of small secret files on macOS or Linux by calling libc directly, and returns
 * null or a failure result on any other OS or architecture. Open and PrepareProfileRoot check
 * every ancestor for links, then record the directory's device, inode and owner. Each later read,
 * write or delete opens the directory by path into a pinned handle and touches files only relative
 * to that handle. Around each step it compares the pinned handle, a fresh open of the path, and
 * the file's metadata. Writes go through a `.pending` file that is renamed over the target and
 * synced. A per-thread scope lets nested reads share one pinned handle, and flock-based NamedLock
 * objects give exclusive named locks.
 */
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services;

using System.Runtime.InteropServices;

internal sealed class MacOwnKeyCustodyFiles
{
    /// <summary>
    /// Caps a single asset at 1 MiB. WriteAsset checks the UTF-8 byte count of the value against
    /// it, and ReadAsset checks the file length.
    /// </summary>
    internal const int MaximumBytes = 1048576;
    /// <summary>
    /// Upper bound of 8 MiB for the maximumBytes a caller may pass to ReadOwnedSnapshot; larger
    /// requests are Unavailable without touching the filesystem.
    /// </summary>
    internal const int MaximumSnapshotBytes = 8_388_608;
    /// <summary>
    /// Reference-counted holder of one pinned directory handle for the current thread. Scopes stack
    /// through previous, so a scope for another instance can sit above an outer one and restore it
    /// when disposed.
    /// </summary>
    private sealed class PinnedDirectoryScope : IDisposable
    {
        public readonly MacOwnKeyCustodyFiles Owner;
        public readonly SafeFileHandle Handle;
        /// <summary>
        /// Counts nested PinDirectory calls by the same owner. The handle stays open until the
        /// count returns to zero.
        /// </summary>
        public int Depth;
        private readonly PinnedDirectoryScope? previous;
        public PinnedDirectoryScope(MacOwnKeyCustodyFiles owner, SafeFileHandle handle, PinnedDirectoryScope? previous)
        {
            this.previous = previous;
            Owner = owner;
            Handle = handle;
            Depth = 1;
        }
        public void Dispose()
        {
            // Pinning twice and disposing once leaves Depth at 1 with the handle still open; only
            // the second Dispose reaches the cleanup below.
            if (--this.Depth > 0) return;
            try
            {
                // Pops the thread slot only when this scope is still on top, restoring the outer
                // scope. The handle is closed in either case.
                if (ReferenceEquals(t_pinnedScope, this)) t_pinnedScope = previous;
            }
            finally
            {
                Handle.Dispose();
            }
        }
    }
    /// <summary>
    /// Per-thread, so a pin on one thread never lets reads on another thread skip directory
    /// validation.
    /// </summary>
    [ThreadStatic]
    private static PinnedDirectoryScope? t_pinnedScope;
    /// <summary>
    /// Incremented by every OpenPinned call on this thread, which lets a caller count how many
    /// fresh directory opens an operation made.
    /// </summary>
    [ThreadStatic]
    private static long t_openPinnedCountForTests;

    private readonly string _directory;
    private readonly MacCustodyDirectoryIdentity _identity;
    private readonly bool _privateDirectory;
    /// <summary>
    /// The encoder emits no byte-order mark and throws on invalid bytes; ReadAsset turns the
    /// resulting DecoderFallbackException into Corrupt.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    private MacOwnKeyCustodyFiles(string directory, MacCustodyDirectoryIdentity identity, bool privateDirectory)
    {
        _directory = directory;
        _identity = identity;
        _privateDirectory = privateDirectory;
    }

    internal MacCustodyDirectoryIdentity Identity => _identity;
    internal string DirectoryPath => _directory;

    internal bool IsCurrent() => IsCurrent(null);

    /// <summary>
    /// Returns true only when a fresh OpenPinned passes every identity check. The optional callback
    /// runs inside Validate, between the check of the retained handle and the reopen of the path.
    /// </summary>
    internal bool IsCurrent(Action? afterRetainedMetadata)
    {
        try { using (OpenPinned(afterRetainedMetadata)) return true; }
        catch { return false; }
    }

    /// <summary>
    /// Creates any missing directories down to profile one level at a time with mkdirat, relative
    /// to a held handle of the nearest existing ancestor. It rechecks the path-to-handle identity
    /// before and after each step, and returns null instead of throwing on any failure.
    /// </summary>
    internal static MacOwnKeyCustodyFiles? PrepareProfileRoot(
        string profile,
        Action? afterParentPinned = null,
        Action? afterRootPinned = null)
    {
        SafeFileHandle? directory = null;
        try
        {
            if ((!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) ||
                RuntimeInformation.ProcessArchitecture is not (Architecture.X64 or Architecture.Arm64) ||
                !Path.IsPathFullyQualified(profile)) return null;
            profile = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(profile));
            // One validation scope covers the whole preparation; the hooks below explicitly
            // invalidate it.
            using var _ = MacProfileVolumeIdentity.BeginValidationScope();
            MacProfileVolumeIdentity.EnsureConfigured(profile);
            ValidateChain(profile);
            var missing = new Stack<string>();
            var cursor = profile;
            // Walks upward until an existing directory, recording missing names. For profile
            // /a/b/c/d with only /a/b present, the stack gets d then c, and popping creates c
            // before d. More than 16 missing levels, or a file where a directory belongs, returns
            // null.
            while (!Directory.Exists(cursor))
            {
                if (File.Exists(cursor) || missing.Count >= 16) return null;
                missing.Push(Path.GetFileName(cursor));
                cursor = Path.GetDirectoryName(cursor) ?? throw new IOException("The profile parent is unavailable.");
            }
            directory = Native.OpenDirectory(cursor);
            // The existing ancestor must be owned by the effective user and not group- or
            // other-writable, but need not be exactly 0700.
            RequireDirectory(Native.Identity(directory), false);
            var parentIdentity = Native.Identity(directory);
            var parent = new MacCustodyDirectoryIdentity(
                parentIdentity.Device,
                parentIdentity.Inode,
                parentIdentity.Owner);
            // The validation scope is invalidated only when a hook was actually supplied.
            afterParentPinned?.Invoke();
            if (afterParentPinned is not null) MacProfileVolumeIdentity.InvalidateValidationScope();
            // Reopening the ancestor by path must give the device, inode and owner captured from
            // the held handle, so a swapped path aborts before anything is created.
            if (Open(cursor, false, parent, false) is null) return null;
            while (missing.TryPop(out var name))
            {
                // Each popped name must be a single path component, so no separator or empty
                // segment can reach mkdirat.
                if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name)) return null;
                var directoryBeforeCreate = Native.Identity(directory);
                // Repeated before each creation, so the path still resolves to the directory the
                // handle pins at this moment.
                if (Open(
                    cursor,
                    false,
                    new MacCustodyDirectoryIdentity(
                        directoryBeforeCreate.Device,
                        directoryBeforeCreate.Inode,
                        directoryBeforeCreate.Owner),
                    false) is null) return null;
                // The name must not exist yet; any existing entry, even one created by someone
                // else since the walk, aborts with null.
                using (var existing = Native.OpenAsset(directory, name, out var missingAsset))
                    if (!missingAsset) return null;
                // The new directory is requested as 0700 relative to the held handle, and the
                // parent is fsynced so the new entry is durable before it is used.
                if (Native.MakeDirectoryAt(directory.DangerousGetHandle().ToInt32(), name, 0b111_000_000) != 0 ||
                    Native.Sync(directory.DangerousGetHandle().ToInt32()) != 0) return null;
                // The child is opened via openat on the same parent handle and must be an owned
                // directory with exactly 0700 permission bits.
                var child = Native.OpenAsset(directory, name, out var childMissing);
                if (childMissing || child is null) return null;
                // The child handle is disposed here on failure, because the finally block only
                // disposes whatever directory currently holds.
                try { RequireDirectory(Native.Identity(child), true); }
                catch { child.Dispose(); throw; }
                // Moves ownership down a level: the parent handle is closed and the child becomes
                // the pinned directory for the next iteration and the final check.
                directory.Dispose();
                directory = child;
                cursor = Path.Combine(cursor, name);
                var childIdentity = Native.Identity(directory);
                if (Open(
                    cursor,
                    false,
                    new MacCustodyDirectoryIdentity(
                        childIdentity.Device,
                        childIdentity.Inode,
                        childIdentity.Owner),
                    false) is null) return null;
            }
            // After all creations the path built up from cursor must equal the normalized profile
            // exactly, with an ordinal comparison.
            if (!string.Equals(cursor, profile, StringComparison.Ordinal)) return null;
            var metadata = Native.Identity(directory);
            RequireDirectory(metadata, false);
            var root = new MacCustodyDirectoryIdentity(metadata.Device, metadata.Inode, metadata.Owner);
            afterRootPinned?.Invoke();
            if (afterRootPinned is not null) MacProfileVolumeIdentity.InvalidateValidationScope();
            // The resulting instance treats the profile root as non-private (permissions need not
            // be exactly 0700) and must match the root identity captured just above.
            return Open(profile, false, root, false);
        }
        catch { return null; }
        finally { directory?.Dispose(); }
    }

    /// <summary>
    /// Returns the top-level entry names, or null. maximum must be 1 to 4096, and one extra entry
    /// is taken so an overflow is detectable: with the default 256, a directory holding 257 entries
    /// returns null.
    /// </summary>
    internal string[]? ListEntries(int maximum = 256)
    {
        try
        {
            if (maximum <= 0 || maximum > 4096) return null;
            using var directory = OpenPinned();
            var entries = Directory.EnumerateFileSystemEntries(_directory, "*", SearchOption.TopDirectoryOnly)
                .Take(maximum + 1).Select(path => Path.GetFileName(path) ?? "").ToArray();
            // The enumeration goes by path, so the pinned directory is revalidated afterwards to
            // confirm the path still named it throughout.
            Validate(directory);
            return entries.Length <= maximum && entries.All(name => name.Length > 0) ? entries : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads a file by its literal name, without hashing. SafeCarrierName limits the names allowed,
    /// and any other name is Unavailable.
    /// </summary>
    internal SecureStoreRead<string> ReadCarrier(string name)
    {
        return SafeCarrierName(name)
            ? ReadAsset(name)
            : SecureStoreRead<string>.Unavailable();
    }

    internal bool WriteCarrier(string name, string value)
    {
        return SafeCarrierName(name) && WriteAsset(name, value);
    }

    /// <summary>
    /// Deletes a carrier only when its UTF-8 content digest equals expectedSha256. An already
    /// missing file counts as success.
    /// </summary>
    internal bool DeleteCarrier(string name, string expectedSha256)
    {
        if (!SafeCarrierName(name)) return false;
        try
        {
            using var directory = OpenPinned();
            using var file = Native.OpenAsset(directory, name, out var missing);
            if (missing)
            {
                Validate(directory);
                return true;
            }
            var initial = Native.Identity(file!);
            RequireAsset(initial);
            var read = ReadAsset(name);
            if (read.State != SecureStoreState.Found ||
                MacOwnKeyActivation.Digest(read.Value!) != expectedSha256) return false;
            // Reopens the name to confirm it still refers to the inode checked before the content
            // read, so the unlink removes the file whose digest matched.
            using var reopened = Native.OpenAsset(directory, name, out var reopenedMissing);
            if (reopenedMissing || Native.Identity(reopened!) != initial) return false;
            Validate(directory);
            var parent = directory.DangerousGetHandle().ToInt32();
            // Unlinks relative to the pinned handle, then fsyncs the directory so the removal is
            // durable.
            if (Native.UnlinkAt(parent, name, 0) != 0 || Native.Sync(parent) != 0) return false;
            Validate(directory);
            // Success requires the name to read as NotFound afterwards.
            return ReadAsset(name).State == SecureStoreState.NotFound;
        }
        catch { return false; }
    }

    internal static string LogicalAssetName(string name) => FileName(name);

    /// <summary>
    /// Accepts only a single path component of one of these forms: 64 hex digits plus ".secret" (71
    /// chars), 64 hex digits plus ".key" (68 chars), an interrupted-write name, or a 32-digit "N"
    /// GUID plus ".pending" (40 chars), which is the form WriteAsset uses for its temporary files.
    /// </summary>
    private static bool SafeCarrierName(string name)
    {
        return string.Equals(name, Path.GetFileName(name), StringComparison.Ordinal) &&
            ((name.Length == 71 && name.EndsWith(".secret", StringComparison.Ordinal) &&
                name[..64].All(Uri.IsHexDigit)) ||
            (name.Length == 68 && name.EndsWith(".key", StringComparison.Ordinal) &&
                name[..64].All(Uri.IsHexDigit)) ||
                IsInterruptedWriteName(name) ||
            (name.Length == 40 && name.EndsWith(".pending", StringComparison.Ordinal) &&
             Guid.TryParseExact(name[..32], "N", out _)));
    }

    /// <summary>
    /// Matches "." + logical name + ".tmp-" + a 32-digit "N" GUID. For a 71-char ".secret" logical
    /// name, the marker sits at index 72 and name[1..72] yields those 71 chars. A marker at index 1
    /// or lower means an empty logical name and is rejected.
    /// </summary>
    internal static bool IsInterruptedWriteName(string name)
    {
        var marker = name.LastIndexOf(".tmp-", StringComparison.Ordinal);
        if (!name.StartsWith(".", StringComparison.Ordinal) || marker <= 1 ||
            !Guid.TryParseExact(name[(marker + 5)..], "N", out _)) return false;
        var logicalName = name[1..marker];
        return (logicalName.Length == 71 && logicalName.EndsWith(".secret", StringComparison.Ordinal) &&
            logicalName[..64].All(Uri.IsHexDigit)) ||
            (logicalName.Length == 68 && logicalName.EndsWith(".key", StringComparison.Ordinal) &&
             logicalName[..64].All(Uri.IsHexDigit));
    }

    /// <summary>
    /// Reads a whole file at an arbitrary absolute path, up to maximumBytes, for the effective
    /// user. It pins the parent and file and confirms both identities again after reading.
    /// Cancellation is rethrown; every other failure is Unavailable, and the buffer is zeroed
    /// unless it is returned.
    /// </summary>
    internal static SecureStoreRead<byte[]> ReadOwnedSnapshot(
        string path,
        int maximumBytes,
        CancellationToken cancellationToken,
        Action? afterPinnedRead = null,
        Action? afterLengthCaptured = null)
    {
        byte[]? value = null;
        var success = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) ||
                RuntimeInformation.ProcessArchitecture is not (Architecture.X64 or Architecture.Arm64) ||
                !Path.IsPathFullyQualified(path) || maximumBytes <= 0 ||
                maximumBytes > MaximumSnapshotBytes) return SecureStoreRead<byte[]>.Unavailable();
            path = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(path));
            var parent = Path.GetDirectoryName(path)!;
            ValidateChain(parent);
            using var directory = Native.OpenDirectory(parent);
            var parentMetadata = Native.Identity(directory);
            // The parent only has to be an owned directory; its permission bits are not checked
            // here.
            if (parentMetadata.Owner != Native.EffectiveUser() || (parentMetadata.Mode & 0xF000) != 0x4000)
                return SecureStoreRead<byte[]>.Unavailable();
            using var fileHandle = Native.OpenAsset(directory, Path.GetFileName(path), out var missing);
            if (missing) return SecureStoreRead<byte[]>.NotFound();
            var pinned = Native.Identity(fileHandle!);
            // The file must be owned, a regular file, and have exactly one hard link.
            if (pinned.Owner != Native.EffectiveUser() || pinned.Links != 1 ||
                (pinned.Mode & 0xF000) != 0x8000)
                return SecureStoreRead<byte[]>.Unavailable();
            using var stream = new FileStream(fileHandle!, FileAccess.Read, 65536);
            var length = stream.Length;
            // An empty file is Unavailable rather than NotFound.
            if (length <= 0 || length > maximumBytes) return SecureStoreRead<byte[]>.Unavailable();
            afterLengthCaptured?.Invoke();
            // The checked cast cannot overflow, since length is at most maximumBytes, itself at
            // most 8 MiB.
            value = new byte[checked((int)length)];
            var total = 0;
            // Reads in chunks of at most 64 KiB with a cancellation check before each. For a
            // 200,000-byte file with full reads, that is 65,536 three times and then 3,392.
            while (total < value.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = stream.Read(value, total, Math.Min(65536, value.Length - total));
                // Zero bytes before the captured length means the file shrank, which makes the
                // read Unavailable.
                if (read == 0) return SecureStoreRead<byte[]>.Unavailable();
                total += read;
            }
            // An extra byte means the file grew. The record comparison also catches changes in
            // link count or mode on the pinned handle.
            if (stream.ReadByte() != -1 || Native.Identity(fileHandle!) != pinned)
                return SecureStoreRead<byte[]>.Unavailable();
            afterPinnedRead?.Invoke();
            // The name is opened again so the path must still resolve to the inode that was read.
            using var current = Native.OpenAsset(directory, Path.GetFileName(path), out var currentMissing);
            if (currentMissing || Native.Identity(current!) != pinned)
                return SecureStoreRead<byte[]>.Unavailable();
            // The ancestor chain and the parent's device, inode and owner are checked again, so a
            // parent swapped during the read is rejected.
            ValidateChain(parent);
            using var reopenedParent = Native.OpenDirectory(parent);
            var reopenedMetadata = Native.Identity(reopenedParent);
            if (new MacCustodyDirectoryIdentity(
                    reopenedMetadata.Device,
                    reopenedMetadata.Inode,
                    reopenedMetadata.Owner) !=
                new MacCustodyDirectoryIdentity(
                    parentMetadata.Device,
                    parentMetadata.Inode,
                    parentMetadata.Owner))
                return SecureStoreRead<byte[]>.Unavailable();
            cancellationToken.ThrowIfCancellationRequested();
            // Marks success so the finally block leaves the returned buffer intact.
            success = true;
            return SecureStoreRead<byte[]>.Found(value);
        }
        catch (OperationCanceledException) { throw; }
        catch { return SecureStoreRead<byte[]>.Unavailable(); }
        finally { if (!success && value is not null) CryptographicOperations.ZeroMemory(value); }
    }

    /// <summary>
    /// Builds an instance for an existing directory, or returns null on any failure. By default the
    /// directory must be exactly 0700, and when expected is given it must match the opened device,
    /// inode and owner.
    /// </summary>
    internal static MacOwnKeyCustodyFiles? Open(
        string directory,
        bool prepare = false,
        MacCustodyDirectoryIdentity? expected = null,
        bool privateDirectory = true)
    {
        try
        {
            if ((!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) ||
                RuntimeInformation.ProcessArchitecture is not (Architecture.X64 or Architecture.Arm64) ||
                !Path.IsPathFullyQualified(directory)) return null;
            using var _ = MacProfileVolumeIdentity.BeginValidationScope();
            directory = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(directory));
            // When prepare is set, the directory is first prepared by
            // OwnerOnlyFileContactSecretStore; if that fails, the result is null.
            if (prepare && !OwnerOnlyFileContactSecretStore.TryPrepareDirectory(directory)) return null;
            ValidateChain(directory);
            using var handle = Native.OpenDirectory(directory);
            var metadata = Native.Identity(handle);
            RequireDirectory(metadata, privateDirectory);
            var opened = new MacCustodyDirectoryIdentity(metadata.Device, metadata.Inode, metadata.Owner);
            if (expected is not null && expected != opened) return null;
            var value = new MacOwnKeyCustodyFiles(directory, opened, privateDirectory);
            // Validate reopens the path and compares it with the handle, so the returned instance
            // starts from a path and handle that agree.
            value.Validate(handle);
            return value;
        }
        catch { return null; }
    }

    internal static long ThreadOpenPinnedCountForTests => t_openPinnedCountForTests;

    /// <summary>
    /// Reuses the thread's top scope when it belongs to this instance, raising its depth. Otherwise
    /// it opens and validates a new handle and pushes it. Scopes must be disposed in reverse order
    /// to keep the stack consistent.
    /// </summary>
    internal IDisposable PinDirectory()
    {
        var scope = t_pinnedScope;
        if (scope is not null && ReferenceEquals(scope.Owner, this))
        {
            scope.Depth++;
            return scope;
        }
        var handle = OpenPinned();
        return t_pinnedScope = new PinnedDirectoryScope(this, handle, t_pinnedScope);
    }

    /// <summary>
    /// Logical names are mapped through FileName, so an invalid name becomes Unavailable instead of
    /// throwing.
    /// </summary>
    internal SecureStoreRead<string> Read(string name)
    {
        try
        {
            return ReadAsset(FileName(name));
        }
        catch
        {
            return SecureStoreRead<string>.Unavailable();
        }
    }

    /// <summary>
    /// Reads one asset as UTF-8. When this instance is pinned on the current thread, it reuses that
    /// handle and skips the directory revalidation. Otherwise it opens its own pinned handle,
    /// validates it, and closes it in the finally block.
    /// </summary>
    private SecureStoreRead<string> ReadAsset(
        string fileName,
        bool readableMetadata = false)
    {
        byte[]? raw = null;
        SafeFileHandle? pinnedOwner = null;
        try
        {
            using var validation = MacProfileVolumeIdentity.BeginValidationScope();
            var existing = t_pinnedScope;
            var pinned = existing is not null && ReferenceEquals(existing.Owner, this)
                ? existing.Handle : null;
            var directory = pinned ?? (pinnedOwner = OpenPinned());
            using var file = Native.OpenAsset(directory, fileName, out var missing);
            if (missing)
            {
                if (pinned is null) Validate(directory);
                return SecureStoreRead<string>.NotFound();
            }
            var metadata = Native.Identity(file!);
            RequireAsset(metadata, readableMetadata);
            using var stream = new FileStream(file!, FileAccess.Read, 4096);
            var length = stream.Length;
            // A length of zero or over 1 MiB is Corrupt, not Unavailable.
            if (length <= 0 || length > MaximumBytes) return SecureStoreRead<string>.Corrupt();
            raw = new byte[(int)length];
            stream.ReadExactly(raw);
            // A byte past the captured length means the file grew during the read.
            if (stream.ReadByte() != -1) return SecureStoreRead<string>.Unavailable();
            var value = Utf8.GetString(raw);
            // The file's metadata is checked again after decoding, and the name must still open to
            // identical metadata, so a rename or chmod during the read is rejected.
            RequireAsset(Native.Identity(file!), readableMetadata);
            using var reopened = Native.OpenAsset(directory, fileName, out var reopenedMissing);
            if (reopenedMissing || Native.Identity(reopened!) != metadata || Native.Identity(file!) != metadata)
                return SecureStoreRead<string>.Unavailable();
            if (pinned is null) Validate(directory);
            return SecureStoreRead<string>.Found(value);
        }
        catch (DecoderFallbackException) { return SecureStoreRead<string>.Corrupt(); }
        catch { return SecureStoreRead<string>.Unavailable(); }
        finally
        {
            pinnedOwner?.Dispose();
            // Only the byte buffer is zeroed; the decoded string is returned as is.
            if (raw is not null) CryptographicOperations.ZeroMemory(raw);
        }
    }

    internal bool Write(string name, string value)
    {
        try
        {
            return WriteAsset(FileName(name), value);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Path.GetFileName keeps only the last component of the constant, which has the 64-hex
    /// ".secret" form.
    /// </summary>
    internal bool WriteFence(string value)
    {
        return WriteAsset(Path.GetFileName("mac-own-key-custody-v1/fed1f7d0ac377c6538440a9a36bf1212543b2d501970125e9b31e2c87fc5ade7.secret"), value);
    }

    /// <summary>Reads the fence file WriteFence writes.</summary>
    internal SecureStoreRead<string> ReadFence()
    {
        // Goes through ReadCarrier, so the name also passes SafeCarrierName.
        return ReadCarrier(Path.GetFileName("mac-own-key-custody-v1/fed1f7d0ac377c6538440a9a36bf1212543b2d501970125e9b31e2c87fc5ade7.secret"));
    }

    /// <summary>
    /// The session file uses the relaxed asset rule: an owned, single-link regular file that is not
    /// group- or other-writable, instead of exactly 0600.
    /// </summary>
    internal SecureStoreRead<string> ReadReplacementSession()
    {
        return ReadAsset("account-session.json", readableMetadata: true);
    }

    internal bool WriteReplacementSession(string value)
    {
        return WriteAsset("account-session.json", value, readableMetadata: true);
    }

    /// <summary>
    /// Replaces an asset by writing an exclusive `.pending` file in the pinned directory, syncing
    /// it, renaming it over the target, and syncing the directory. It then rereads the target and
    /// requires the same text. Blank values, values over 1 MiB, and an existing target that fails
    /// the asset rule are refused.
    /// </summary>
    private bool WriteAsset(
        string fileName,
        string value,
        bool readableMetadata = false)
    {
        byte[]? raw = null;
        SafeFileHandle? directory = null;
        string? temporary = null;
        try
        {
            if (string.IsNullOrWhiteSpace(value) || Utf8.GetByteCount(value) > MaximumBytes)
                return false;
            directory = OpenPinned();
            using (var existingFile = Native.OpenAsset(directory, fileName, out var existingMissing))
                if (!existingMissing) RequireAsset(Native.Identity(existingFile!), readableMetadata);
            // Writing stops when reading the current target reports IsFailure, so it proceeds only
            // from a state ReadAsset accepts.
            if (ReadAsset(fileName, readableMetadata).IsFailure) return false;
            // Gives 32 hex digits plus ".pending", which is the 40-char form SafeCarrierName
            // accepts.
            temporary = Guid.NewGuid().ToString("N") + ".pending";
            raw = Utf8.GetBytes(value);
            using (var temp = Native.CreateAsset(directory, temporary))
            {
                // fchmod sets exactly 0600 on the open descriptor, because the mode given at
                // creation is reduced by the process umask. RequireAsset then demands 0600.
                if (Native.SetMode(temp.DangerousGetHandle().ToInt32(), 0b110_000_000) != 0)
                    throw new IOException("Custody temporary permissions could not be established.");
                RequireAsset(Native.Identity(temp));
                using var stream = new FileStream(temp, FileAccess.Write, 4096);
                stream.Write(raw);
                // Flush(true) forces the data to disk before the rename makes it visible under the
                // real name.
                stream.Flush(true);
            }
            Validate(directory);
            var parent = directory.DangerousGetHandle().ToInt32();
            if (Native.RenameAt(parent, temporary, parent, fileName) != 0 || Native.Sync(parent) != 0) return false;
            // After the rename the temporary name no longer exists, so clearing it stops the
            // finally block from unlinking anything.
            temporary = null;
            Validate(directory);
            // The new file is 0600, so this reread's strict default check holds for session files
            // too.
            var reopened = ReadAsset(fileName);
            return reopened.State == SecureStoreState.Found && reopened.Value == value;
        }
        catch { return false; }
        finally
        {
            if (raw is not null) CryptographicOperations.ZeroMemory(raw);
            if (directory is not null)
            {
                // On any failure before the rename, the leftover temporary file is unlinked
                // relative to the same pinned handle.
                if (temporary is not null)
                    Native.UnlinkAt(directory.DangerousGetHandle().ToInt32(), temporary, 0);
                directory.Dispose();
            }
        }
    }

    /// <summary>
    /// Removes the asset for a logical name. A missing file still syncs the directory and counts as
    /// success once Read reports NotFound.
    /// </summary>
    internal bool Delete(string name)
    {
        try
        {
            var fileName = FileName(name);
            using var directory = OpenPinned();
            using var file = Native.OpenAsset(directory, fileName, out var missing);
            if (!missing) RequireAsset(Native.Identity(file!));
            Validate(directory);
            if (!missing && Native.UnlinkAt(directory.DangerousGetHandle().ToInt32(), fileName, 0) != 0) return false;
            if (Native.Sync(directory.DangerousGetHandle().ToInt32()) != 0) return false;
            Validate(directory);
            return Read(name).State == SecureStoreState.NotFound;
        }
        catch { return false; }
    }

    internal IDisposable RetainExclusive(string name) => RetainNamedExclusive(_directory, FileName(name), true);
    internal static IDisposable RetainAgentLock(string directory) => RetainNamedExclusive(directory, "agent.lock", false);
    internal static IDisposable RetainReplacementAuthLock(string profile) => RetainNamedExclusive(profile, "auth-refresh.lock", false);
    /// <summary>
    /// Takes an exclusive, non-blocking flock on a lock file named name in directoryPath, creating
    /// the file with 0600 if absent. The returned NamedLock keeps the directory and file handles
    /// open, and the lock lasts until it is disposed.
    /// </summary>
    private static IDisposable RetainNamedExclusive(string directoryPath, string name, bool privateDirectory)
    {
        if ((!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) ||
            RuntimeInformation.ProcessArchitecture is not (Architecture.X64 or Architecture.Arm64))
            throw new PlatformNotSupportedException();
        directoryPath = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(directoryPath));
        ValidateChain(directoryPath);
        var directory = Native.OpenDirectory(directoryPath);
        SafeFileHandle? file = null;
        try
        {
            var identity = Native.Identity(directory);
            // A private directory must be exactly 0700. Otherwise the directory only has to be
            // owned and not group- or other-writable.
            if (privateDirectory) RequireDirectory(identity);
            else if (identity.Owner != Native.EffectiveUser() || (identity.Mode & 0xF000) != 0x4000 ||
                (identity.Mode & 0b010_010) != 0) throw new IOException("The agent lock directory is unsafe.");
            file = Native.OpenAsset(directory, name, out var missing);
            if (missing)
            {
                // The create is exclusive, so if another process creates the name in between, this
                // throws instead of opening that file.
                file = Native.CreateAsset(directory, name);
                if (Native.SetMode(file.DangerousGetHandle().ToInt32(), 0b110_000_000) != 0 ||
                    Native.Sync(directory.DangerousGetHandle().ToInt32()) != 0) throw new IOException("The agent lock reservation is unavailable.");
            }
            var file2 = Native.Identity(file!);
            if (file2.Owner != Native.EffectiveUser() || file2.Links != 1 || (file2.Mode & 0xF000) != 0x8000 ||
                (file2.Mode & 0b010_010) != 0) throw new IOException("The lock is not an owned single-link regular file.");
            // Because the lock is non-blocking, a lock held elsewhere fails at once with an
            // IOException rather than waiting.
            if (Native.Flock(file!.DangerousGetHandle().ToInt32(), Native.ExclusiveNonblockingLock) != 0)
                throw new IOException("Another process holds the retained lock.");
            var retained = new NamedLock(
                directoryPath,
                name,
                directory,
                file,
                identity,
                file2);
            retained.Validate();
            return retained;
        }
        catch { file?.Dispose(); directory.Dispose(); throw; }
    }

    /// <summary>
    /// Accepts only a NamedLock produced by this class and reruns its identity checks; any other
    /// IDisposable throws InvalidDataException.
    /// </summary>
    internal static void ValidateRetainedLock(IDisposable retained)
    {
        if (retained is not NamedLock value)
            throw new InvalidDataException("The lock reservation is not owned.");
        value.Validate();
    }

    /// <summary>
    /// Holds a flock together with the identities captured when it was taken, so a caller can later
    /// confirm the lock still guards the same path.
    /// </summary>
    private sealed class NamedLock : IDisposable
    {
        private readonly string _path;
        private readonly string _name;
        private readonly SafeFileHandle _directory;
        private readonly SafeFileHandle _file;
        private readonly Native.Metadata _directoryIdentity;
        private readonly Native.Metadata _fileIdentity;
        public NamedLock(
            string path,
            string name,
            SafeFileHandle directory,
            SafeFileHandle file,
            Native.Metadata directoryIdentity,
            Native.Metadata assetIdentity)
        {
            _path = path;
            _name = name;
            _directory = directory;
            _file = file;
            _directoryIdentity = directoryIdentity;
            _fileIdentity = assetIdentity;
        }

        /// <summary>
        /// Requires the ancestor chain to be link-free, the path to reopen to the same directory
        /// (mode included), and the held directory handle to be unchanged. It also requires the
        /// held file and the name's current target to match the captured file identity.
        /// </summary>
        internal void Validate()
        {
            static bool SameDirectory(Native.Metadata current, Native.Metadata expected) =>
                current.Device == expected.Device && current.Inode == expected.Inode &&
                current.Owner == expected.Owner && current.Mode == expected.Mode;
            ValidateChain(_path);
            using var reopened = Native.OpenDirectory(_path);
            using var current = Native.OpenAsset(_directory, _name, out var missing);
            if (missing || !SameDirectory(Native.Identity(reopened), _directoryIdentity) ||
                !SameDirectory(Native.Identity(_directory), _directoryIdentity) ||
                Native.Identity(_file) != _fileIdentity || Native.Identity(current!) != _fileIdentity)
                throw new IOException("The retained lock path or inode changed.");
        }

        /// <summary>
        /// Closing the file descriptor releases the flock.
        /// </summary>
        public void Dispose()
        {
            _file.Dispose();
            _directory.Dispose();
        }
    }

    /// <summary>
    /// Opens the directory by path after checking its chain, then validates it against the recorded
    /// identity. On failure the handle is disposed before rethrowing, so the caller only ever owns
    /// a validated handle.
    /// </summary>
    private SafeFileHandle OpenPinned(Action? afterRetainedMetadata = null)
    {
        t_openPinnedCountForTests++;
        ValidateChain(_directory);
        var handle = Native.OpenDirectory(_directory);
        try { Validate(handle, afterRetainedMetadata); return handle; }
        catch { handle.Dispose(); throw; }
    }

    /// <summary>
    /// First compares the retained handle with the identity recorded at open, then checks the
    /// chain. It then reopens the path and requires the same device, inode, owner and mode as the
    /// retained handle. Together these catch the directory being changed or the path pointing
    /// elsewhere.
    /// </summary>
    private void Validate(SafeFileHandle retained, Action? afterRetainedMetadata = null)
    {
        using var _ = MacProfileVolumeIdentity.BeginValidationScope();
        var metadata = Native.Identity(retained);
        RequireDirectory(metadata, _privateDirectory);
        if (new MacCustodyDirectoryIdentity(metadata.Device, metadata.Inode, metadata.Owner) != _identity)
            throw new IOException("Custody directory identity changed.");
        ValidateChain(_directory);
        afterRetainedMetadata?.Invoke();
        if (afterRetainedMetadata is not null) MacProfileVolumeIdentity.InvalidateValidationScope();
        using var path = Native.OpenDirectory(_directory);
        var current = Native.Identity(path);
        RequireDirectory(current, _privateDirectory);
        if (current.Device != metadata.Device || current.Inode != metadata.Inode ||
            current.Owner != metadata.Owner || current.Mode != metadata.Mode)
            throw new IOException("Custody directory was replaced.");
    }

    /// <summary>
    /// Maps a logical name to the lowercase hex SHA-256 of its UTF-8 bytes plus ".secret", which is
    /// 71 chars and fits SafeCarrierName. A blank name or one over 4096 chars throws
    /// InvalidDataException.
    /// </summary>
    private static string FileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 4096) throw new InvalidDataException("Custody logical name is invalid.");
        return Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(name))).ToLowerInvariant() + ".secret";
    }

    /// <summary>
    /// Requires an owned directory. In private mode the low 12 mode bits must be exactly 0700, so
    /// setuid, setgid and sticky bits must also be clear. Otherwise the directory only has to be
    /// not group- or other-writable.
    /// </summary>
    private static void RequireDirectory(Native.Metadata metadata, bool privateDirectory = true)
    {
        if (metadata.Owner != Native.EffectiveUser() || (metadata.Mode & 0xF000) != 0x4000 ||
            (privateDirectory && (metadata.Mode & 0xFFF) != 0b111_000_000) ||
            (!privateDirectory && (metadata.Mode & 0b010_010) != 0)) throw new IOException("Custody directory is not private.");
    }

    /// <summary>
    /// The strict rule needs the low 16 mode bits to equal 0x8180, a regular file with exactly 0600
    /// (0x180 is octal 600). The relaxed rule needs a regular file without group- or other-write.
    /// Both rules require the effective user as owner and exactly one link.
    /// </summary>
    private static void RequireAsset(Native.Metadata metadata, bool readableMetadata = false)
    {
        if (metadata.Owner != Native.EffectiveUser() || metadata.Links != 1 ||
            (readableMetadata
                ? (metadata.Mode & 0xF000) != 0x8000 || (metadata.Mode & 0b010_010) != 0
                : (metadata.Mode & 0xFFFF) != 0x8180))
            throw new IOException("Custody asset is not a private single-link file.");
    }

    /// <summary>
    /// Walks from path up to the filesystem root. It throws if any component is a symbolic link, a
    /// Windows reparse point, or exists as a file where a directory is expected. Components that do
    /// not exist yet pass, and the check holds only at the moment it runs.
    /// </summary>
    private static void ValidateChain(string path)
    {
        for (var cursor = new DirectoryInfo(path);
             cursor is not null;
             cursor = cursor.Parent)
        {
            if (cursor.LinkTarget is not null ||
                (OperatingSystem.IsWindows() && cursor.Exists &&
                 (cursor.Attributes & FileAttributes.ReparsePoint) != 0) ||
                (!cursor.Exists && File.Exists(cursor.FullName)))
                throw new IOException("Custody path contains a link or incompatible asset.");
        }
    }

    /// <summary>
    /// Thin libc bindings plus the per-OS open flags and stat decoding that every handle in this
    /// class relies on.
    /// </summary>
    private static class Native
    {
        internal const int ExclusiveNonblockingLock = 6;

        [DllImport("libc", EntryPoint = "geteuid")] internal static extern uint EffectiveUser();
        [DllImport("libc", EntryPoint = "open", SetLastError = true)] private static extern int Open(string path, int flags, int mode);
        [DllImport("libc", EntryPoint = "openat", SetLastError = true)] private static extern int OpenAt(int directory, string name, int flags, int mode);
        [DllImport("libc", EntryPoint = "mkdirat", SetLastError = true)] internal static extern int MakeDirectoryAt(int directory, string name, uint mode);
        [DllImport("libc", EntryPoint = "unlinkat", SetLastError = true)] internal static extern int UnlinkAt(int directory, string name, int flags);
        [DllImport("libc", EntryPoint = "renameat", SetLastError = true)] internal static extern int RenameAt(int source, string oldName, int destination, string newName);
        [DllImport("libc", EntryPoint = "flock", SetLastError = true)] internal static extern int Flock(int fd, int operation);
        [DllImport("libc", EntryPoint = "fsync", SetLastError = true)] internal static extern int Sync(int fd);
        [DllImport("libc", EntryPoint = "fchmod", SetLastError = true)] internal static extern int SetMode(int fd, uint mode);
        [DllImport("libc", EntryPoint = "fstat", SetLastError = true)] private static extern int Stat(int fd, nint buffer);
        [DllImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)]
        private static extern int DarwinStat(int fd, nint buffer);
        private static bool X86 => RuntimeInformation.ProcessArchitecture is Architecture.X64 or Architecture.X86;
        /// <summary>
        /// The open flag set differs by OS and, on Linux, by architecture; every open and openat
        /// here uses it.
        /// </summary>
        private static int Flags => OperatingSystem.IsMacOS()
            ? 0x1000000 | 0x100 | 0x4
            : (X86 ? 0x20000 : 0x8000) | 0x800 | 0x80000;
        private static int DirectoryFlag => OperatingSystem.IsMacOS() ? 0x100000 : X86 ? 0x10000 : 0x4000;
        internal static SafeFileHandle OpenDirectory(string path)
        {
            var handle = Open(path, Flags | DirectoryFlag, 0);
            return handle < 0 ? throw new IOException("Custody directory cannot be opened.") : new(handle, true);
        }
        /// <summary>
        /// Opens name relative to the directory handle. Only errno 2 (ENOENT) is reported as
        /// missing with a null handle; any other failure throws.
        /// </summary>
        internal static SafeFileHandle? OpenAsset(SafeFileHandle directory, string fileName, out bool missing)
        {
            var handle = OpenAt(directory.DangerousGetHandle().ToInt32(), fileName, Flags, 0);
            missing = handle < 0 && Marshal.GetLastPInvokeError() == 2;
            if (missing) return null;
            return handle < 0 ? throw new IOException("Custody asset cannot be opened.") : new(handle, true);
        }
        internal static SafeFileHandle CreateAsset(SafeFileHandle directory, string fileName)
        {
            // The creation flags differ by OS. Together with Flags and write access, the file is
            // requested with mode 0600, which CreateAsset's callers then enforce with fchmod.
            var create = OperatingSystem.IsMacOS() ? 0x200 | 0x800 : 0x40 | 0x80;
            var handle = OpenAt(directory.DangerousGetHandle().ToInt32(), fileName, Flags | create | 1, 0b110_000_000);
            return handle < 0 ? throw new IOException("Custody asset cannot be created privately.") : new(handle, true);
        }
        /// <summary>
        /// Calls fstat into a 512-byte unmanaged buffer, which is always freed, and reads device,
        /// inode, owner, link count and mode at offsets that depend on OS and architecture. On
        /// macOS the device value is passed through MacProfileVolumeIdentity.Resolve.
        /// </summary>
        internal static Metadata Identity(SafeFileHandle handle)
        {
            var raw = Marshal.AllocHGlobal(512);
            try
            {
                var fd = handle.DangerousGetHandle().ToInt32();
                var result = OperatingSystem.IsMacOS() && X86 ? DarwinStat(fd, raw) : Stat(fd, raw);
                if (result != 0) throw new IOException("Custody asset identity is unavailable.");
                if (OperatingSystem.IsMacOS())
                {
                    return new(
                        MacProfileVolumeIdentity.Resolve(
                            handle,
                            (uint)Marshal.ReadInt32(raw)),
                        (ulong)Marshal.ReadInt64(raw, 8),
                        (uint)Marshal.ReadInt32(raw, 16),
                        (ushort)Marshal.ReadInt16(raw, 6),
                        (ushort)Marshal.ReadInt16(raw, 4));
                }
                var arm = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
                var ownerOffset = arm ? 24 : 28;
                var modeOffset = arm ? 16 : 24;
                return new(
                    (ulong)Marshal.ReadInt64(raw),
                    (ulong)Marshal.ReadInt64(raw, 8),
                    (uint)Marshal.ReadInt32(raw, ownerOffset),
                    arm ? (uint)Marshal.ReadInt32(raw, 20) : (ulong)Marshal.ReadInt64(raw, 16),
                    Marshal.ReadInt32(raw, modeOffset));
            }
            finally { Marshal.FreeHGlobal(raw); }
        }
        /// <summary>
        /// Record equality compares all five fields, so each != between two Metadata values in this
        /// class also detects a changed link count or mode.
        /// </summary>
        internal sealed record Metadata(ulong Device, ulong Inode, uint Owner, ulong Links, int Mode);
    }
}
