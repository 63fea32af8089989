using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using Xunit;
using Run = VellaTor.Tests.Launcher.Views.AccountSettingsWindowTests.Run;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class SendLinkWindowTests
{
    [AvaloniaFact]
    public void The_Send_page_Copy_puts_the_link_with_its_key_on_the_clipboard_after_the_list_refresh()
    {
        var clipboard = Directory.CreateTempSubdirectory("vt-clip-").FullName;
        Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, clipboard);
        try
        {
            using var run = new Run();
            var file = Path.Combine(run.Relay.Work, "shared.txt");
            File.WriteAllText(file, "the shared bytes");
            run.Click("NavSend");
            QaPickerBridge.EnqueueFiles([file]);
            run.Click("BrowseButton");
            Run.WaitFor(() => run.Get<Button>("ShareLinkEntryButton").IsEnabled && run.Get<Button>("BrowseButton").IsVisible == false);
            run.Click("ShareLinkEntryButton");
            run.Click("SendButton");
            // The link is made, then the page takes its row from the relay's list; the "Link" card follows.
            Run.WaitFor(() => run.Get<TextBlock>("InAppNotificationTitle").Text == Loc.T("Main_ToastTitle_Link"), 60);

            run.Click("LinkCopyButton");
            Run.WaitFor(() => IsolatedClipboardBackend.TryGetText() is not null);

            Assert.Contains("#k=", IsolatedClipboardBackend.TryGetText());
            Assert.Equal(run.Get<TextBox>("LinkUrlTextBox").Text, IsolatedClipboardBackend.TryGetText());
        }
        finally
        {
            Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, null);
            Directory.Delete(clipboard, true);
        }
    }
}
