/*
 * Tests of the window's Devices page and the flows around it. Some tests open a HeadlessWindow
 * with no relay listening and reach private MainWindow members through reflection with the Private
 * flags. The others use a Run against a relay whose in-process state they change directly, such as
 * renaming a device or deleting the account. Each then waits for the window to read the roster
 * again and show the change.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Tests.Launcher.Transfers;
using Xunit;
using Run = VellaTor.Tests.Launcher.Views.AccountSettingsWindowTests.Run;

namespace VellaTor.Tests.Launcher.Views;

[Collection("VELLATOR_APPDATA_DIR")]
public class MainWindowDevicesClipboardTests
{
    [AvaloniaFact]
    public void The_devices_pages_join_button_opens_the_windows_join_panel() => HeadlessWindow.WithWindow((window, _) =>
    {
        // The page is reached through its nav button, and jobs are run so the DevicesView exists
        // before Single looks for it.
        window.GetVisualDescendants().OfType<Button>().First(button => button.Name == "NavDevices")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var page = window.GetVisualDescendants().OfType<DevicesView>().Single();

        page.FindControl<Button>("DevicesJoinWithLinkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The overlay is asserted without pumping, so the window is expected to show it within the
        // click handler.
        Assert.True(window.FindControl<Grid>("JoinFolderOverlay")!.IsVisible);
    });

    /// <summary>
    /// Only instance members are found with these flags; static private members are not.
    /// </summary>
    private const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    private static void Pump()
    {
        // Ten rounds of running jobs with 20 ms sleeps, about 200 ms, let work posted to a later
        // dispatcher turn run.
        for (var i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(20); }
    }

    [AvaloniaFact]
    public void A_key_checks_ready_result_stays_when_the_keys_are_noted_ready() => HeadlessWindow.WithWindow((window, _) =>
    {
        window.GetVisualDescendants().OfType<Button>().First(button => button.Name == "NavDevices")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var page = window.GetVisualDescendants().OfType<DevicesView>().Single();
        // The check's Ready result is set first; noting the keys ready afterwards must not replace
        // it.
        page.SetKeyRecoveryStatus("Keys are ready.", DevicesView.KeyStatusKind.Ready);

        // The check notes the keys ready, which clears the recovery state on a later turn.
        typeof(MainWindow).GetMethod("NoteOwnDeviceKeyReady", Private)!.Invoke(window, null);
        Pump();

        Assert.Equal("Ready", page.KeyStatusColumnForTest().Headline);
    });

    [AvaloniaFact]
    public void Disconnecting_a_tunnel_by_hand_closes_its_guide_instead_of_calling_it_unexpected() => HeadlessWindow.WithWindow((window, _) =>
    {
        // The guide's command device is set to dev-b so the disconnect request below, for the same
        // device and with a null sender, is the one the guide belongs to.
        typeof(MainWindow).GetField("_remoteAccessCommandDeviceId", Private)!.SetValue(window, "dev-b");
        var guide = window.FindControl<Grid>("RemoteAccessGuideOverlay")!;
        guide.IsVisible = true;

        typeof(MainWindow).GetMethod("RemoteDisconnectRequestedFromDevicesView", Private)!.Invoke(window, [null, "dev-b"]);

        Assert.False(guide.IsVisible);
        // A null intro text is read as empty, so DoesNotContain still passes.
        Assert.DoesNotContain("unexpectedly", window.FindControl<TextBlock>("RemoteAccessGuideIntroText")!.Text ?? "");
    });

    [AvaloniaFact]
    public void Checking_sync_the_clipboard_turns_clipboard_sync_on_and_saves_it() => HeadlessWindow.WithWindow((window, dir) =>
    {
        // Setting IsChecked directly, not by a click, is what must turn sync on and save it.
        window.GetVisualDescendants().OfType<CheckBox>().Single(c => c.Name == "ClipboardSyncCheckBox").IsChecked = true;

        var settings = Path.Combine(dir, "launcher-settings.json");
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // The settings file is polled for up to 20 seconds; the match needs the space after the
        // colon, so it relies on the file being written indented.
        while (!(File.Exists(settings) && File.ReadAllText(settings).Contains("\"EnableClipboardSync\": true")) && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Assert.Contains("\"EnableClipboardSync\": true", File.ReadAllText(settings));
    });

    [AvaloniaFact]
    public void This_device_renamed_from_another_device_shows_the_new_name_on_its_Devices_page()
    {
        using var run = new Run();
        // The account's other device renamed this one on the relay.
        lock (run.Relay.State.Gate) run.Relay.State.Devices.Values.Single().Name = "w5f-laptop-B";

        run.Click("NavDevices");
        // Up to 60 seconds are allowed for the page to read the renamed device back from the
        // relay.
        Run.WaitFor(() => run.Get<TextBlock>("ThisDeviceNameText").Text == "w5f-laptop-B", 60);
    }

    [AvaloniaFact]
    public void A_device_that_signs_in_with_Add_devices_link_is_announced_as_added()
    {
        using var run = new Run();
        // The roster the Devices page reads first is this session's baseline.
        run.Click("NavDevices");
        // The empty roster the page shows first is the baseline that later roster reads are
        // compared against.
        Run.WaitFor(() => run.Get<StackPanel>("NoDevicesPanel").IsEffectivelyVisible, 60);
        run.Click("DevicesAddDeviceButton");
        // The link box fills asynchronously, so it is polled until it parses; it is parsed again
        // below to get the auth id and secret.
        Run.WaitFor(() => AuthLinkParser.TryParse(run.Get<TextBox>("AddDeviceLinkTextBox").Text, out _, out _));
        AuthLinkParser.TryParse(run.Get<TextBox>("AddDeviceLinkTextBox").Text, out var authId, out var secret);

        // The new device opens the link.
        using var key = VellaTor.Core.Crypto.DeviceKeyPair.Generate();
        // The verify call runs on a pool thread because the UI thread is blocked by this test; it
        // joins as dev-b named B-laptop with a fresh public key.
        var (joined, _) = Task.Run(() => new EmailAuthClient(run.Relay.Url).VerifyByLinkAsync(authId, secret,
            new EmailVerifyDeviceInfo("dev-b", "B-laptop", "linux", key.ExportPublicKeyBase64(), null), TimeSpan.FromSeconds(10), CancellationToken.None)).GetAwaiter().GetResult();
        Assert.Equal(EmailAuthOutcome.Success, joined);

        run.Click("AddDeviceCloseButton");
        // Home reads the roster again.
        run.Click("NavHome");
        // Home's roster read finds a device missing from the baseline and names it in the
        // notification.
        Run.WaitFor(() => run.Get<TextBlock>("InAppNotificationBody").Text == "B-laptop was added to your account.", 60);
        Assert.Equal("Device added", run.Get<TextBlock>("InAppNotificationTitle").Text);
    }

    [AvaloniaFact]
    public void The_account_deleted_on_another_device_shows_the_session_expired_banner_at_the_next_roster_read()
    {
        using var run = new Run();
        run.AddEmail("ended@example.com");
        // A second sign-in, as device d1 on the same email, gives the other device's access token
        // and user id.
        var other = Task.Run(() => ContactBatchTransferClientTests.SignInAsync(run.Relay.Url, run.Relay.State, "ended@example.com", "d1")).GetAwaiter().GetResult();

        // The other device deletes the account, as its Delete account does.
        using (var http = new HttpClient())
        {
            void Post(string path, object body)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, run.Relay.Url + path) { Content = JsonContent.Create(body) };
                request.Headers.Authorization = new("Bearer", other.AccessToken);
                // Send is synchronous, and EnsureSuccessStatusCode throws on a non-success status,
                // so a refused step fails the test where it happens.
                http.Send(request).EnsureSuccessStatusCode();
            }
            Post("/v1/account/delete/request-confirm", new { email = "ended@example.com" });
            // The confirmation code is the one the relay keyed to delete: plus the user id.
            Post("/v1/account/delete/confirm", new { email = "ended@example.com", code = run.CodeFor("delete:" + other.UserId) });
        }

        run.Click("NavDevices");
        Run.WaitFor(() => run.Get<Border>("SessionExpiredBanner").IsEffectivelyVisible, 60);
        // The banner text is compared with the localized string, not a literal.
        Assert.Equal(VellaTor.Core.Localization.Loc.T("Main_SessionExpiredBanner"), run.Get<TextBlock>("SessionExpiredBannerText").Text);
    }
}
