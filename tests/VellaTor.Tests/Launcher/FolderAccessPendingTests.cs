/*
 * Tests how the folder access view merges memberships with outstanding invitations, and how a
 * contact's display label is chosen.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Xunit;

namespace VellaTor.Tests.Launcher;

public sealed class FolderAccessPendingTests
{
    [Fact]
    public void FromFolder_CountsAnInviteThatBecameAPendingMemberOnce_AndFlagsAnInviteToMyOwnAddress()
    {
        var folder = new FolderAccessItem("f1", "Photos", "/home/me/Photos", "me", "Me", isOwner: true, 1,
        [
            new FolderPersonAccess("f1", "Photos", "bob", FolderRole.Editor, MembershipState.Pending, false, "Bob", SourceInvitationId: "inv-bob"),
            new FolderPersonAccess("f1", "Photos", "carol", FolderRole.Reader, MembershipState.Active, false, "Carol"),
        ]);
        var invites = new[]
        {
            new PendingInviteViewModel { InviteId = "inv-bob", Email = "bob@example.test" },
            new PendingInviteViewModel { InviteId = "inv-me", Email = "Me@Example.test" },
        };
        var policy = new FolderActionPolicyResult(FolderManagementAvailability.Owner, true, true, true, true, false, true, true);

        var vm = FolderAccessViewModel.FromFolder(folder, [], new Dictionary<string, string>(), policy,
            outstandingInvitations: invites, selfEmail: "me@example.test");

        // Bob's pending membership came from inv-bob, so that invite is not listed again, and
        // carol comes before bob.
        Assert.Equal(["carol", "bob"], vm.Memberships.Select(p => p.ContactUserId));
        var invite = Assert.Single(vm.Invitations);
        // The invite to the user's own address matches despite its different case and is flagged
        // as a self invite.
        Assert.Equal("inv-me", invite.InviteId);
        Assert.True(invite.IsSelfInvite);
    }

    [Fact]
    public void ContactLabel_MintedAccountNameYieldsToEmail_ButARealNameDoesNot()
    {
        // The user-0123abcd name yields to the email, while the same name in upper case is kept,
        // so only the lower-case form counts as a minted name.
        Assert.Equal("bob@example.test", ContactDisplayLabel.Primary(null, "user-0123abcd", "bob@example.test"));
        Assert.Equal("Bob", ContactDisplayLabel.Primary(null, "Bob", "bob@example.test"));
        Assert.Equal("user-0123ABCD", ContactDisplayLabel.Primary(null, "user-0123ABCD", "bob@example.test"));
    }
}
