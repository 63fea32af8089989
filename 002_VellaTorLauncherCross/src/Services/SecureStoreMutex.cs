using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A cross-process named mutex serialising create, write and clear of one secure-store slot.
/// The OS name is a hash of the slot name, so any slot text is a valid name.
/// </summary>
internal sealed class SecureStoreMutex : IDisposable
{
    private readonly Mutex _mutex;

    private SecureStoreMutex(Mutex mutex) => _mutex = mutex;

    /// <summary>
    /// Null at once when another holder has it (no waiting) or it could not be opened. A mutex
    /// abandoned by a dead holder is taken over.
    /// </summary>
    public static SecureStoreMutex? TryAcquire(string name)
    {
        Mutex mutex;
        try
        {
            mutex = new Mutex(false, "VellaTor-secure-store-"
                + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..32]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            return null;
        }

        try
        {
            if (mutex.WaitOne(0))
                return new SecureStoreMutex(mutex);
        }
        catch (AbandonedMutexException)
        {
            return new SecureStoreMutex(mutex);
        }
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
