using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The pending side of one folder: people whose membership is still pending, plus outgoing
/// invitations that no pending membership came from yet (an invitation a membership names in
/// <see cref="FolderPersonAccess.SourceInvitationId"/> is the same person, counted once).
/// </summary>
public sealed class PendingFolderInvitations
{
    private PendingFolderInvitations(IReadOnlyList<FolderPersonAccess> memberships, IReadOnlyList<PendingInviteViewModel> invitations)
    {
        Memberships = memberships;
        Invitations = invitations;
    }

    public IReadOnlyList<FolderPersonAccess> Memberships { get; }
    public IReadOnlyList<PendingInviteViewModel> Invitations { get; }
    public int MembershipCount => Memberships.Count;
    public int InvitationCount => Invitations.Count;

    /// <summary>
    /// A pending member without a source invitation beside open invitations: whether they are
    /// the same person can't be told, so the counts may overlap.
    /// </summary>
    public bool HasUncorrelatedSources => Invitations.Count > 0 && Memberships.Any(m => string.IsNullOrEmpty(m.SourceInvitationId));

    /// <summary>
    /// Invitations that expired by <paramref name="learnedUtc"/> are dropped; this account is never
    /// its own pending member, and with <paramref name="accountEmail"/> an invitation to this
    /// account's own address is not counted.
    /// </summary>
    public static PendingFolderInvitations For(
        FolderAccessItem folder,
        IReadOnlyList<PendingInviteViewModel>? outstanding,
        DateTimeOffset? learnedUtc = null,
        string? verifiedUserId = null,
        string? accountEmail = null)
    {
        var memberships = folder.People
            .Where(p => p.State == MembershipState.Pending && !p.IsFolderOwner
                        && !string.Equals(p.ContactUserId, verifiedUserId, StringComparison.Ordinal))
            .ToList();
        var correlated = memberships.Select(m => m.SourceInvitationId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var invitations = (outstanding ?? Array.Empty<PendingInviteViewModel>())
            .Where(i => !correlated.Contains(i.InviteId))
            .Where(i => learnedUtc is not { } at || at == default || i.ExpiresAtUtc is not { } exp || exp > at)
            .Where(i => accountEmail is null || !IsSelf(i.Email, accountEmail))
            .ToList();
        return new PendingFolderInvitations(memberships, invitations);
    }

    /// <summary>True when the invitation address is this account's own email (case-insensitive).</summary>
    public static bool IsSelf(string? email, string? selfEmail)
        => !string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(selfEmail)
           && string.Equals(email.Trim(), selfEmail.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The one name every pending row shares (contact-book name first), or blank when they differ or none.</summary>
    public string FirstDisplayName(IReadOnlyDictionary<string, string> names)
    {
        var all = Memberships
            .Select(m => names.TryGetValue(m.ContactUserId, out var n) && !string.IsNullOrWhiteSpace(n) ? n : m.DisplayName ?? string.Empty)
            .Concat(Invitations.Select(i => i.DisplayName))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return all.Count == 1 ? all[0] : string.Empty;
    }
}
