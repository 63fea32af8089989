using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using Xunit;

namespace VellaTor.Tests.Launcher.ContactClipboard;

public sealed class ContactClipboardHistoryStoreTests
{
    [Fact]
    public void A_stored_adoption_survives_later_rows_until_this_device_applies_and_other_owners_are_refused()
    {
        var context = new TransferOperationContext("https://relay.test", "acct", "dev", 1);
        var store = new ContactClipboardHistoryStore(Path.Combine(Directory.CreateTempSubdirectory("cc-history").FullName, "h.db"));
        var participant = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var row = new ContactClipboardHistoryRecord("https://relay.test", "acct", "dev", participant, Guid.NewGuid(),
            "digest", 1, (ulong)(now - 1000), 1, 4, "Ann", "received", "ContactClipboard_HistoryReceived", false, 1);
        bool Adopted() => store.Read(context, participant, now).Items.Single().AdoptedFromOtherDevice;

        Assert.True(store.Upsert(context, participant, [row with { AdoptedFromOtherDevice = true }], now, CancellationToken.None));
        Assert.True(store.Upsert(context, participant, [row], now, CancellationToken.None));
        Assert.True(Adopted());

        var stored = store.Read(context, participant, now).Items.Single();
        var appliedHere = row.WithAdoption(false, stored, new ContactClipboardApplyJournalEntry(ContactClipboardApplyState.Applied, 2, "claim"));
        Assert.True(store.Upsert(context, participant, [appliedHere], now, CancellationToken.None));
        Assert.False(Adopted());

        Assert.False(store.Upsert(context, participant, [row with { Account = "other" }], now, CancellationToken.None));
    }
}
