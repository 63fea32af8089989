using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One immutable reconciled fact for contacts and folders. The authoritative snapshotRevision
/// lets a refresh that finishes stale be recognized and ignored instead of overwriting a
/// fresher one. A failed fetch is never turned into a snapshot with empty collections; it is
/// carried as the store's Health state, so "no contacts" and "fetch failed" can never be
/// confused.
/// </summary>
public sealed record ContactFolderSnapshot(
    long SnapshotRevision,
    IReadOnlyList<ContactListItem> Contacts,
    IReadOnlyList<FolderAccessItem> Folders,
    bool SharePresence = true)
{
    public static ContactFolderSnapshot Empty { get; } = new(
        0,
        Array.Empty<ContactListItem>(),
        Array.Empty<FolderAccessItem>(),
        true);

    /// <summary>Folders the current user has been invited to but not yet accepted or declined.</summary>
    public IReadOnlyList<FolderAccessItem> IncomingFolderInvitations =>
        Folders.Where(f => f.IsMyMembershipPending).ToList();
}

/// <summary>
/// Thread-safe holder for the contact/folder snapshot. A refresh that finishes with an
/// older snapshotRevision than what is already applied is ignored entirely (Apply returns
/// false), so a slow, stale in-flight refresh can never clobber fresher data.
/// </summary>
public sealed class ContactFolderSnapshotStore
{
    private readonly object _gate = new();
    /// <summary>
    /// Folder id to the revision up to which that folder stays removed. A snapshot with a revision
    /// at or below the stored value cannot bring the folder back. Ids are matched
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, long> _deletedFolderAtRevision =
        new(StringComparer.OrdinalIgnoreCase);
    private ContactFolderSnapshot _current = ContactFolderSnapshot.Empty;
    private ContactSnapshotHealth _health = ContactSnapshotHealth.NeverLoaded;
    private string? _lastErrorCode;
    private bool _hasEverLoaded;
    private DateTimeOffset? _freshAtUtc;

    public ContactFolderSnapshot Current
    {
        get { lock (_gate) return _current; }
    }

    public ContactSnapshotHealth Health
    {
        get { lock (_gate) return _health; }
    }

    public bool HasEverLoaded
    {
        get { lock (_gate) return _hasEverLoaded; }
    }

    public string? LastErrorCode
    {
        get { lock (_gate) return _lastErrorCode; }
    }

    public DateTimeOffset? FreshAtUtc
    {
        get { lock (_gate) return _freshAtUtc; }
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Applies a successfully-fetched snapshot. Returns false — and changes nothing — when
    /// incoming is strictly older (by snapshotRevision) than what is already applied.
    /// </summary>
    public bool Apply(ContactFolderSnapshot incoming)
    {
        if (incoming is null)
        {
            throw new ArgumentNullException(nameof(incoming));
        }

        lock (_gate)
        {
            // A held snapshot is replaced only by one that is not older. Equal revisions are
            // not treated as stale: presence and other row changes can arrive under the same
            // revision. Equivalent() short-circuits the genuinely unchanged fetch (no Changed
            // event), and a same-revision snapshot that differs folds in below.
            // While nothing has been loaded yet, every snapshot is accepted; removed folders
            // are still filtered by their removal tombstone.
            if (_health != ContactSnapshotHealth.NeverLoaded
                && incoming.SnapshotRevision < _current.SnapshotRevision)
            {
                return false;
            }

            // Every folder id the incoming snapshot still mentions, either as a folder row or
            // as a contact's folder access; tombstones for ids it no longer mentions are dropped.
            var present = incoming.Folders.Select(f => f.FolderId)
                .Concat(incoming.Contacts.SelectMany(c => c.FolderAccesses.Select(a => a.FolderId)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A tombstoned folder survives only when the incoming revision is strictly greater
            // than its tombstone. Example: tombstone 12 hides the folder in revisions 12 and below
            // and lets it back at 13. A long.MaxValue tombstone hides it at every revision.
            var folders = incoming.Folders
                .Where(f => !_deletedFolderAtRevision.TryGetValue(f.FolderId, out var deletedAt)
                    || incoming.SnapshotRevision > deletedAt)
                .ToList();
            // Contacts are merged row by row first, then stripped of accesses to tombstoned
            // folders. Only rows that actually touch such a folder are rebuilt.
            var contacts = MergeContacts(_current.Contacts, incoming.Contacts)
                .Select(c => !c.FolderAccesses.Any(a =>
                        _deletedFolderAtRevision.TryGetValue(a.FolderId, out var deletedAt)
                        && incoming.SnapshotRevision <= deletedAt)
                    ? c
                    : c with
                    {
                        FolderAccesses = c.FolderAccesses
                            .Where(a => !_deletedFolderAtRevision.TryGetValue(a.FolderId, out var deletedAt)
                                || incoming.SnapshotRevision > deletedAt)
                            .ToList(),
                    })
                .ToList();
            // A tombstone is dropped only once an incoming snapshot no longer mentions the id at
            // all, as a folder or as an access. After that, a later listing shows the folder
            // again. ToArray copies the keys so removing them does not break the enumeration.
            foreach (var id in _deletedFolderAtRevision.Keys.Where(id => !present.Contains(id)).ToArray())
            {
                _deletedFolderAtRevision.Remove(id);
            }
            var merged = new ContactFolderSnapshot(
                incoming.SnapshotRevision,
                contacts,
                folders,
                incoming.SharePresence);

            // Unchanged data counts as unchanged only when health was already Fresh. A recovery
            // from NeverLoaded or an error state still raises Changed. The freshness stamp moves
            // forward either way.
            var unchanged = _health == ContactSnapshotHealth.Fresh && Equivalent(_current, merged);
            _current = merged;
            _health = ContactSnapshotHealth.Fresh;
            _lastErrorCode = null;
            _hasEverLoaded = true;
            _freshAtUtc = DateTimeOffset.UtcNow;
            if (unchanged)
            {
                // Genuinely unchanged: no data change means no store Changed event.
                return true;
            }
        }

        // Raised after the gate is released, so handlers run without blocking other threads that
        // use the store.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// The account changed, so every held row belongs to the previous account. Drop the whole
    /// snapshot and step the health down to "never loaded", so the old rows do not stay on
    /// screen while the next account's first refresh is in flight. Revision zero admits that
    /// account's first snapshot.
    /// </summary>
    public void ResetForAccountChange()
    {
        var changed = false;
        lock (_gate)
        {
            // Computed before the reset, so resetting an already empty, never-loaded store raises
            // no event.
            changed = _health != ContactSnapshotHealth.NeverLoaded
                      || _current.SnapshotRevision != 0
                      || _current.Contacts.Count != 0
                      || _current.Folders.Count != 0
                      || _lastErrorCode != null;
            _current = ContactFolderSnapshot.Empty;
            _health = ContactSnapshotHealth.NeverLoaded;
            _lastErrorCode = null;
            _hasEverLoaded = false;
            _freshAtUtc = null;
            // Tombstones belong to the previous account's folders and must not filter the next
            // account's ids.
            _deletedFolderAtRevision.Clear();
        }
        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Removes a folder only after the server acknowledged deleting/leaving it. A folders
    /// fetch can join while delete is already in flight and apply its earlier list afterward;
    /// that stale revision must not resurrect the acknowledged removal.
    /// </summary>
    public bool RemoveConfirmedDeletedFolder(string? folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }

        bool changed;
        lock (_gate)
        {
            // Set even when the folder is not currently held, so a late fetch that lists it cannot
            // add it. It lasts until a snapshot stops mentioning the id.
            _deletedFolderAtRevision[folderId] = long.MaxValue;
            var folders = _current.Folders
                .Where(f => !string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var contacts = _current.Contacts
                .Select(c => !c.FolderAccesses.Any(a => string.Equals(a.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
                    ? c
                    : c with
                    {
                        FolderAccesses = c.FolderAccesses
                            .Where(a => !string.Equals(a.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
                            .ToList(),
                    })
                .ToList();
            // Zip pairs rows by position. That holds here because Select keeps count and order.
            changed = folders.Count != _current.Folders.Count
                      || !contacts.Zip(_current.Contacts, Equivalent).All(same => same);
            if (changed)
            {
                // The revision is deliberately kept; the removal tombstone, not a newer
                // revision, keeps a slower stale fetch from restoring the folder.
                _current = _current with { Contacts = contacts, Folders = folders };
            }
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        return changed;
    }

    /// <summary>
    /// Pure value comparison of two snapshots — revision, presence flag and every row's
    /// compared fields. List identity is not what decides a visible change: both lists are
    /// rebuilt on every fetch, so identity alone would report a change on every refresh.
    /// </summary>
    private static bool Equivalent(ContactFolderSnapshot held, ContactFolderSnapshot incoming)
    {
        if (held.SnapshotRevision != incoming.SnapshotRevision
            || held.SharePresence != incoming.SharePresence
            || held.Contacts.Count != incoming.Contacts.Count
            || held.Folders.Count != incoming.Folders.Count)
        {
            return false;
        }
        return held.Contacts.Zip(incoming.Contacts, Equivalent).All(same => same)
               && held.Folders.Zip(incoming.Folders, Equivalent).All(same => same);
    }

    private static bool Equivalent(ContactListItem a, ContactListItem b)
    {
        // FolderAccesses must be compared too: a contact joining or leaving a shared folder
        // can change neither the contact row's other fields nor the folders list.
        return a.ContactUserId == b.ContactUserId
               && a.DisplayName == b.DisplayName
               && a.Email == b.Email
               && a.ParticipantId == b.ParticipantId
               && a.CanSendFiles == b.CanSendFiles
               && a.Nickname == b.Nickname
               && a.Status == b.Status
               && a.Presence == b.Presence
               // The last-seen pair only counts while the contact is not online.
               && (a.Presence == ContactPresence.Online
                   || (a.LastSeenAtUtc == b.LastSeenAtUtc
                       && a.LastSeenBucket == b.LastSeenBucket))
               && a.ContactRevision == b.ContactRevision
               && a.FolderAccesses.SequenceEqual(b.FolderAccesses);
    }

    private static bool Equivalent(FolderAccessItem a, FolderAccessItem b)
        => a.FolderId == b.FolderId
           && a.DisplayName == b.DisplayName
           && a.LocalPath == b.LocalPath
           && a.OwnerUserId == b.OwnerUserId
           && a.OwnerDisplayName == b.OwnerDisplayName
           && a.IsOwner == b.IsOwner
           && a.EnabledOwnDeviceCount == b.EnabledOwnDeviceCount
           && a.MyRole == b.MyRole
           && a.MyState == b.MyState
           && a.RoleUpgradeRequested == b.RoleUpgradeRequested
           && a.MySeatRefusedAtUtc == b.MySeatRefusedAtUtc
           && a.People.SequenceEqual(b.People);

    /// <summary>
    /// Keeps the held rows and FreshAtUtc, so the last good data stays visible with an error
    /// health. Repeating the same error code raises no second event.
    /// </summary>
    public void MarkRefreshFailed(string? errorCode)
    {
        lock (_gate)
        {
            var unchanged = _health == ContactSnapshotHealth.StaleWithError
                            && string.Equals(_lastErrorCode, errorCode, StringComparison.Ordinal);
            _lastErrorCode = errorCode;
            _health = ContactSnapshotHealth.StaleWithError;
            if (unchanged)
            {
                return;
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Uses a fixed error code. Only the transition into Unavailable raises Changed.
    /// </summary>
    public void MarkUnavailable()
    {
        lock (_gate)
        {
            var unchanged = _health == ContactSnapshotHealth.Unavailable;
            _lastErrorCode = "contacts_unavailable";
            _health = ContactSnapshotHealth.Unavailable;
            if (unchanged)
            {
                return;
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Output follows incoming's rows and order; contacts absent from incoming are dropped. A held
    /// row wins only when its ContactRevision is strictly greater. Held user ids must be unique,
    /// because ToDictionary throws on a duplicate key.
    /// </summary>
    private static IReadOnlyList<ContactListItem> MergeContacts(
        IReadOnlyList<ContactListItem> held,
        IReadOnlyList<ContactListItem> incoming)
    {
        // With nothing held there is nothing newer to keep, so the incoming list is used as is.
        if (held.Count == 0)
        {
            return incoming;
        }

        var heldById = held.ToDictionary(c => c.ContactUserId, StringComparer.Ordinal);
        return incoming.Select(row =>
            heldById.TryGetValue(row.ContactUserId, out var heldRow)
            && heldRow.ContactRevision > row.ContactRevision
                ? heldRow
                : row).ToList();
    }
}
