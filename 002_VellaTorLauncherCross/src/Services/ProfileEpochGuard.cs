using VellaTor.Launcher.Cross.Services.ContactSecurity.ProfileDistribution;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One exclusive lease per profile folder, shared by every launcher process: custody reads and
/// changes run under it so no other process switches the profile's key custody meanwhile.
/// </summary>
internal static class ProfileEpochGuard
{
    private const string LockName = "profile-epoch.lock";
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);

    /// <summary>The fence as read under the lease: "present", "absent" or "unavailable".</summary>
    internal sealed record ProfileEpochFence(string State, string? Value);

    internal sealed class ProfileEpochLease : IDisposable
    {
        private FileStream? _lock;

        internal ProfileEpochLease(string profile, FileStream held)
        {
            Profile = profile;
            _lock = held;
        }

        internal string Profile { get; }

        /// <summary>Reads the custody fence in the profile folder.</summary>
        internal ProfileEpochFence ReadFence()
        {
            ObjectDisposedException.ThrowIf(_lock is null, this);
            var files = MacOwnKeyCustodyFiles.Open(Profile);
            if (files is null) return new ProfileEpochFence("unavailable", null);
            var read = files.ReadFence();
            return read.State switch
            {
                SecureStoreState.Found => new ProfileEpochFence("present", read.Value),
                SecureStoreState.NotFound => new ProfileEpochFence("absent", null),
                _ => new ProfileEpochFence("unavailable", null),
            };
        }

        /// <summary>What a later AcquireAsync must find unchanged.</summary>
        internal ProfileEpochLeaseIdentity CaptureIdentity()
        {
            ObjectDisposedException.ThrowIf(_lock is null, this);
            return new ProfileEpochLeaseIdentity(Profile, MacOwnKeyCustodyFiles.Open(Profile)?.Identity);
        }

        /// <summary>Releases the lease; safe to call more than once.</summary>
        public void Dispose() => Interlocked.Exchange(ref _lock, null)?.Dispose();
    }

    /// <summary>Waits until the profile's lease is free and takes it.</summary>
    internal static async Task<ProfileEpochLease> AcquireAsync(string profile, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(profile);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, LockName);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None also takes an exclusive advisory lock on Unix, so other processes wait too.
                return new ProfileEpochLease(root, new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            }
            catch (IOException)
            {
                await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Takes the lease again; throws when the custody folder is no longer the one captured.</summary>
    internal static async Task<ProfileEpochLease> AcquireAsync(ProfileEpochLeaseIdentity identity, CancellationToken cancellationToken)
    {
        var lease = await AcquireAsync(identity.Profile, cancellationToken).ConfigureAwait(false);
        if (MacOwnKeyCustodyFiles.Open(lease.Profile)?.Identity == identity.Directory) return lease;
        lease.Dispose();
        throw new IOException("The profile changed since the lease identity was captured.");
    }
}
