/*
 * Checks that a history row can be deleted only under the exact context it was recorded in,
 * generation included. It also checks that a remembered skip-confirmation choice applies only to
 * the same account, relay and device.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class ClipboardHistoryDeletionTests
{
    private static readonly TransferOperationContext Current = new("http://127.0.0.1:5080", "u-1", "dev-1", 7);

    [Fact]
    public void RowsAndRememberedChoicesBelongToOneAccountRelayDeviceAndGeneration()
    {
        Assert.True(ClipboardHistoryDeletion.CanDeleteRow(Current with { }, Current, rowStillPresent: true));
        Assert.False(ClipboardHistoryDeletion.CanDeleteRow(Current with { Generation = 6 }, Current, rowStillPresent: true));
        Assert.False(ClipboardHistoryDeletion.CanDeleteRow(null, Current, rowStillPresent: true));

        // The account id case and a trailing slash on the relay differ from the current context,
        // yet the choice still matches.
        var remembered = new ClipboardHistoryDeletePreference("U-1", "http://127.0.0.1:5080/", "dev-1");
        Assert.False(ClipboardHistoryDeletion.ShouldConfirm(remembered, Current));
        Assert.True(ClipboardHistoryDeletion.ShouldConfirm(remembered, Current with { Device = "dev-2" }));
        Assert.True(ClipboardHistoryDeletion.ShouldConfirm(remembered, Current with { Owner = null }));
    }
}
