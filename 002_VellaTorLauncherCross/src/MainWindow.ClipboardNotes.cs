using System.Collections.Concurrent;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private ClipboardTextNoteReader? _textClipboardNoteReader;

    /// <summary>Opens the comments of text clipboard events for the history page.</summary>
    private ClipboardTextNoteReader TextClipboardNoteReader
        => _textClipboardNoteReader ??= new ClipboardTextNoteReader(item => _clipboardSync.TryOpenHistoryNote(item));

    /// <summary>This profile's own identity: its device end-to-end public key, when the key store answers.</summary>
    private OwnProfileIdentity MyProfile => new(TryGetOwnE2ePublicKey());

    private sealed record OwnProfileIdentity(string? IdentityPublicKeyBase64);

    /// <summary>
    /// Reads notes per event id. Notes read for a page are reused until that page's Expires time for
    /// the same identity; a new identity drops them, and without an identity nothing is read.
    /// </summary>
    private sealed class ClipboardTextNoteReader(Func<ClipboardRecentEventDto, string?> open)
    {
        private readonly ConcurrentDictionary<long, (string Note, DateTimeOffset Until)> _reused = new();
        private string? _identity;

        public IReadOnlyDictionary<long, string> ReadForEvents(
            DateTimeOffset? expires, string? identityPublicKeyBase64, IEnumerable<ClipboardRecentEventDto?> sealedNotes)
        {
            var notes = new Dictionary<long, string>();
            if (string.IsNullOrWhiteSpace(identityPublicKeyBase64)) return notes;
            if (!string.Equals(Interlocked.Exchange(ref _identity, identityPublicKeyBase64), identityPublicKeyBase64, StringComparison.Ordinal))
                _reused.Clear();
            var now = DateTimeOffset.UtcNow;
            foreach (var item in sealedNotes)
            {
                if (item is null) continue;
                if (_reused.TryGetValue(item.Id, out var kept) && kept.Until > now)
                {
                    notes[item.Id] = kept.Note;
                    continue;
                }
                if (open(item) is not { } note) continue;
                notes[item.Id] = note;
                if (expires is { } until && until > now) _reused[item.Id] = (note, until);
            }
            return notes;
        }
    }
}
