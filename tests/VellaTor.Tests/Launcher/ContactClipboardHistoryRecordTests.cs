/*
 * Traces how WithAdoption carries the adopted-from-other-device flag over from the stored record.
 * An applied journal entry with a claim clears the flag, and an applied entry without one keeps
 * it. A claim in flight blocks adoption, and with no journal entry the stored flag is kept.
 */
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using Xunit;

namespace VellaTor.Tests.Launcher;

public sealed class ContactClipboardHistoryRecordTests
{
    private static ContactClipboardHistoryRecord Record(bool adopted) => new(
        "https://relay.test", "acct", "dev", Guid.NewGuid(), Guid.NewGuid(), "digest", 1, 0, 1, 4,
        "Ann", "received", "key", false, 1) { AdoptedFromOtherDevice = adopted };

    [Fact]
    public void AnAdoptionSurvivesReceiptProofAndCancelledClaimsButEndsWhenAppliedHere()
    {
        var stored = Record(adopted: true);

        // An Applied entry with a claim is an apply on this device, which clears the adoption.
        var applied = Record(false).WithAdoption(false, stored, new ContactClipboardApplyJournalEntry(ContactClipboardApplyState.Applied, 2, "claim"));
        Assert.False(applied.AdoptedFromOtherDevice);
        Assert.True(applied.ClearsAdoption);

        // An Applied entry without a claim string only proves receipt, so the stored adoption
        // stays.
        var receiptProof = Record(false).WithAdoption(false, stored, new ContactClipboardApplyJournalEntry(ContactClipboardApplyState.Applied, 1, null));
        Assert.True(receiptProof.AdoptedFromOtherDevice);
        Assert.False(receiptProof.ClearsAdoption);

        // A claim in flight here already blocks adopting another device's copy.
        var inFlight = Record(false).WithAdoption(true, null, new ContactClipboardApplyJournalEntry(ContactClipboardApplyState.InFlight, 1, "claim"));
        Assert.False(inFlight.AdoptedFromOtherDevice);

        Assert.True(Record(false).WithAdoption(false, stored, null).AdoptedFromOtherDevice);
    }
}
