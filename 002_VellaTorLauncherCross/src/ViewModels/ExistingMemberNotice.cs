using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>A person an invite was sent to who turned out to hold access to the folder already.</summary>
public sealed record ExistingMemberNotice(string PersonName, string FolderName)
{
    /// <summary>Localized note led by "person (folder): "; blank parts are left out.</summary>
    public string Message
    {
        get
        {
            var who = string.Join(" ", new[] { PersonName?.Trim(), string.IsNullOrWhiteSpace(FolderName) ? null : "(" + FolderName.Trim() + ")" }
                .Where(s => !string.IsNullOrEmpty(s)));
            var text = Loc.T("Access_AlreadyMemberGuidance");
            return who.Length == 0 ? text : who + ": " + text;
        }
    }
    /// <summary>
    /// Grants the relay answered as already satisfied: the person held access before this save.
    /// Names come from the roster captured before the save, else the current snapshot; the folder
    /// name only from a fresh snapshot's listing.
    /// </summary>
    public static IReadOnlyList<ExistingMemberNotice> For(
        MembershipMutationReport report, ContactFolderSnapshot snapshot, ContactSnapshotHealth health,
        IReadOnlyDictionary<string, string> recipientNames) =>
        report.Results
            .Where(r => r.Outcome == MembershipMutationOutcome.AlreadySatisfied && r.Operation.Operation == MembershipOperation.Grant)
            .Select(r => new ExistingMemberNotice(
                recipientNames.TryGetValue(r.Operation.ContactUserId, out var name) && !string.IsNullOrWhiteSpace(name)
                    ? name
                    : snapshot.Contacts.FirstOrDefault(c => string.Equals(c.ContactUserId, r.Operation.ContactUserId, StringComparison.Ordinal))?.DisplayLabel ?? string.Empty,
                health == ContactSnapshotHealth.Fresh
                    ? snapshot.Folders.FirstOrDefault(f => string.Equals(f.FolderId, r.Operation.FolderId, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? string.Empty
                    : string.Empty))
            .Distinct()
            .ToArray();
}
