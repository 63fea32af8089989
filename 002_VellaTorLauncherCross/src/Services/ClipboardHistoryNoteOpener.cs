/*
 * Decrypts the optional comment attached to a clipboard-history event and caches the outcome per
 * account, event id and ciphertext, so each note is opened once while its entry stays cached. Both
 * decrypted text and decryption failures (stored as null) are cached. A missing key is not cached,
 * so the note is tried again later once the key can be read.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class ClipboardHistoryNoteOpener
{
    private const int MaxRemembered = 512;

    private readonly Func<string, int, SecureStoreRead<AccountKey>> _readKey;
    private readonly Action<string, string[]> _notice;
    private readonly ConcurrentDictionary<(string AccountId, long EventId, string Ciphertext), string?>
        _settled = new();

    internal ClipboardHistoryNoteOpener(
        Func<string, int, SecureStoreRead<AccountKey>> readKey,
        Action<string, string[]> notice)
    {
        _readKey = readKey;
        _notice = notice;
    }

    internal string? TryOpen(ClipboardRecentEventDto item, string accountId)
    {
        var note = item.Note;
        if (note is null ||
            string.IsNullOrWhiteSpace(note.Ciphertext) ||
            string.IsNullOrWhiteSpace(accountId) ||
            string.IsNullOrWhiteSpace(note.ClientEventId) ||
            note.KeyVersion <= 0)
        {
            return null;
        }

        var slot = (accountId, item.Id, note.Ciphertext);
        if (_settled.TryGetValue(slot, out var remembered))
        {
            return remembered;
        }

        var read = _readKey(accountId, note.KeyVersion);
        if (read.State != SecureStoreState.Found)
        {
            return null;
        }

        string? opened;
        try
        {
            opened = ClipboardE2e.OpenNote(
                note.Ciphertext, read.Value, accountId,
                note.ClientEventId, item.OriginPlatform, item.OriginDeviceId);
        }
        catch (Exception exception) when (
            exception is CryptographicException or FormatException or DecoderFallbackException or ArgumentException)
        {
            // TryAdd succeeds only for the first call that settles this slot, so the failure
            // notice is sent once per slot instead of on every lookup.
            if (Remember(slot, null))
            {
                _notice(
                    $"clipboard comment could not be opened ({exception.GetType().Name})",
                    ["clipboard-note-open-failed", exception.GetType().Name]);
            }
            return null;
        }

        Remember(slot, opened);
        return opened;
    }

    private bool Remember((string AccountId, long EventId, string Ciphertext) slot, string? value)
    {
        // The cache is emptied completely once it holds 512 entries, with no per-entry eviction;
        // after that, notes are decrypted again and failures can be reported again.
        if (_settled.Count >= MaxRemembered)
        {
            _settled.Clear();
        }
        return _settled.TryAdd(slot, value);
    }
}
