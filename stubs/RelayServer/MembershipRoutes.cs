// Stand-in for the remote relay server, which is not part of this product: folder access changes
// for contacts (grant, withdraw an invitation, revoke) asserted against the caller's contact
// snapshot revision, and contributor access requests a member leaves for the owner.
using System.Runtime.CompilerServices;

namespace RelayServer;

public static class MembershipRoutes
{
    public record OperationRequest(string? FolderId, string? ContactUserId, string? Operation, string? Role, long? IntentRevision);
    public record MutationBatchRequest(long? ExpectedRevision, List<OperationRequest>? Operations);

    // Open access requests per relay: (folder, requesting user).
    static readonly ConditionalWeakTable<RelayState, HashSet<(string FolderId, string UserId)>> AccessRequests = new();

    public static void MapMembership(this WebApplication app, RelayState s)
    {
        app.MapPost("/me/folder-access/mutations", (MutationBatchRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            var me = p.UserId!;
            lock (s.Gate)
            {
                var book = s.ContactBooks.TryGetValue(me, out var b) ? b : s.ContactBooks[me] = new ContactBook();
                // A save built on an older snapshot is refused whole; the caller reloads and retries.
                if (r.ExpectedRevision is { } expected && expected != book.Revision)
                    return Auth.Error(409, "concurrent_mutation", "Folder access changed since this list was loaded.");
                var results = (r.Operations ?? []).Select(op => Apply(s, me, op)).ToList();
                if (results.Any(x => x.Outcome == "applied")) book.Revision++;
                return Results.Ok(new { revision = book.Revision, results = results.Select(x => new { outcome = x.Outcome, reasonCode = x.Reason }) });
            }
        });

        app.MapPost("/folders/{id}/access-requests", (string id, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate)
            {
                if (!folder.Members.TryGetValue(p.UserId ?? "", out var member) || member.Pending)
                    return Auth.Error(403, "not_a_member", "Only a member asks for more access.");
                if (member.Role != "viewer") return Auth.Error(409, "already_contributor", "This member can already add files.");
                var added = AccessRequests.GetOrCreateValue(s).Add((folder.Id, member.UserId));
                return Results.Ok(new { folderId = folder.Id, status = added ? "requested" : "duplicate" });
            }
        });

        app.MapDelete("/folders/{id}/access-requests/{userId}", (string id, string userId, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, id, false, out var p, out var folder, out var fail)) return fail;
            if (!p.Bootstrap && p.UserId != folder.OwnerUserId) return Auth.Error(403, "owner_only", "Only the owner dismisses access requests.");
            lock (s.Gate)
                return AccessRequests.GetOrCreateValue(s).Remove((folder.Id, userId))
                    ? Results.Ok(new { folderId = folder.Id, userId, dismissed = true })
                    : Auth.Error(404, "access_request_not_found");
        });
    }

    static (string Outcome, string? Reason) Apply(RelayState s, string me, OperationRequest op)
    {
        static (string, string?) Result(string outcome, string? reason = null) => (outcome, reason);
        if (string.IsNullOrWhiteSpace(op.FolderId) || string.IsNullOrWhiteSpace(op.ContactUserId)
            || !s.Folders.TryGetValue(op.FolderId, out var folder))
            return Result("refused", "folder_not_found");
        if (folder.OwnerUserId != me) return Result("refused", "not_folder_manager");
        var has = folder.Members.TryGetValue(op.ContactUserId, out var member);
        switch (op.Operation)
        {
            case "grant":
                var role = op.Role switch { "member" => "editor", "viewer" => "viewer", _ => null };
                if (role is null) return Result("refused", "invalid_role");
                if (has) return Result("already_satisfied");
                s.EnsureUser(op.ContactUserId);
                folder.Members[op.ContactUserId] = new Member(op.ContactUserId, role, me, DateTimeOffset.UtcNow) { Pending = true };
                return Result("applied");
            case "revoke_invitation":
                if (!has) return Result("already_satisfied");
                if (!member!.Pending) return Result("refused", "invitation_already_accepted");
                Invites.WithdrawEmailed(s, folder.Id, op.ContactUserId);
                folder.Members.Remove(op.ContactUserId);
                return Result("applied");
            case "revoke_access":
                if (!has) return Result("already_satisfied");
                if (op.ContactUserId == folder.OwnerUserId) return Result("refused", "owner_cannot_leave");
                folder.Members.Remove(op.ContactUserId);
                AccessRequests.GetOrCreateValue(s).Remove((folder.Id, op.ContactUserId));
                return Result("applied");
            default:
                return Result("refused", "invalid_operation");
        }
    }
}
