/*
 * Remembers one verified fingerprint and when it was verified, from an injectable clock, so a
 * repeat check within the TTL can be skipped; MarkVerified sets it, IsFresh tests it and
 * Invalidate forgets it.
 */
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// A short-lived cache of the last verified key fingerprint.
/// </summary>
internal sealed class LocalKeyVerificationCache
{
    internal static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(60);

    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();
    private string? _fingerprint;
    private DateTimeOffset _verifiedAt;

    public LocalKeyVerificationCache(TimeSpan ttl, Func<DateTimeOffset>? clock = null)
    {
        _ttl = ttl;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    // Binds the device public key to the hash of the exported public key set.
    internal static string Fingerprint(
        string devicePublicKey, ContactClipboardKeySet keySet) =>
        devicePublicKey + ":" +
        Convert.ToHexString(keySet.ExportPublic().Hash());

    /// <summary>
    /// Example with a 60 s TTL marked at t=100 s: t=159.9 s is fresh, t=160 s is not, and a clock
    /// reading earlier than 100 s is not.
    /// </summary>
    internal bool IsFresh(string fingerprint)
    {
        var now = _clock();
        lock (_gate)
            return _fingerprint == fingerprint &&
                   now >= _verifiedAt &&
                   now - _verifiedAt < _ttl;
    }

    internal void MarkVerified(string fingerprint)
    {
        var now = _clock();
        lock (_gate)
        {
            _fingerprint = fingerprint;
            _verifiedAt = now;
        }
    }

    internal void Invalidate()
    {
        // Only the fingerprint is cleared; IsFresh then fails for any non-null fingerprint.
        lock (_gate) _fingerprint = null;
    }
}
