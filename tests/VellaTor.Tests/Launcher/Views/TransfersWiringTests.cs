/*
 * Drives the launcher window headlessly to check three wirings of the transfers page. Its
 * send-a-file button routes the shell to the send page. A later refresh lists a batch added to the
 * relay's state after the first pass. A file that another device of the same account sends is
 * saved by the window's inbox poll, and no missing-received-folder message is logged. The last two
 * tests run through AccountSettingsWindowTests.Run and change its relay state under the Gate lock.
 * Helpers imported from ContactBatchTransferClientTests build the sending side's control, client
 * and planned operation.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using Xunit;
using static VellaTor.Tests.Launcher.Transfers.ContactBatchTransferClientTests;

namespace VellaTor.Tests.Launcher.Views;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, so these share the app data variable with
/// others in it one at a time.
/// </summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class TransfersWiringTests
{
    [AvaloniaFact]
    public void The_transfers_page_send_a_file_button_opens_the_send_page_of_the_window() => HeadlessWindow.WithWindow((window, _) =>
    {
        var shell = window.FindControl<AppShell>("Shell")!;
        shell.NavigateTo("transfers");
        // RunJobs drains queued dispatcher work, so the page has rendered before its button is
        // searched for.
        Dispatcher.UIThread.RunJobs();
        var sendFile = window.GetVisualDescendants().OfType<Button>().First(button => button.Name == "TransfersSendFileButton");

        // Raises the routed click event directly rather than simulating pointer input.
        sendFile.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Runs the jobs the click queued, so the route change is in place before the assertion.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("send", shell.CurrentRoute);
    });

    [AvaloniaFact]
    public void Transfers_Refresh_lists_a_new_send_while_the_contact_clipboard_poll_runs()
    {
        using var run = new AccountSettingsWindowTests.Run();
        run.Click("NavTransfers");
        AccountSettingsWindowTests.Run.Pump(3000);
        // This full pass, with the account participant bound, starts the contact clipboard poll loop.
        run.Click("RefreshButton");
        AccountSettingsWindowTests.Run.Pump(2000);
        // A send this device made after the first pass (the relay's sent list names it).
        lock (run.Relay.State.Gate)
        {
            // Uses the first registered device as both sender and receiver of the batch.
            var device = run.Relay.State.Devices.Values.First();
            // The batch is written straight into the relay's state, bypassing the upload
            // endpoints. Its one slot carries transfer id t_later and file name later.txt.
            run.Relay.State.Batches["b_later"] = new RelayServer.TransferBatch
            {
                Id = "b_later", ClientBatchId = "c_later", UserId = device.UserId, SenderDeviceId = device.Id, ReceiverDeviceId = device.Id,
                Slots = [new RelayServer.BatchSlot(0, "later.txt", 5, "h", null) { TransferId = "t_later" }],
            };
        }

        // The second refresh must pick up the new batch even though the first refresh started the
        // poll loop.
        run.Click("RefreshButton");

        // Passes only once a visible TextBlock shows the new file name, with 10 given as the wait
        // limit.
        AccountSettingsWindowTests.Run.WaitFor(() => run.Window.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.IsEffectivelyVisible && t.Text == "later.txt"), 10);
    }

    [AvaloniaFact]
    public void A_first_receive_on_a_fresh_profile_saves_to_the_default_folder_without_calling_it_unavailable()
    {
        using var run = new AccountSettingsWindowTests.Run();
        run.AddEmail("window@example.test");
        // The account's user id saved by the window, used below to find the window's own device
        // among the relay's devices.
        var userId = run.Saved("UserId");
        // The account's laptop sends this device a file, sealed to the key the window publishes after its sign-in.
        using var laptopKey = DeviceKeyPair.Generate();
        // Runs the sign-in on the thread pool and blocks until it ends, so its awaits do not wait
        // on the blocked UI thread.
        var laptop = Task.Run(() => SignInAsync(run.Relay.Url, run.Relay.State, "window@example.test", "laptop", laptopKey)).GetAwaiter().GetResult();
        string? device = null;
        // Waits until the relay lists a device of the same user, other than the laptop, whose
        // published key passes Sealable, and captures its id.
        AccountSettingsWindowTests.Run.WaitFor(() =>
        {
            lock (run.Relay.State.Gate)
                return (device = run.Relay.State.Devices.Values.FirstOrDefault(d => d.UserId == userId && d.Id != laptop.DeviceId
                    && ContactTransfersWindowTests.Sealable(d.E2ePublicKey))?.Id) is not null;
        });
        using var http = new HttpClient();
        var control = Control(http, laptop);
        var client = new OwnBatchTransferClient(run.Relay.Url, control, _ => { });
        // Starts from the helper's planned operation from laptop to that device. It overrides the
        // route kind and destination, and gives it a single notes.txt item containing hello.
        var planned = Operation(laptop, device!) with
        {
            RouteKind = "own-device", Destination = new BatchSendDestination("device", device!, "Window"),
            Items = WriteItems(run.Relay.Work, ["notes.txt"], _ => "hello"u8.ToArray()),
        };
        // Prepares the payload with the laptop's key and the limits from the eligibility check,
        // creates the batch, uploads the only item and commits, in that order. Each step uses the
        // snapshot returned by the step before.
        Task.Run(async () =>
        {
            var operation = await new BatchPayloadProvider(OwnClient(run.Relay.Url, laptop, Path.Combine(run.Relay.Work, "laptop"), laptopKey), control)
                .PrepareAsync(planned, null, await client.CheckEligibilityAsync(planned, CancellationToken.None), snapshot => snapshot, CancellationToken.None);
            // The relay's batch id from CreateAsync goes onto the snapshot that the upload and
            // commit then use.
            operation = operation with { RemoteBatchId = await client.CreateAsync(operation, CancellationToken.None) };
            await client.UploadAsync(operation, operation.Items[0], null, CancellationToken.None);
            await client.CommitAsync(operation, CancellationToken.None);
        }).GetAwaiter().GetResult();

        // The window's inbox poll (once a minute) saves it to the default received folder, which did
        // not exist yet: no fallback to that same folder is reported.
        AccountSettingsWindowTests.Run.WaitFor(() => Directory.EnumerateFiles(run.Profile, "notes.txt", SearchOption.AllDirectories).Any(), 90);
        // Reads the launcher's diagnostic log in the profile and checks that the missing-folder
        // message is absent.
        Assert.DoesNotContain("configured received folder is missing", File.ReadAllText(Path.Combine(run.Profile, "VellaTor", "launcher-diag.log")));
    }
}
