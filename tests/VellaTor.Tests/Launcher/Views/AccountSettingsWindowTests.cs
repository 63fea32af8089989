using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

/// <summary>
/// The launcher's window on a fresh --profile against the in-process relay stand-in, driven by its
/// named controls as a user (or the QA server) clicks them: sign-out, Settings, the account dialogs,
/// Connect a server, Quit and the QA server.
/// </summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class AccountSettingsWindowTests
{
    internal sealed class Run : IDisposable
    {
        private static readonly string[] Names = ["VELLATOR_APPDATA_DIR", "VELLATOR_SERVER_URL", "VELLATOR_QA_CONTROL_PORT"];
        private readonly string?[] _previous = Names.Select(Environment.GetEnvironmentVariable).ToArray();
        public readonly StandInRelay Relay;
        public string Profile { get; private set; } = null!;
        public MainWindow Window = null!;
        private readonly List<MainWindow> _windows = [];

        public Run(string? qaPort = null, params string[] relayOptions)
        {
            Relay = Task.Run(() => StandInRelay.StartAsync("vt-window-", relayOptions)).GetAwaiter().GetResult();
            foreach (var name in Names) Environment.SetEnvironmentVariable(name, null);
            Environment.SetEnvironmentVariable("VELLATOR_SERVER_URL", Relay.Url);
            Environment.SetEnvironmentVariable("VELLATOR_QA_CONTROL_PORT", qaPort);
            StartDevice("profile");
        }

        /// <summary>The window started on a new profile under the relay's folder: a new device, set up as a first run does.</summary>
        public void StartDevice(string profile)
        {
            Profile = Path.Combine(Relay.Work, profile);
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", null);
            LauncherCommandLine.Apply(LauncherCommandLine.Parse(["--profile", Profile]));
            Open();
            // The first-run set-up signs this device in as a guest. The relay knows the device before
            // the window has finished that sign-in, and its finish closes a sign-in dialog opened
            // meanwhile ("sign-in completed by another route"), such as Add e-mail's: the finish the
            // window logs is waited for. With every core kept busy the set-up took 31 s.
            WaitFor(FirstRunSignInFinished, 60);
            WaitFor(() => !Window.FindControl<Grid>("OnboardingOverlay")!.IsVisible);
        }

        private bool FirstRunSignInFinished()
        {
            try { return File.ReadAllText(Path.Combine(Profile, "VellaTor", "launcher-diag.log")).Contains("sign-in finish: done"); }
            catch (IOException) { return false; }
        }

        public void Open()
        {
            Window = new MainWindow();
            _windows.Add(Window);
            Window.Show();
            Pump(500);
        }

        public static void Pump(int ms)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(20))
                Dispatcher.UIThread.RunJobs();
        }

        public static void WaitFor(Func<bool> done, int seconds = 30)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end;) Pump(50);
            Assert.True(done());
        }

        /// <summary>The named control, the visible one first where a name stands twice.</summary>
        public T Get<T>(string name) where T : Control => Window.GetVisualDescendants().OfType<T>()
            .Where(c => c.Name == name).OrderByDescending(c => c.IsEffectivelyVisible).First();

        public void Click(string name)
        {
            Get<Button>(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Pump(300);
        }

        public void Type(string name, string text)
        {
            // A dialog opened by the click before may still be on its way in.
            WaitFor(() => Window.GetVisualDescendants().OfType<TextBox>().Any(c => c.Name == name));
            Get<TextBox>(name).Text = text;
            Pump(100);
        }

        public string Saved(string key) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(Profile, "launcher-settings.json"))).RootElement.GetProperty(key).ToString();

        public string CodeFor(string email, string? old = null)
        {
            string? code = null;
            WaitFor(() =>
            {
                lock (Relay.State.Gate) code = Relay.State.EmailCodes.TryGetValue(email, out var c) ? c.Code : null;
                return code is not null && code != old;
            });
            return code!;
        }

        /// <summary>
        /// Settings' Add e-mail with <paramref name="email"/>, signed in once the account names it; gives the code.
        /// The e-mail of another account (<paramref name="taken"/>) switches this device to that account.
        /// </summary>
        public string AddEmail(string email, bool taken = false)
        {
            Click("NavSettings");
            WaitFor(() => Get<Button>("AddEmailButton").IsEffectivelyVisible);
            Click("AddEmailButton");
            var code = SignInByEmail(email);
            if (taken)
            {
                WaitFor(() => Window.GetVisualDescendants().OfType<Button>().Any(b => b.Name == "EmailTakenSwitchButton" && b.IsEffectivelyVisible));
                Click("EmailTakenSwitchButton");
                AnswerMove("Rehome_Move");
            }
            WaitFor(() => Get<TextBlock>("AccountStatusTitle").Text == email);
            return code;
        }

        /// <summary>Answers the question a sign-in asks before it moves this device to another account, with the button <paramref name="key"/> names.</summary>
        public void AnswerMove(string key)
        {
            WaitFor(() => Window.OwnedWindows.OfType<RehomeDeviceDialog>().Any());
            Window.OwnedWindows.OfType<RehomeDeviceDialog>().Single().GetVisualDescendants().OfType<Button>()
                .Single(b => (string?)b.Content == VellaTor.Core.Localization.Loc.T(key)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Pump(300);
        }

        /// <summary>Signs in with the code the relay sent (other than <paramref name="oldCode"/>); gives that code.</summary>
        public string SignInByEmail(string email, string? oldCode = null)
        {
            Type("EmailTextBox", email);
            Click("SendCodeButton");
            var code = CodeFor(email, oldCode);
            Type("CodeTextBox", code);
            Click("VerifyButton");
            return code;
        }

        public void Close()
        {
            if (Window.IsVisible) Window.Close();
            Dispatcher.UIThread.RunJobs();
        }

        public void Dispose()
        {
            // A device started beside another leaves the other's window open, and its agent writing.
            foreach (var window in _windows.Where(w => w.IsVisible)) window.Close();
            Dispatcher.UIThread.RunJobs();
            for (var i = 0; i < Names.Length; i++) Environment.SetEnvironmentVariable(Names[i], _previous[i]);
            Task.Run(async () => await Relay.DisposeAsync()).GetAwaiter().GetResult();
            // What a closed window started (its settings save, an agent it killed, a secret-store file) can
            // still write under a profile for a moment: the delete is tried again until the folder is gone.
            WaitFor(() =>
            {
                try { Directory.Delete(Relay.Work, true); }
                catch (IOException) { }
                return !Directory.Exists(Relay.Work);
            });
        }
    }

    [AvaloniaFact]
    public void An_email_account_signs_out_and_back_in()
    {
        using var run = new Run();
        var firstCode = run.AddEmail("signout@example.com");

        // An address that is not the account's is refused with its message.
        run.Click("DeleteAccountButton");
        run.Type("DeleteAccountEmailTextBox", "other@example.com");
        run.Click("DeleteAccountSendCodeButton");
        Run.WaitFor(() => run.Get<TextBlock>("DeleteAccountStep1Status").Text == "No account was found for that e-mail.");
        run.Window.TryFindResource("DangerTextBrush", run.Window.ActualThemeVariant, out var danger);
        Assert.Same(danger, run.Get<TextBlock>("DeleteAccountStep1Status").Foreground);
        run.Click("DeleteAccountStep1CancelButton");

        run.Click("SignOutButton");
        Assert.True(run.Get<Button>("SignOutConfirmButton").IsEffectivelyVisible);
        run.Click("SignOutConfirmButton");
        Run.WaitFor(() => run.Window.FindControl<Grid>("OnboardingOverlay")!.IsVisible);

        Assert.True(run.Get<Button>("SendCodeButton").IsEnabled);
        run.SignInByEmail("signout@example.com", firstCode);
        Run.WaitFor(() => !run.Window.FindControl<Grid>("OnboardingOverlay")!.IsVisible);
        Assert.Equal("signout@example.com", run.Get<TextBlock>("AccountStatusTitle").Text);
    }

    [AvaloniaFact]
    public void A_new_account_after_Delete_account_gets_its_starter_folder_beside_the_deleted_ones()
    {
        using var run = new Run();
        var firstCode = run.AddEmail("deleted@example.com");
        var deletedUser = run.Saved("UserId");
        var deletedFolder = JsonDocument.Parse(run.Saved("Folders")).RootElement[0].GetProperty("LocalPath").GetString();

        run.Click("DeleteAccountButton");
        run.Type("DeleteAccountEmailTextBox", "deleted@example.com");
        run.Click("DeleteAccountSendCodeButton");
        run.Type("DeleteAccountCodeTextBox", run.CodeFor("delete:" + deletedUser));
        run.Click("DeleteAccountConfirmButton");
        Run.WaitFor(() => run.Window.FindControl<Grid>("OnboardingOverlay")!.IsVisible);

        // The same e-mail signs up again: a new account, whose starter folder is not the deleted one's.
        run.SignInByEmail("deleted@example.com", firstCode);
        Run.WaitFor(() => !run.Window.FindControl<Grid>("OnboardingOverlay")!.IsVisible && run.Saved("Folders").Contains("LocalPath"));
        Assert.NotEqual(deletedUser, run.Saved("UserId"));
        Assert.Equal(deletedFolder + " (2)", JsonDocument.Parse(run.Saved("Folders")).RootElement[0].GetProperty("LocalPath").GetString());
    }

    [AvaloniaFact]
    public void A_guest_with_files_signing_in_with_another_accounts_code_is_asked_before_it_moves()
    {
        using var run = new Run();
        var code = run.AddEmail("owner@example.com");
        var owner = run.Saved("UserId");
        run.Close();
        run.StartDevice("guest");
        var guest = run.Saved("UserId");
        Run.WaitFor(() => run.Saved("Folders").Contains("LocalPath"));
        File.WriteAllText(Path.Combine(JsonDocument.Parse(run.Saved("Folders")).RootElement[0].GetProperty("LocalPath").GetString()!, "notes.txt"), "notes");
        run.Click("NavSettings");
        run.Click("AddEmailButton");
        run.SignInByEmail("owner@example.com", code);
        Run.WaitFor(() => run.Window.GetVisualDescendants().OfType<Button>().Any(b => b.Name == "EmailTakenSwitchButton" && b.IsEffectivelyVisible));

        // Declined, the device stays on its guest account and says so.
        run.Click("EmailTakenSwitchButton");
        run.AnswerMove("Rehome_Stay");
        Run.WaitFor(() => run.Get<TextBlock>("StatusTextBlock").Text == VellaTor.Core.Localization.Loc.T("Main_JoinDeviceOwnedStayed"));
        Assert.Equal(guest, run.Saved("UserId"));

        // Accepted, it moves to the e-mail's account.
        run.Click("EmailTakenSwitchButton");
        run.AnswerMove("Rehome_Move");
        Run.WaitFor(() => run.Get<TextBlock>("AccountStatusTitle").Text == "owner@example.com");
        Assert.Equal(owner, run.Saved("UserId"));
    }

    [AvaloniaFact]
    public void Settings_refuse_bad_values_and_save_fields_and_switches_that_read_back_after_a_restart()
    {
        using var run = new Run();
        var received = Path.Combine(run.Relay.Work, "Received");
        Directory.CreateDirectory(received);
        run.Click("NavSettings");
        run.Click("SettingsTabSyncButton");
        run.Type("PollSecondsTextBox", "abc");
        run.Click("SaveButton");
        Assert.Equal("Enter a poll interval between 1 and 3600 seconds.", run.Get<TextBlock>("InAppNotificationBody").Text);
        run.Type("PollSecondsTextBox", "9");
        run.Type("ExcludePatternsTextBox", "*.bak");
        run.Click("SettingsTabGeneralButton");
        run.Type("ReceivedFolderTextBox", "relative/dir");
        run.Click("SaveButton");
        Assert.Equal("relative/dir can't be used for received files.", run.Get<TextBlock>("InAppNotificationBody").Text);
        run.Type("ReceivedFolderTextBox", received);
        // The token box clears its mask when the user clicks into it; what is typed then is saved.
        run.Click("SettingsTabSyncButton");
        run.Get<TextBox>("TokenTextBox").Focus();
        run.Type("TokenTextBox", "typed-token");
        run.Click("SettingsTabRemoteButton");
        run.Get<CheckBox>("RemoteAccessCheckBox").IsChecked = true;
        run.Type("BrowseRootsTextBox", received);
        // The first save of a first-run session.
        run.Click("SaveButton");
        Run.WaitFor(() => run.Saved("PollSeconds") == "9" && run.Saved("ReceivedFolder") == received && run.Saved("Token") == "typed-token");
        Assert.Equal(received, run.Saved("BrowseRoots"));
        // The stored received folder is the page's committed one: the Save bar goes.
        Run.WaitFor(() => !run.Get<Border>("SaveBar").IsVisible);

        foreach (var (box, key) in new[] { ("StartAtLoginCheckBox", "StartAtLoginEnabled"), ("ErrorReportingCheckBox", "ErrorReportingEnabled"),
                     ("SharedFolderBrowseCheckBox", "AllowSharedFolderBrowse") })
        {
            Assert.True(run.Get<CheckBox>(box).IsChecked);
            run.Get<CheckBox>(box).IsChecked = false;
            Run.WaitFor(() => run.Saved(key) == "False" && run.Get<CheckBox>(box).IsEnabled);
        }
        Assert.False(run.Get<TextBlock>("StartAtLoginSaveErrorText").IsVisible);
        Assert.False(run.Get<TextBlock>("SharedFolderBrowseSaveErrorText").IsVisible);
        // Presence visibility is kept by the relay.
        run.Get<CheckBox>("SharePresenceCheckBox").IsChecked = false;
        Run.WaitFor(() => { lock (run.Relay.State.Gate) return run.Relay.State.ContactBooks.Values.Any(b => !b.SharePresence); });
        Assert.False(run.Get<TextBlock>("SharePresenceSaveErrorText").IsVisible);

        run.Close();
        run.Open();
        run.Click("NavSettings");
        Run.WaitFor(() => run.Get<TextBlock>("PlanCardCurrentText").Text == "Current plan: Free");
        Assert.Equal("9", run.Get<TextBox>("PollSecondsTextBox").Text);
        Assert.Equal("*.bak", run.Get<TextBox>("ExcludePatternsTextBox").Text);
        Assert.Equal(received, run.Get<TextBox>("ReceivedFolderTextBox").Text);
        Assert.Equal("typed-token", run.Window.GetVisualDescendants().OfType<SettingsView>().Single().CurrentToken);
        Assert.True(run.Get<CheckBox>("RemoteAccessCheckBox").IsChecked);
        Assert.Equal(received, run.Get<TextBox>("BrowseRootsTextBox").Text);
        Assert.False(run.Get<CheckBox>("StartAtLoginCheckBox").IsChecked);
        Assert.False(run.Get<CheckBox>("ErrorReportingCheckBox").IsChecked);
        Assert.False(run.Get<CheckBox>("SharedFolderBrowseCheckBox").IsChecked);
        Run.WaitFor(() => run.Get<CheckBox>("SharePresenceCheckBox").IsChecked == false);
    }

    [AvaloniaFact]
    public void Settings_tabs_save_bar_revert_Test_and_Check_again_run_through_the_window()
    {
        using var run = new Run();
        run.Click("NavSettings");
        run.Click("SettingsTabSyncButton");
        Assert.True(run.Get<StackPanel>("SettingsTabSyncPanel").IsVisible);
        Assert.False(run.Get<StackPanel>("SettingsTabAccountPanel").IsVisible);
        Assert.True(run.Get<ToggleButton>("SettingsTabSyncButton").IsChecked);
        Assert.False(run.Get<ToggleButton>("SettingsTabAccountButton").IsChecked);

        run.Type("PollSecondsTextBox", "12");
        Assert.True(run.Get<Border>("SaveBar").IsVisible);
        run.Click("RevertButton");
        Assert.False(run.Get<Border>("SaveBar").IsVisible);
        Assert.Equal("3", run.Get<TextBox>("PollSecondsTextBox").Text);

        // Test is Home's.
        run.Click("NavHome");
        run.Click("TestButton");
        Run.WaitFor(() => run.Get<TextBlock>("InAppNotificationBody").Text == "The server is reachable and working.");
        // The card, up while the Save bar shows, is lifted clear of it.
        var bottom = run.Get<Control>("InAppNotificationCard").Margin.Bottom;
        run.Click("NavSettings");
        run.Type("PollSecondsTextBox", "12");
        Run.WaitFor(() => run.Get<Control>("InAppNotificationCard").Margin.Bottom > bottom);

        run.Click("SettingsTabRemoteButton");
        // Checked before the status timer's next tick can run.
        run.Get<TextBlock>("BrowseRootStatusText").Text = "";
        run.Get<Button>("RecheckBrowseRootsButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("Remote access is off", run.Get<TextBlock>("BrowseRootStatusText").Text);
    }

    [AvaloniaFact]
    public void The_start_over_and_account_delete_dialogs_show_their_steps()
    {
        using var run = new Run();
        run.Click("NavSettings");
        run.Click("StartOverButton");
        Assert.Contains(run.Get<Grid>("StartOverOverlay").GetVisualDescendants().OfType<TextBlock>(),
            t => t.IsEffectivelyVisible && t.Text?.Contains("Type RESET to confirm.") == true);
        Assert.False(run.Get<Button>("StartOverConfirmButton").IsEnabled);
        run.Type("StartOverConfirmTextBox", "RESET");
        Assert.True(run.Get<Button>("StartOverConfirmButton").IsEnabled);
        run.Click("StartOverCancelButton");

        // A guest account has no e-mail to confirm with: only the prerequisite step shows.
        run.Click("DeleteAccountButton");
        Assert.True(run.Get<Border>("DeleteAccountEmailPrerequisite").IsEffectivelyVisible);
        Assert.False(run.Get<StackPanel>("DeleteAccountStep1").IsEffectivelyVisible);
        Assert.False(run.Get<Button>("DeleteAccountSendCodeButton").IsEffectivelyVisible);
        Assert.Equal("Send code", run.Get<Button>("DeleteAccountSendCodeButton").Content);
    }

    [AvaloniaFact]
    public void Connect_a_server_opens_its_dialog_with_an_invite_the_relay_resolves()
    {
        using var run = new Run();
        // The enroll invite is issued against the guest's first folder, once the window holds it.
        Run.WaitFor(() => run.Saved("Folders").Contains("FolderId"));
        run.Click("ConnectServerButton");
        Run.WaitFor(() => run.Window.OwnedWindows.OfType<ConnectServerDialog>().Any());
        var dialog = run.Window.OwnedWindows.OfType<ConnectServerDialog>().Single();
        // The usage line shows the plan's usage, never the account's access token.
        Assert.Equal("1 device · 0 people", dialog.FindControl<TextBlock>("PlanUsageText")!.Text);
        var command = dialog.FindControl<TextBox>("CommandBox")!.Text!;
        // "vellator enroll INVITE SECRET 'RELAY'"
        var parts = command.Split(' ');
        using var http = new HttpClient();
        var answer = Task.Run(() => http.GetAsync($"{run.Relay.Url}/api/invites/{parts[2]}?secret={Uri.EscapeDataString(parts[3])}")).GetAwaiter().GetResult();
        Assert.True(answer.IsSuccessStatusCode);
    }

    [AvaloniaFact]
    public void Check_sync_status_opens_its_dialog_with_the_folder_as_this_device_sees_it()
    {
        using var run = new Run();
        Run.WaitFor(() => run.Saved("Folders").Contains("FolderId"));
        run.Click("NavSettings");
        run.Click("SettingsTabSyncButton");
        run.Click("CheckSyncStatusButton");
        Run.WaitFor(() => run.Window.OwnedWindows.OfType<SyncCheckDialog>().Any());
        var rows = run.Window.OwnedWindows.OfType<SyncCheckDialog>().Single().GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // The starter folder's row: this device's own answer (still syncing, or only here once its agent reported).
        Assert.Contains(rows, row => row == $"VellaTor · Still syncing on {Environment.MachineName}."
            || row == "VellaTor · Only on this device: no other device syncs this folder.");
    }

    [AvaloniaFact]
    public void Quit_in_Settings_closes_the_window()
    {
        using var run = new Run();
        run.Click("NavSettings");
        run.Click("SettingsTabAdvancedButton");
        run.Click("QuitButton");
        Assert.False(run.Window.IsVisible);
    }

    [AvaloniaFact]
    public void The_QA_server_tails_the_launcher_log_and_names_the_notification_card_and_the_Settings_boxes()
    {
        var port = FreePort();
        using var run = new Run(port.ToString());
        var qa = QaControlServer.TryStart()!;
        try
        {
            using var http = new HttpClient();
            string Get(string path)
            {
                var call = Task.Run(() => http.GetStringAsync($"http://127.0.0.1:{port}{path}"));
                while (!call.IsCompleted) Run.Pump(20);
                return call.GetAwaiter().GetResult();
            }
            run.Click("NavSettings");
            run.Click("SettingsTabSyncButton");
            run.Type("PollSecondsTextBox", "abc");
            run.Click("SaveButton");
            Assert.Contains("Enter a poll interval between 1 and 3600 seconds.", Get("/qa/log?tail=20"));

            // The server finds controls by name across the app's windows, visible ones first.
            var named = QaControlServer.EnumerateNamedControls([run.Window]).ToDictionary(x => x.Id, x => x.Control);
            // The card the refusal raised is of a notification type, which /qa/notification-tree walks.
            Assert.True(named["InAppNotificationCard"].IsVisible);
            Assert.Contains("Notification", named["InAppNotificationCard"].GetType().Name);
            // A name the window and the Settings page both hold reaches the box the user sees.
            Assert.Same(run.Get<TextBox>("PollSecondsTextBox"), named["PollSecondsTextBox"]);
        }
        finally
        {
            qa.Stop();
        }
    }

    [AvaloniaFact]
    public void The_QA_state_H01_opens_the_Add_folder_menu_on_Home()
    {
        var port = FreePort();
        using var run = new Run(port.ToString());
        // What POST /qa/contact-folder-state {"state":"H01"} runs on the window.
        var (applied, error, _, _) = run.Window.QaApplyContactFolderVisualState("H01", null, null);
        Assert.True(applied, error);
        Assert.True(run.Get<AddFolderMenuButton>("AddFolderButton").OpenMenu?.IsOpen);
    }

    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
