using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// Folds a save's answer into the picker still open: each row whose operation is now satisfied is
/// rebuilt at its new state, so it shows no pending change. Unsatisfied rows keep the user's toggle.
/// </summary>
public static class MembershipPickerReconciliation
{
    public static void Apply(
        IMembershipPickerViewModel picker, MembershipMutationReport report,
        ContactFolderSnapshot snapshot, ContactSnapshotHealth health)
    {
        foreach (var result in report.Results.Where(r => r.IsSatisfied))
        {
            var op = result.Operation;
            // A folder's picker lists people, a person's picker lists folders.
            var index = IndexOf(picker, op.ContactUserId);
            if (index < 0) index = IndexOf(picker, op.FolderId);
            if (index < 0) continue;
            var row = picker.Rows[index];
            var (state, role) = op.Operation == MembershipOperation.Grant
                ? (row.CurrentState is MembershipState.Active ? MembershipState.Active : MembershipState.Pending, op.GrantRole)
                : (MembershipState.None, row.CurrentRole);
            // A fresh snapshot that already lists the person on the folder is the better answer.
            if (health == ContactSnapshotHealth.Fresh && op.Operation == MembershipOperation.Grant
                && snapshot.Folders.FirstOrDefault(f => string.Equals(f.FolderId, op.FolderId, StringComparison.OrdinalIgnoreCase))
                    ?.People.FirstOrDefault(p => string.Equals(p.ContactUserId, op.ContactUserId, StringComparison.Ordinal)) is { } person)
                (state, role) = (person.State, person.Role);
            picker.Rows[index] = new MembershipPickerRowViewModel
            {
                TargetId = row.TargetId,
                TargetDisplayName = row.TargetDisplayName,
                TargetDetail = row.TargetDetail,
                TargetDetailResourceKey = row.TargetDetailResourceKey,
                TargetEmail = row.TargetEmail,
                IsPersonRow = row.IsPersonRow,
                CurrentState = state,
                CurrentRole = role,
                IsGrantIntended = state is MembershipState.Pending or MembershipState.Active,
            };
        }
    }

    private static int IndexOf(IMembershipPickerViewModel picker, string targetId)
    {
        for (var i = 0; i < picker.Rows.Count; i++)
            if (string.Equals(picker.Rows[i].TargetId, targetId, StringComparison.Ordinal)) return i;
        return -1;
    }
}
