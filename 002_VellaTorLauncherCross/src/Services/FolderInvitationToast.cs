using System.Collections.Generic;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pure text for the inbound-invitation balloon, kept here so the honest counts are testable
/// without Avalonia.
/// </summary>
internal static class FolderInvitationToast
{
    /// <summary>
    /// One invitation names its owner and folder, exactly as the row says; several collapse to an
    /// honest count rather than an arbitrary pick. Never implies that anything was accepted.
    /// </summary>
    public static string Body(
        IReadOnlyList<FolderAccessItem> fresh,
        IReadOnlyList<ContactListItem> contacts)
    {
        // Only a list of exactly one invitation is named. An empty list also takes the count
        // branch, with a count of zero. The owner label comes from ContactDisplayLabel, given the
        // contact list, the owner id and the row's own owner name.
        return fresh.Count == 1
            ? Loc.TF(
                "Contacts_Invitations_Toast_One",
                ContactDisplayLabel.ForAccount(
                    contacts,
                    fresh[0].OwnerUserId,
                    fresh[0].OwnerDisplayName),
                fresh[0].DisplayName)
            : Loc.TF("Contacts_Invitations_Toast_Many", fresh.Count);
    }
}
