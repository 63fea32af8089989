using System.Security.Cryptography;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using RelayServer;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using Xunit;
using static VellaTor.Tests.Launcher.Transfers.ContactBatchTransferClientTests;
using Run = VellaTor.Tests.Launcher.Views.AccountSettingsWindowTests.Run;

namespace VellaTor.Tests.Launcher.Views;

/// <summary>
/// Files between the window's account and a contact of it (carol, signed in beside it at the
/// in-process relay stand-in), driven through the window's Send and Transfers pages.
/// </summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class ContactTransfersWindowTests
{
    /// <summary>Carol, a contact of the window's account: she owns a folder the account is a member of.</summary>
    private static (EmailVerifyOutcome Carol, DeviceKeyPair Key, string UserId) AddContact(Run run)
    {
        run.AddEmail("window@example.test");
        var key = DeviceKeyPair.Generate();
        var carol = Task.Run(() => SignInAsync(run.Relay.Url, run.Relay.State, "carol@example.test", "carol-pc", key)).GetAwaiter().GetResult();
        string userId;
        lock (run.Relay.State.Gate)
        {
            userId = run.Saved("UserId");
            run.Relay.State.Folders.Values.First(f => f.OwnerUserId == carol.UserId).Members[userId] =
                new Member(userId, "editor", carol.UserId, DateTimeOffset.UtcNow);
        }
        return (carol, key, userId);
    }

    /// <summary>A device key a sender can seal to: a public key (SPKI), not the sign-in's stand-in.</summary>
    internal static bool Sealable(string? key)
    {
        using var recipient = System.Security.Cryptography.ECDiffieHellman.Create();
        try { recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key ?? ""), out _); return true; }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
    }

    /// <summary>The window started again, its contacts listing carol, on its Send page.</summary>
    private static void OpenSendPage(Run run)
    {
        run.Close();
        run.Open();
        run.Click("NavPeople");
        Run.WaitFor(() => run.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text?.Contains("carol") == true));
        run.Click("NavSend");
    }

    /// <summary>
    /// Picks the files and waits until they are listed, as a user does before choosing the recipient:
    /// a fresh pick clears the recipients chosen before its check of the files ends.
    /// </summary>
    private static void Pick(Run run, IReadOnlyList<string> paths)
    {
        VellaTor.Launcher.Cross.Diagnostics.QaPickerBridge.EnqueueFiles(paths);
        run.Click("BrowseButton");
        Run.WaitFor(() => run.Get<Button>("AddFilesButton") is { IsEffectivelyVisible: true, IsEnabled: true }, 120);
    }

    /// <summary>Ticks the contact's row of the Send page, the Contacts section opened where it is folded.</summary>
    private static void ChooseContact(Run run, string userId)
    {
        Control? Contact() => run.Window.GetVisualDescendants().OfType<Control>().FirstOrDefault(control =>
            control.IsEffectivelyVisible && AutomationProperties.GetAutomationId(control) == "SendToContact_" + userId);
        for (var end = DateTime.UtcNow.AddSeconds(30); Contact() is null && DateTime.UtcNow < end; Run.Pump(500))
            if (run.Window.GetVisualDescendants().OfType<Button>().Any(b => b.Name == "ContactsSectionHeader" && b.IsEffectivelyVisible))
                run.Click("ContactsSectionHeader");
        Contact()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.Pump(300);
    }

    /// <summary>Sends the files to carol from the Send page; gives the batch once the page reads that it waits for her to accept.</summary>
    private static string SendAwaitingAccept(Run run, string carolUserId, string userId, IReadOnlyList<string> paths)
    {
        Pick(run, paths);
        ChooseContact(run, carolUserId);
        run.Click("SendButton");
        Run.WaitFor(() => run.Get<TextBlock>("SendProgressText").Text == VellaTor.Core.Localization.Loc.T("Transfers_Status_SentWaitingForAccept"));
        lock (run.Relay.State.Gate)
            return run.Relay.State.ContactBatches.Values.Single(b => b.SenderUserId == userId && b.Status == "offered").Id;
    }

    /// <summary>Carol's own call on a batch of hers, as her launcher makes it.</summary>
    private static void AsCarol(Run run, EmailVerifyOutcome carol, string path)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, run.Relay.Url + path);
        request.Headers.Authorization = new("Bearer", carol.AccessToken);
        request.Headers.Add("X-Device-Id", carol.DeviceId);
        http.Send(request).EnsureSuccessStatusCode();
    }

    [AvaloniaFact]
    public void A_file_a_contact_sent_is_one_row_once_saved()
    {
        using var run = new Run();
        var (carol, key, userId) = AddContact(run);
        // Carol seals the file to the account's device key, which the window publishes after its
        // sign-in (the sign-in itself carries no key to seal to).
        Run.WaitFor(() =>
        {
            lock (run.Relay.State.Gate)
                return run.Relay.State.Devices.Values.Any(d => d.UserId == userId && Sealable(d.E2ePublicKey));
        });
        using (key)
        using (var http = new HttpClient())
        {
            // Carol sends one file, a batch of one as the Send page sends it.
            var work = run.Relay.Work;
            var control = Control(http, carol);
            var crypto = new ManualContactBatchE2eClient(run.Relay.Url, Path.Combine(work, "carol-staging"));
            var sender = new ContactBatchTransferClient(crypto, control, _ => { });
            var files = WriteItems(work, ["gamma.dat"], _ => Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
            Task.Run(async () =>
            {
                var operation = await new BatchPayloadProvider(OwnClient(run.Relay.Url, carol, Path.Combine(work, "carol")), control, crypto).PrepareAsync(
                    Operation(carol, userId) with { Items = files }, null,
                    new BatchSendLimits(100, RelayState.MaxUploadBytes, RelayState.DefaultFreeRelayBytes), snapshot => snapshot, CancellationToken.None);
                operation = operation with { RemoteBatchId = await sender.CreateAsync(operation, CancellationToken.None) };
                await sender.UploadAsync(operation, operation.Items[0], null, CancellationToken.None);
                await sender.CommitAsync(operation, CancellationToken.None);
            }).GetAwaiter().GetResult();
        }

        // The window's user saves it from Transfers.
        run.Click("NavTransfers");
        run.Click("RefreshButton");
        Button? Save() => run.Window.GetVisualDescendants().OfType<Button>().FirstOrDefault(button => button.IsEffectivelyVisible
            && AutomationProperties.GetAutomationId(button)?.StartsWith("AcceptOffer_", StringComparison.Ordinal) == true);
        Run.WaitFor(() => Save() is not null, 60);
        Save()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => Directory.EnumerateFiles(run.Profile, "gamma.dat", SearchOption.AllDirectories).Any());
        run.Click("RefreshButton");
        Run.Pump(3000);

        // The saved file is listed once: the batch's row, not also the file's receipt.
        Assert.Equal("1 transfer", run.Get<TextBlock>("TransferCountText").Text);
    }
    [AvaloniaFact]
    public void A_clipboard_offer_a_contact_sent_names_her_on_the_card_the_poll_builds()
    {
        using var run = new Run();
        var (carol, key, userId) = AddContact(run);
        key.Dispose();
        // The window started again lists carol among its contacts, as a user sees her before anything of hers arrives.
        run.Close();
        run.Open();
        run.Click("NavPeople");
        Run.WaitFor(() => run.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text?.Contains("carol") == true));
        using var wire = new ContactClipboardWireClient(run.Relay.Url, carol.AccessToken, carol.DeviceId, ContactClipboard.ContactClipboardOfferTests.Bearer);
        using var carolKeys = new ContactClipboardKeySet(ECDsa.Create(ECCurve.NamedCurves.nistP256), ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));
        // Carol seals her clipboard to the key set the window publishes after its sign-in.
        ContactClipboardKeySetDto? keys = null;
        Run.WaitFor(() => (keys = Task.Run(() => wire.GetKeySetAsync(ContactClipboardRoutes.ParticipantOf(userId), default)).GetAwaiter().GetResult().Value)
            is { State: "current" }, 60);
        Task.Run(async () =>
        {
            var published = (await wire.PublishOwnKeySetAsync(carolKeys.ExportPublic(), default)).Value!;
            using var bundle = ClipboardBundle.Create("meet at noon");
            var envelope = ContactClipboardEnvelope.Seal(keys!.ToPublicKeySet(), ClipboardBundleCodec.Encode(bundle));
            await wire.CreateOfferAsync(new ContactClipboardOfferCreate(Guid.NewGuid().ToString("D"), keys.ParticipantId,
                published.KeySetHash, keys.KeySetHash, bundle.Version, (uint)ClipboardBundleCodec.EncodedLength(bundle), ["text"],
                (ulong)DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(), Convert.ToBase64String(envelope),
                Convert.ToBase64String(carolKeys.Sign(envelope)), Convert.ToHexStringLower(SHA256.HashData(envelope))), default);
        }).GetAwaiter().GetResult();

        // The card as the window's incoming poll rebuilds it, read before anything else rebuilds it.
        var rows = (Dictionary<string, VellaTor.Launcher.Cross.ViewModels.ContactOfferViewModel>)typeof(MainWindow)
            .GetField("_contactClipboardOfferRows", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(run.Window)!;
        string? sender = null;
        run.Window.ContactClipboardLocalCommitBarrier = _ =>
        {
            sender ??= rows.Values.FirstOrDefault()?.SenderUserId;
            return Task.CompletedTask;
        };
        run.Click("NavTransfers");
        run.Click("RefreshButton");
        Run.WaitFor(() => sender is not null, 120);

        Assert.Equal(carol.UserId, sender);
    }

    [AvaloniaFact]
    public void Cancel_of_a_several_file_send_to_a_contact_ends_it_on_the_page()
    {
        using var run = new Run();
        var (carol, key, userId) = AddContact(run);
        key.Dispose();
        // Two files large enough to be on their way when Cancel is clicked.
        var files = new[] { "one.bin", "two.bin" }.Select((name, index) =>
        {
            var path = Path.Combine(run.Relay.Work, name);
            File.WriteAllBytes(path, Enumerable.Range(0, 48 << 20).Select(i => (byte)(i * 31 + index)).ToArray());
            return path;
        }).ToArray();

        // The account's contacts list her once the launcher starts again.
        OpenSendPage(run);
        void Send()
        {
            Pick(run, files);
            ChooseContact(run, carol.UserId);
            run.Get<Button>("SendButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        var withdrawn = VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_Toast");
        void EndsWithdrawn()
        {
            Run.WaitFor(() => !run.Get<Button>("ManualSendCancelButton").IsVisible);
            Run.Pump(1000);
            Assert.True(run.Window.IsVisible);
            Assert.Contains(withdrawn, run.Get<TextBlock>("SendProgressText").Text);
            // The footer says how it ended too.
            Assert.Equal(withdrawn, run.Get<TextBlock>("SendStatusText").Text);
        }

        // The files go to a contact as one collection; Cancel lands while it is on its way, and
        // the send's own run withdraws it (not a later recovery pass).
        Send();
        Run.WaitFor(() => { lock (run.Relay.State.Gate) return run.Relay.State.ContactBatches.Values.Any(b => b.SenderUserId == userId); });
        run.Click("ManualSendCancelButton");
        EndsWithdrawn();
        Assert.Contains("route=contact-account cancelled", File.ReadAllText(Path.Combine(run.Profile, "VellaTor", "launcher-diag.log")));

        // A new send starts after it, and a Cancel clicked as soon as it shows ("Checking files…")
        // ends it too: every batch the relay holds from the account is cancelled.
        var cancel = run.Get<Button>("ManualSendCancelButton");
        var clicked = false;
        cancel.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty && cancel.IsVisible && !clicked)
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    clicked = true;
                    cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                });
        };
        Send();
        Run.WaitFor(() => clicked);
        EndsWithdrawn();
        lock (run.Relay.State.Gate)
            Assert.All(run.Relay.State.ContactBatches.Values.Where(b => b.SenderUserId == userId), b => Assert.Equal("cancelled", b.Status));

        // Two other files to her wait for her to accept them, and read "2 of 2 delivered" once she
        // has saved both (her launcher acks each file).
        var batchId = SendAwaitingAccept(run, carol.UserId, userId, files.Select(file => file + ".txt").Select(path =>
        {
            File.WriteAllText(path, path);
            return path;
        }).ToList());
        for (var index = 0; index < 2; index++)
            AsCarol(run, carol, $"/manual-transfer-contact-batches/v1/{batchId}/items/{index}/ack");
        // The send looks its delivery up a minute after it was sent.
        var delivered = VellaTor.Core.Localization.Loc.TF("Send_BatchDeliveredCount", 2, 2);
        Run.WaitFor(() => run.Get<TextBlock>("SendProgressText").Text == delivered, 150);
        Assert.Equal(delivered, run.Get<TextBlock>("SendStatusText").Text);
    }

    [AvaloniaFact]
    public void A_several_file_send_the_contact_declines_reads_declined()
    {
        using var run = new Run();
        // She declines both (the call her launcher's Decline makes); the send's next lookup ends it declined.
        SendTwoFilesCarolDeclines(run);
        var declined = VellaTor.Core.Localization.Loc.T("Transfers_Outcome_Declined");
        Run.WaitFor(() => run.Get<TextBlock>("SendProgressText").Text == declined, 150);
        Assert.Equal(declined, run.Get<TextBlock>("SendStatusText").Text);
        run.Click("NavTransfers");
        Run.WaitFor(() => ShowsTwoFileRow(run, declined));
        Assert.Null(Recall(run));

        // The account's other device lists it from the account's send history, declined too.
        run.Close();
        run.StartDevice("other-device");
        run.AddEmail("window@example.test", taken: true);
        run.Click("NavTransfers");
        Run.WaitFor(() => Shows(run, declined));
        Assert.Null(Recall(run));
    }

    /// <summary>Sends two files to carol, a new contact, from the Send page; she declines them on the relay.</summary>
    private static void SendTwoFilesCarolDeclines(Run run)
    {
        var (carol, key, userId) = AddContact(run);
        key.Dispose();
        OpenSendPage(run);
        var batchId = SendAwaitingAccept(run, carol.UserId, userId, TwoFiles(run, ""));
        AsCarol(run, carol, $"/manual-transfer-contact-batches/v1/{batchId}/decline");
    }

    /// <summary>Two small files to send, their names led by <paramref name="prefix"/>.</summary>
    private static List<string> TwoFiles(Run run, string prefix) => new[] { "one.txt", "two.txt" }.Select(name =>
    {
        var path = Path.Combine(run.Relay.Work, prefix + name);
        File.WriteAllText(path, name);
        return path;
    }).ToList();

    /// <summary>Whether a visible text in the window reads <paramref name="text"/>.</summary>
    private static bool Shows(Run run, string text) => run.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == text);

    /// <summary>Whether a Transfers row of a two-file send reads <paramref name="outcome"/>.</summary>
    private static bool ShowsTwoFileRow(Run run, string outcome) => Shows(run, VellaTor.Core.Localization.Loc.TF("Send_BatchSelectionSummary", 2, outcome));

    /// <summary>The Recall button shown on a Transfers row, if any.</summary>
    private static Button? Recall(Run run) => run.Window.GetVisualDescendants().OfType<Button>().FirstOrDefault(button => button.IsEffectivelyVisible
        && AutomationProperties.GetAutomationId(button)?.StartsWith("RecallBatch_", StringComparison.Ordinal) == true);

    [AvaloniaFact]
    public void A_send_waiting_for_the_contact_to_accept_is_recalled_from_Transfers_here_and_on_the_other_device()
    {
        using var run = new Run();
        var (carol, key, userId) = AddContact(run);
        key.Dispose();
        OpenSendPage(run);
        string Status(string batchId) { lock (run.Relay.State.Gate) return run.Relay.State.ContactBatches[batchId].Status; }
        var withdrawn = VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_Toast");

        // The send's own row offers Recall while she has not accepted it; the relay withdraws it.
        var first = SendAwaitingAccept(run, carol.UserId, userId, TwoFiles(run, "a-"));
        run.Click("NavTransfers");
        Run.WaitFor(() => Recall(run) is not null);
        Recall(run)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => Status(first) == "recalled");
        Run.WaitFor(() => ShowsTwoFileRow(run, withdrawn) && Recall(run) is null);

        // A second one is recalled from the account's send history on the account's other device.
        run.Click("NavSend");
        var second = SendAwaitingAccept(run, carol.UserId, userId, TwoFiles(run, "b-"));
        run.Close();
        run.StartDevice("other-device");
        run.AddEmail("window@example.test", taken: true);
        run.Click("NavTransfers");
        Run.WaitFor(() => Recall(run) is not null, 60);
        Assert.EndsWith(second, AutomationProperties.GetAutomationId(Recall(run)!));
        Recall(run)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => Status(second) == "recalled");
        Run.WaitFor(() => Recall(run) is null && run.Window.GetVisualDescendants().OfType<TextBlock>().Count(t => t.IsEffectivelyVisible && t.Text == VellaTor.Core.Localization.Loc.T("Transfers_Outcome_Withdrawn")) == 2, 60);
    }

    /// <summary>
    /// Sends two files to carol from the account's other device (its sign-in lists her), and closes
    /// the launcher while she has not accepted them; gives the batch.
    /// </summary>
    private static string SendThenClose(Run run, string carolUserId, string userId)
    {
        run.StartDevice("other-device");
        run.AddEmail("window@example.test", taken: true);
        run.Click("NavSend");
        var batchId = SendAwaitingAccept(run, carolUserId, userId, TwoFiles(run, ""));
        run.Close();
        return batchId;
    }

    [AvaloniaFact]
    public void A_send_made_before_a_restart_is_recalled_after_it()
    {
        using var run = new Run();
        var (carol, key, userId) = AddContact(run);
        key.Dispose();
        var batchId = SendThenClose(run, carol.UserId, userId);

        // Started again, the launcher's Recall on its row withdraws it on the relay.
        run.Open();
        run.Click("NavTransfers");
        Run.WaitFor(() => Recall(run) is not null, 60);
        Recall(run)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => { lock (run.Relay.State.Gate) return run.Relay.State.ContactBatches[batchId].Status == "recalled"; });
        Run.WaitFor(() => ShowsTwoFileRow(run, VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_Toast")) && Recall(run) is null);
        // The recall withdrew it: no toast says it was already gone.
        Assert.NotEqual(VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_Gone"), run.Window.FindControl<TextBlock>("InAppNotificationBody")!.Text);
    }

    [AvaloniaFact]
    public void A_recall_just_after_the_contact_declined_reads_declined()
    {
        using var run = new Run();
        // She declines it, and Recall is pressed before the send's next lookup: the relay's answer says declined.
        SendTwoFilesCarolDeclines(run);
        run.Click("NavTransfers");
        Run.WaitFor(() => Recall(run) is not null);
        Recall(run)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => run.Window.FindControl<TextBlock>("InAppNotificationBody")!.Text == VellaTor.Core.Localization.Loc.T("Transfers_Withdraw_Declined"));
        Run.WaitFor(() => ShowsTwoFileRow(run, VellaTor.Core.Localization.Loc.T("Transfers_Outcome_Declined")));
    }

    [AvaloniaFact]
    public void A_send_the_contact_declined_while_the_launcher_was_closed_reads_declined_once_it_is_back()
    {
        using var run = new Run();
        var (carol, key, userId) = AddContact(run);
        key.Dispose();
        var batchId = SendThenClose(run, carol.UserId, userId);
        AsCarol(run, carol, $"/manual-transfer-contact-batches/v1/{batchId}/decline");

        // Started again, the launcher's next lookup of the send finds it declined.
        run.Open();
        run.Click("NavTransfers");
        Run.WaitFor(() => ShowsTwoFileRow(run, VellaTor.Core.Localization.Loc.T("Transfers_Outcome_Declined")), 150);
    }
}
