/*
 * Exercises how pending invites are sorted into folder invites. A scope is compared without regard
 * to case, and account invites are dropped. A blank scope is settled by asking the supplied
 * preview callback. If any preview fails, the whole refresh fails.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class FolderInvitationInventoryTests
{
    /// <summary>
    /// Builds a pending invite whose folder id is "f-" plus the invite id. Only the scope differs
    /// between invites, so each test can steer which branch an invite takes.
    /// </summary>
    private static PendingInviteDto Invite(string id, string? scope) => new(id, "f-" + id, "Docs", "a@example.com", scope, null);

    [Fact]
    public async Task ResolveAsync_KeepsFolderInvitesDropsAccountOnesAndAsksOnlyForBlankScopes()
    {
        var asked = new List<string>();
        var result = await FolderInvitationInventory.ResolveAsync(
            new PendingInvitesResponse([Invite("1", "FOLDER"), Invite("2", "account"), Invite("3", null)]),
            (id, _) =>
            {
                asked.Add(id);
                return Task.FromResult(InviteResult<InvitePreviewResponse>.Ok(new InvitePreviewResponse("folder", "Docs", "Laptop")));
            },
            CancellationToken.None);

        Assert.True(result.IsSuccess);
        // "FOLDER" is recognised without a preview and "account" is dropped without one, so only
        // invite 3, whose scope is null, reaches the callback.
        Assert.Equal(["3"], asked);
        Assert.Equal(["1", "3"], result.Value!.Invites.Select(i => i.InviteId));
        // Invite 1's upper-case scope and invite 3's preview-supplied scope both come out as
        // lower-case "folder".
        Assert.All(result.Value.Invites, i => Assert.Equal("folder", i.Scope));
    }

    [Fact]
    public async Task ResolveAsync_FailsWholeRefreshWhenAPreviewFails()
    {
        var result = await FolderInvitationInventory.ResolveAsync(
            new PendingInvitesResponse([Invite("1", "folder"), Invite("2", " ")]),
            (_, _) => Task.FromResult(InviteResult<InvitePreviewResponse>.Fail(InviteFailureReason.InviteExpired, "gone")),
            CancellationToken.None);

        // The single failed preview for the whitespace-scoped invite sinks the result, even though
        // invite 1 needed no preview. The failure reason is passed through unchanged.
        Assert.False(result.IsSuccess);
        Assert.Equal(InviteFailureReason.InviteExpired, result.FailureReason);
    }
}
