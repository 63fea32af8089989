/*
 * Sends a two-file contact batch with the same helper flow as the sender tests, then receives it
 * on the contact's device. ContactBatchPollingService polls once with its loop disabled, reports
 * one verified offer and accepts it into a Received folder. The test then checks the bytes on
 * disk, the Transfers row's received status text, and the sender's delivery receipt for the first
 * slot.
 */
using RelayServer;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;
using VellaTor.Launcher.Cross.State;
using static VellaTor.Tests.Launcher.Transfers.ContactBatchTransferClientTests;

namespace VellaTor.Tests.Launcher.Transfers;

/// <summary>Contact batches received through the polling service from the in-process relay stand-in.</summary>
public sealed class ContactBatchPollingServiceTests
{
    [Fact]
    public async Task An_offered_contact_batch_is_accepted_into_the_received_folder_with_the_sent_bytes()
    {
        await using var relay = await StandInRelay.StartAsync("contact-batch-receive");
        var (work, url, state) = relay;
        using var benKey = DeviceKeyPair.Generate();
        var ana = await SignInAsync(url, state, "ana@example.test", "ana-laptop");
        var ben = await SignInAsync(url, state, "ben@example.test", "ben-desktop", benKey);
        // Adding the recipient to the sender's folder is what makes the two users contacts.
        MakeContacts(state, ana, ben);
        using var http = new HttpClient();

        // Ana sends two files.
        var control = Control(http, ana);
        var crypto = new ManualContactBatchE2eClient(url, Path.Combine(work, "staging"));
        var sender = new ContactBatchTransferClient(crypto, control, _ => { });
        // Item i holds 1500 × (i + 1) bytes, so a.bin has 1500 and b.bin has 3000, each with a
        // different byte pattern.
        var files = WriteItems(work, ["a.bin", "b.bin"], index => Enumerable.Range(0, 1500 * (index + 1)).Select(i => (byte)(i * 7 + index)).ToArray());
        var own = OwnClient(url, ana, Path.Combine(work, "ana"));
        var operation = await new BatchPayloadProvider(own, control, crypto).PrepareAsync(
            Operation(ana, ben.UserId) with { ClientBatchId = "batch-r", Items = files }, null,
            new BatchSendLimits(100, RelayState.MaxUploadBytes, RelayState.DefaultFreeRelayBytes), snapshot => snapshot, CancellationToken.None);
        operation = operation with { RemoteBatchId = await sender.CreateAsync(operation, CancellationToken.None) };
        foreach (var item in operation.Items) await sender.UploadAsync(operation, item, null, CancellationToken.None);
        await sender.CommitAsync(operation, CancellationToken.None);

        // Ben polls, sees the offer and accepts it.
        ReceivedTransferStore.PathOverride = Path.Combine(work, "received-transfers.json");
        var context = new TransferOperationContext(url, ben.UserId, ben.DeviceId, 1);
        // The recipient's session reads its registered key, writes into a Received folder under
        // the work directory, and returns a fixed name for any contact.
        var session = new ContactBatchReceiveSession(context,
            new ManualContactBatchE2eClient(url, Path.Combine(work, "ben-staging")) { ReadDeviceKey = () => benKey },
            Control(http, ben), Path.Combine(work, "Received"), (_, _) => Task.CompletedTask, () => true, _ => "Ana");
        IReadOnlyList<ContactBatchIncoming> offered = [];
        // Every poll gets the same session; the offered list is captured for the assertions, and
        // startLoop: false leaves polling to PollOnceAsync.
        using var service = new ContactBatchPollingService(_ => Task.FromResult(session),
            (_, incoming) => { offered = incoming; return Task.CompletedTask; }, (_, _) => Task.CompletedTask,
            new ReceivedTransferStore(), new ReceivedContactBatchStore(Path.Combine(work, "received-batches.json")), startLoop: false);

        // PollOnceAsync returns true for this poll.
        Assert.True(await service.PollOnceAsync(CancellationToken.None));
        var offer = Assert.Single(offered);
        // A Verified value is present on the offer.
        Assert.NotNull(offer.Verified);
        var result = await service.AcceptAsync(context, offer.Summary.BatchId, CancellationToken.None);

        // The accept produced no error and a receipt whose outcome is complete.
        Assert.Null(result.Error);
        Assert.Equal("complete", result.Receipt!.Outcome);
        foreach (var file in files)
            Assert.Equal(File.ReadAllBytes(file.SourcePath), File.ReadAllBytes(Path.Combine(result.Receipt.FinalFolder, file.LogicalFileName)));

        // Ben's Transfers row for the batch reads received, as its row builder words it.
        var row = new TransferViewModel { BatchStatus = ContactBatchHistoryProjection.Parent(result.Receipt) }
            .WithLocalizedText(transfer => transfer.StatusText = TransferActivityStatusText.For(transfer.BatchStatus!.Value));
        // The row's status text uses the same localized string as the Transfers_Received key.
        Assert.Equal(VellaTor.Core.Localization.Loc.T("Transfers_Received"), row.RowStatusText);

        // Ana's pending delivery receipt for an item (the Send footer's poll) now reads delivered.
        var transferId = result.Receipt.Manifest.Slots[0].TransferId!;
        var sent = await ManualTransferReceiver.FetchSentAsync(url, ana.DeviceId, transferId, () => Task.FromResult<string?>(ana.AccessToken),
            token => ContactClipboard.ContactClipboardOfferTests.Bearer(token, TimeSpan.FromSeconds(10)), CancellationToken.None);
        // The sender's sent history, fetched for one transfer id, now reads as Delivered.
        Assert.Equal(ManualTransferDeliveryStatus.Delivered, ManualTransferDeliveryReceipt.FromSentHistory(sent.Json!, transferId));
    }
}
