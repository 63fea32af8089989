using System.Security.Cryptography;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Records, per slot, whether the last read through it failed (Unavailable or Corrupt). A slot's
/// step into failure is reported once, until a later read of that slot succeeds again; Found and
/// NotFound both count as readable.
/// </summary>
internal sealed class SecureStoreReadMonitor
{
    private readonly string _scope;
    private readonly Action<string, string, string>? _onUnreadable;
    private readonly Action<string, string>? _onReadableAgain;
    private readonly HashSet<string> _failedSlots = new(StringComparer.Ordinal);

    public SecureStoreReadMonitor(
        string scope = "secure-store",
        Action<string, string, string>? onUnreadable = null,
        Action<string, string>? onReadableAgain = null)
    {
        _scope = scope;
        _onUnreadable = onUnreadable;
        _onReadableAgain = onReadableAgain;
    }

    public bool HasFailures
    {
        get { lock (_failedSlots) return _failedSlots.Count > 0; }
    }

    /// <summary>Some slot's last read through this monitor failed (the record HasFailures reads).</summary>
    public bool HasUnreadableSlots => HasFailures;

    /// <summary>
    /// Runs one read. A store exception becomes its state (a crypto failure reads Corrupt); an
    /// <see cref="SecureStoreOperationBug"/> passes through unrecorded, since it is no store state.
    /// </summary>
    public SecureStoreRead<T> Read<T>(string slot, Func<SecureStoreRead<T>> read) where T : class
    {
        SecureStoreRead<T> result;
        try
        {
            result = read();
        }
        catch (SecureStoreException ex)
        {
            result = ex.State switch
            {
                SecureStoreState.Corrupt => SecureStoreRead<T>.Corrupt(),
                SecureStoreState.NotFound => SecureStoreRead<T>.NotFound(),
                _ => SecureStoreRead<T>.Unavailable(),
            };
        }
        catch (CryptographicException)
        {
            result = SecureStoreRead<T>.Corrupt();
        }

        bool newlyFailed, recovered;
        lock (_failedSlots)
        {
            newlyFailed = result.IsFailure && _failedSlots.Add(slot);
            recovered = !result.IsFailure && _failedSlots.Remove(slot);
        }
        if (newlyFailed)
        {
            if (_onUnreadable is not null)
                _onUnreadable(_scope, slot, result.State.ToString());
            else
                DiagLog.Warn("SECURE-STORE", $"scope={_scope} slot={slot} state={result.State}");
        }
        else if (recovered)
        {
            _onReadableAgain?.Invoke(_scope, slot);
        }
        return result;
    }
}

/// <summary>
/// An exception from store-operation code that is no store state (a code fault): it is carried
/// past the monitor so callers rethrow the original instead of reporting the store unreadable.
/// </summary>
internal sealed class SecureStoreOperationBug : Exception
{
    public SecureStoreOperationBug(Exception inner)
        : base("A secure-store operation failed outside the store.", inner)
    {
    }

    public new Exception InnerException => base.InnerException!;
}
