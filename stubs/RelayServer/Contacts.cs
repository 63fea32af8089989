// Stand-in for the remote relay server, which is not part of this product: contacts. A contact
// is anyone sharing a folder with the caller; the caller keeps nicknames, removals, blocks and
// whether to share presence with them. A removal takes the pair off both people's lists: each
// then lists the other as "removed", whose folder access stays listed, until an invite between
// them is sent (the inviter's side) or accepted (the invitee's side).
namespace RelayServer;

public sealed class ContactBook
{
    public Dictionary<string, string> Nicknames { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Removed { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Blocked { get; } = new(StringComparer.Ordinal);
    public bool SharePresence { get; set; } = true;
    public long Revision { get; set; }
}

public static class Contacts
{
    public record NicknameRequest(string? Nickname);
    public record PresenceRequest(bool SharePresence);

    static ContactBook Book(RelayState s, string userId) =>
        s.ContactBooks.TryGetValue(userId, out var book) ? book : s.ContactBooks[userId] = new ContactBook();

    /// <summary>Co-members of the caller's folders, with the folders they share.</summary>
    static IEnumerable<(string UserId, List<Folder> Shared)> CoMembers(RelayState s, string userId) =>
        s.Folders.Values.Where(f => f.Members.ContainsKey(userId))
            .SelectMany(f => f.Members.Keys.Where(id => id != userId).Select(id => (id, f)))
            .GroupBy(x => x.id).Select(g => (g.Key, g.Select(x => x.f).ToList()));

    /// <summary>An invite between the two puts each back on the other's list, from <paramref name="userId"/>'s side
    /// (caller holds the lock).</summary>
    public static void Restore(RelayState s, string userId, string otherUserId)
    {
        if (s.ContactBooks.GetValueOrDefault(userId) is { } book && book.Removed.Remove(otherUserId)) book.Revision++;
    }

    public static void MapContacts(this WebApplication app, RelayState s)
    {
        app.MapGet("/me/contacts", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var me = p.UserId!;
                var book = Book(s, me);
                var online = DateTimeOffset.UtcNow.AddMinutes(-2);
                var people = CoMembers(s, me).ToList();
                string Status(string id) => book.Removed.Contains(id) ? "removed" : book.Blocked.Contains(id) ? "blocked" : "active";
                var contacts = people.Select(c =>
                {
                    var user = s.EnsureUser(c.UserId);
                    var theirs = Book(s, c.UserId);
                    var seen = s.Devices.Values.Where(d => d.UserId == c.UserId && !d.Revoked).Select(d => (DateTimeOffset?)d.LastSeenAtUtc).Max();
                    return new
                    {
                        participantId = c.UserId, contactUserId = c.UserId, displayName = user.Name.Length > 0 ? user.Name : user.Email, email = user.Email,
                        nickname = book.Nicknames.GetValueOrDefault(c.UserId), status = Status(c.UserId),
                        revision = book.Revision, canSendFiles = Status(c.UserId) == "active" && !theirs.Blocked.Contains(me),
                        presence = theirs.SharePresence && !theirs.Blocked.Contains(me)
                            ? new { state = seen >= online ? "online" : "offline", lastSeenBucket = seen >= DateTimeOffset.UtcNow.AddDays(-1) ? "today" : "earlier" }
                            : null,
                    };
                }).ToList();
                var folderOverviews = s.Folders.Values.Where(f => f.Members.ContainsKey(me)).Select(f => new
                {
                    folderId = f.Id, displayName = f.Name, ownerUserId = f.OwnerUserId, ownerDisplayName = s.EnsureUser(f.OwnerUserId).Name,
                    myRole = f.Members[me].Role, membershipStatus = f.Members[me].Pending ? "pending" : "active", isOwner = f.OwnerUserId == me,
                    enabledOwnDeviceCount = s.Devices.Values.Count(d => d.UserId == me && s.Syncs(f, d)),
                }).ToList();
                var contactFolderAccesses = people.SelectMany(c => c.Shared.Select(f => new
                {
                    contactStatus = Status(c.UserId), contactUserId = c.UserId,
                    displayName = s.EnsureUser(c.UserId).Name, folderId = f.Id, folderDisplayName = f.Name, role = f.Members[c.UserId].Role,
                    membershipStatus = f.Members[c.UserId].Pending ? "pending" : "active",
                    sourceInvitationId = f.Members[c.UserId].Pending ? f.Members[c.UserId].SourceInvitationId : null,
                })).ToList();
                return Results.Ok(new { snapshotRevision = book.Revision, capability = "contacts-v1", contacts, folderOverviews, contactFolderAccesses, sharePresence = book.SharePresence });
            }
        });

        app.MapPut("/me/contacts/presence-visibility", (PresenceRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var book = Book(s, p.UserId!);
                book.SharePresence = r.SharePresence;
                book.Revision++;
                return Results.Ok(new { sharePresence = book.SharePresence });
            }
        });

        // Contact edits apply only to people who share a folder with the caller; a removal also to one whose
        // shared access the caller has just revoked.
        IResult Edit(HttpContext ctx, string id, Action<ContactBook> change, bool formerToo = false, Action<ContactBook, string>? theirs = null)
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!CoMembers(s, p.UserId!).Any(c => c.UserId == id) && !(formerToo && s.Users.ContainsKey(id))) return Auth.Error(404, "contact_not_found");
                var book = Book(s, p.UserId!);
                change(book);
                book.Revision++;
                if (theirs is not null) { var other = Book(s, id); theirs(other, p.UserId!); other.Revision++; }
                return Results.Ok(new { contactUserId = id, nickname = book.Nicknames.GetValueOrDefault(id), blocked = book.Blocked.Contains(id),
                    removed = book.Removed.Contains(id), revision = book.Revision });
            }
        }

        app.MapPut("/me/contacts/{id}/nickname", (string id, NicknameRequest r, HttpContext ctx) =>
        {
            var nickname = r.Nickname?.Trim() ?? "";
            if (nickname.Length > 50) return Auth.Error(400, "invalid_name", "A nickname has at most 50 characters.");
            return Edit(ctx, id, book => { if (nickname.Length == 0) book.Nicknames.Remove(id); else book.Nicknames[id] = nickname; });
        });
        app.MapDelete("/me/contacts/{id}", (string id, HttpContext ctx) => Edit(ctx, id, book => book.Removed.Add(id), formerToo: true,
            theirs: (other, me) => other.Removed.Add(me)));
        app.MapPost("/me/contacts/{id}/block", (string id, HttpContext ctx) => Edit(ctx, id, book => book.Blocked.Add(id)));
        app.MapDelete("/me/contacts/{id}/block", (string id, HttpContext ctx) => Edit(ctx, id, book => book.Blocked.Remove(id)));
    }
}
