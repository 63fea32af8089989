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
}
