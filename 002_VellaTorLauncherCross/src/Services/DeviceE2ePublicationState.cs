using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Which binding (account generation, principal, device) this device's public key was last
/// published for. One publish runs at a time; a publish counts only if the binding is unchanged
/// afterwards and the session still current.
/// </summary>
internal sealed class DeviceE2ePublicationState
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private DeviceE2ePublicationBinding? _published;
    private bool _closed;

    internal bool IsPublishedFor(DeviceE2ePublicationBinding binding)
    {
        lock (_sync) return !_closed && _published == binding;
    }

    internal async Task<bool> EnsurePublishedAsync(
        DeviceE2ePublicationBinding binding,
        Func<CancellationToken, Task<bool>> publish,
        Func<Task<DeviceE2ePublicationBinding>> captureBinding,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            if (IsPublishedFor(binding)) return true;
            lock (_sync) if (_closed) return false;
            if (!isCurrent() || !await publish(cancellationToken).ConfigureAwait(true)) return false;
            var after = await captureBinding().ConfigureAwait(true);
            if (after != binding || !isCurrent()) return false;
            lock (_sync)
            {
                if (_closed) return false;
                _published = binding;
            }
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The relay may have lost the key: the next pass publishes again.</summary>
    internal void Invalidate()
    {
        lock (_sync) _published = null;
    }

    /// <summary>The window is closing: nothing is published any more.</summary>
    internal void Close()
    {
        lock (_sync)
        {
            _closed = true;
            _published = null;
        }
    }
}
