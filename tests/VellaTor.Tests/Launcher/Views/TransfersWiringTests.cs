using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class TransfersWiringTests
{
    [AvaloniaFact]
    public void The_transfers_page_send_a_file_button_opens_the_send_page_of_the_window() => HeadlessWindow.WithWindow((window, _) =>
    {
        var shell = window.FindControl<AppShell>("Shell")!;
        shell.NavigateTo("transfers");
        Dispatcher.UIThread.RunJobs();
        var sendFile = window.GetVisualDescendants().OfType<Button>().First(button => button.Name == "TransfersSendFileButton");

        sendFile.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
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
            var device = run.Relay.State.Devices.Values.First();
            run.Relay.State.Batches["b_later"] = new RelayServer.TransferBatch
            {
                Id = "b_later", ClientBatchId = "c_later", UserId = device.UserId, SenderDeviceId = device.Id, ReceiverDeviceId = device.Id,
                Slots = [new RelayServer.BatchSlot(0, "later.txt", 5, "h", null) { TransferId = "t_later" }],
            };
        }

        run.Click("RefreshButton");

        AccountSettingsWindowTests.Run.WaitFor(() => run.Window.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.IsEffectivelyVisible && t.Text == "later.txt"), 10);
    }
}
