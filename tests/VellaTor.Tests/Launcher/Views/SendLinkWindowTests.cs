/*
 * Drives the launcher window headlessly against the in-process relay through the Send page, making
 * share links from files that QaPickerBridge hands to the Browse click instead of a real dialog.
 * Each test opens a Run, which exposes the window and the relay's work folder, and disposes it at
 * the end. One test checks what Copy puts on a clipboard redirected to a temp folder. The other
 * revokes each link from Manage relay and checks the relay then answers its address with Gone.
 */
using System.Net;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using Xunit;
using Run = VellaTor.Tests.Launcher.Views.AccountSettingsWindowTests.Run;

namespace VellaTor.Tests.Launcher.Views;

/// <summary>
/// The shared xUnit collection keeps these tests from running alongside the collection's other
/// classes, which matters because the clipboard test changes a process-wide environment variable.
/// </summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class SendLinkWindowTests
{
    [AvaloniaFact]
    public void The_Send_page_Copy_puts_the_link_with_its_key_on_the_clipboard_after_the_list_refresh()
    {
        var clipboard = Directory.CreateTempSubdirectory("vt-clip-").FullName;
        // The variable is set before the Run is made; copies then land in this temp folder, where
        // IsolatedClipboardBackend.TryGetText reads them.
        Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, clipboard);
        try
        {
            using var run = new Run();
            var file = Path.Combine(run.Relay.Work, "shared.txt");
            File.WriteAllText(file, "the shared bytes");
            run.Click("NavSend");
            // The file is queued before Browse is clicked, so the click's picker takes it.
            QaPickerBridge.EnqueueFiles([file]);
            run.Click("BrowseButton");
            // Share link enabled and Browse hidden together show that the pick has landed on the
            // page.
            Run.WaitFor(() => run.Get<Button>("ShareLinkEntryButton").IsEnabled && run.Get<Button>("BrowseButton").IsVisible == false);
            run.Click("ShareLinkEntryButton");
            run.Click("SendButton");
            // The link is made, then the page takes its row from the relay's list; the "Link" card follows.
            Run.WaitFor(() => run.Get<TextBlock>("InAppNotificationTitle").Text == Loc.T("Main_ToastTitle_Link"), 60);

            run.Click("LinkCopyButton");
            // The copy can arrive after the click returns, so the test waits for any text before
            // asserting.
            Run.WaitFor(() => IsolatedClipboardBackend.TryGetText() is not null);

            // The copied link carries the key in its "#k=" fragment and must match the link box
            // exactly.
            Assert.Contains("#k=", IsolatedClipboardBackend.TryGetText());
            Assert.Equal(run.Get<TextBox>("LinkUrlTextBox").Text, IsolatedClipboardBackend.TryGetText());
        }
        finally
        {
            // Runs even on failure, clearing the variable and removing the folder with its
            // contents.
            Environment.SetEnvironmentVariable(IsolatedClipboardBackend.DirectoryVariable, null);
            Directory.Delete(clipboard, true);
        }
    }

    [AvaloniaFact]
    public void Manage_relay_lists_the_links_and_each_Revoke_takes_its_link_off_until_the_list_reads_empty()
    {
        using var run = new Run();
        run.Click("NavSend");
        // Maps each file name to the link made for it.
        var links = new Dictionary<string, string>();
        foreach (var name in new[] { "alpha.txt", "beta.txt" })
        {
            var file = Path.Combine(run.Relay.Work, name);
            File.WriteAllText(file, "the shared bytes of " + name);
            QaPickerBridge.EnqueueFiles([file]);
            run.Click("BrowseButton");
            Run.WaitFor(() => run.Get<Button>("ShareLinkEntryButton").IsEnabled && run.Get<Button>("BrowseButton").IsVisible == false);
            run.Click("ShareLinkEntryButton");
            run.Click("SendButton");
            // After the first pass the box still shows the previous link, so the wait also
            // requires a URL not yet recorded.
            Run.WaitFor(() => run.Get<TextBox>("LinkUrlTextBox").Text is { Length: > 0 } url && !links.ContainsValue(url), 60);
            links[name] = run.Get<TextBox>("LinkUrlTextBox").Text!;
        }

        // The link's Details opens Manage relay, its list filled from the relay.
        run.Click("LinkDetailsButton");
        var list = run.Get<ItemsControl>("ManageRelayLinksList");
        // Waits until every file name shows among the list's texts.
        Run.WaitFor(() => links.Keys.All(Texts(list).Contains));
        using var http = new HttpClient();
        foreach (var (name, url) in links)
        {
            // A row is the first Grid holding a TextBlock with the file name; Single requires that
            // row to have exactly one button.
            var row = list.GetVisualDescendants().OfType<Grid>().First(g => g.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == name));
            row.GetVisualDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Button? confirm = null;
            // The confirm button sits in a window the main window owns, so the owned windows are
            // searched by automation id.
            Run.WaitFor(() => (confirm = run.Window.OwnedWindows.SelectMany(w => w.GetVisualDescendants()).OfType<Button>()
                .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == "ShareLinkRevokeConfirmButton")) is not null);
            confirm!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Run.WaitFor(() => !Texts(list).Contains(name));
            // The '#' fragment is cut off, leaving the address the relay serves; a revoked link
            // must answer 410 Gone.
            Assert.Equal(HttpStatusCode.Gone, http.GetAsync(url.Split('#')[0]).GetAwaiter().GetResult().StatusCode);
        }
        Assert.True(run.Get<TextBlock>("ManageRelayEmptyText").IsEffectivelyVisible);
    }

    /// <summary>
    /// Collects the text of every TextBlock under the control, nulls included.
    /// </summary>
    private static List<string?> Texts(Control list) => list.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

}
