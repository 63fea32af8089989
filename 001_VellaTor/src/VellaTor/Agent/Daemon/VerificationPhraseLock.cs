using System.Text;

namespace VellaTor.Agent;

/// <summary>
/// The folder's persistent phrase lock: an exclusively opened lock file that this process holds
/// from the identity gate until it exits, so no second process verifies or rewrites the folder's
/// phrase evidence meanwhile. The holder writes its pid (and any legacy-safety note) into it.
/// </summary>
internal static class verification_phrase
{
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(250);

    private static readonly object Gate = new();
    private static FileStream? _held;
    private static string? _heldPath;

    /// <summary>The lock is not held by this process, or another process holds it.</summary>
    internal sealed class FolderVerificationPhraseException(string message, Exception? inner = null) : Exception(message, inner);

    public static string RefusalMessage(FolderVerificationPhraseException ex)
        => "Safety paused: the folder's verified phrase lock is not available (folder_verification_phrase=lock_unavailable). " + ex.Message;

    public static bool TryAcquirePersistentLock(string lockPath, object? legacySafetyConsequences)
    {
        lock (Gate)
        {
            if (_held is not null) return string.Equals(_heldPath, lockPath, StringComparison.Ordinal);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lockPath))!);
                var stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                stream.SetLength(0);
                stream.Write(Encoding.UTF8.GetBytes($"pid={Environment.ProcessId}\n" + (legacySafetyConsequences is null ? "" : $"legacy={legacySafetyConsequences}\n")));
                stream.Flush(true);
                _held = stream;
                _heldPath = lockPath;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public static void ReleasePersistentLock()
    {
        lock (Gate)
        {
            _held?.Dispose();
            _held = null;
            _heldPath = null;
        }
    }

    /// <summary>Takes the lock, waiting while another process holds it.</summary>
    public static async Task OpenPersistentLockAsync(string lockPath, CancellationToken cancellationToken)
    {
        while (!TryAcquirePersistentLock(lockPath, null))
        {
            lock (Gate)
            {
                if (_held is not null)
                    throw new FolderVerificationPhraseException("This process already holds another folder's phrase lock.");
            }
            await Task.Delay(RetryInterval, cancellationToken);
        }
    }

    /// <summary>Runs <paramref name="work"/> only while this process holds the lock.</summary>
    public static async Task WithPersistentLockAsync(CancellationToken cancellationToken, Func<Task> work)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (Gate)
        {
            if (_held is null) throw new FolderVerificationPhraseException("The phrase lock was released before the protected work ran.");
        }
        await work();
    }
}
