using System.Net.Http.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using RelayServer;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;
using static VellaTor.Tests.Launcher.Transfers.ContactBatchTransferClientTests;
using Run = VellaTor.Tests.Launcher.Views.AccountSettingsWindowTests.Run;

namespace VellaTor.Tests.Launcher.Views;

/// <summary>
/// Folder invites e-mailed between the window's account and carol (signed in beside it at the
/// in-process relay stand-in), which the relay offers to the invited account as a pending membership.
/// </summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class SharingWindowTests
{
    /// <summary>Open invites of <paramref name="folder"/> e-mailed to <paramref name="email"/>, offered to that account
    /// (one not made yet is offered them by the relay when it signs in with that address).</summary>
    private static void Invite(RelayState state, Folder folder, string email, int count = 1)
    {
        lock (state.Gate)
        {
            for (var i = 0; i < count; i++)
            {
                var invite = new Invite
                {
                    InviteId = RelayState.NewId(), SecretHash = "-", FolderId = folder.Id, CreatedByUserId = folder.OwnerUserId, Role = "editor",
                    ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(1), Email = email,
                };
                state.Invites[invite.InviteId] = invite;
            }
            if (state.Users.Values.FirstOrDefault(u => u.Email == email) is { } user) Invites.OfferByEmail(state, user);
        }
    }

    /// <summary>The visible control of that id (its automation id, else its name), as the QA server finds it.</summary>
    /// <summary>
    /// Carol signs in beside the window and joins its starter folder with the role (the join makes her a contact),
    /// then the test waits out the contacts read's 5 s pause, so no read that missed her holds back the next one;
    /// gives the folder.
    /// </summary>
    private static (EmailVerifyOutcome Carol, string FolderId) CarolJoinsStarterFolder(Run run, string role)
    {
        var carol = Task.Run(() => SignInAsync(run.Relay.Url, run.Relay.State, "carol@example.test", "carol-pc")).GetAwaiter().GetResult();
        Run.WaitFor(() => System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement.GetArrayLength() > 0);
        var folderId = System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement[0].GetProperty("FolderId").GetString()!;
        lock (run.Relay.State.Gate)
            run.Relay.State.Folders[folderId].Members[carol.UserId] = new Member(carol.UserId, role, run.Relay.State.Folders[folderId].OwnerUserId, DateTimeOffset.UtcNow);
        Run.Pump(6000);
        return (carol, folderId);
    }

    /// <summary>
    /// The window's account joins carol's own folder ("Carol's photos") with the role; gives the folder, once the
    /// Folders page lists it (the contacts read has it).
    /// </summary>
    private static string WindowJoinsCarolsFolder(Run run, EmailVerifyOutcome carol, string windowFolderId, string role)
    {
        string carols;
        lock (run.Relay.State.Gate)
        {
            var folder = run.Relay.State.Folders.Values.First(f => f.OwnerUserId == carol.UserId);
            var me = run.Relay.State.Folders[windowFolderId].OwnerUserId;
            folder.Name = "Carol's photos";
            folder.Members[me] = new Member(me, role, carol.UserId, DateTimeOffset.UtcNow);
            carols = folder.Id;
        }
        run.Click("NavFolders");
        Run.WaitFor(() => Shown<ToggleButton>(run, "FolderMoreActions_" + carols) is not null, 60);
        return carols;
    }

    /// <summary>The folder's menu → Choose devices.</summary>
    private static void ChooseDevices(Run run, string folderId)
    {
        Shown<ToggleButton>(run, "FolderMoreActions_" + folderId)!.IsChecked = true;
        Run.WaitFor(() => Shown<Button>(run, "FolderMenuDevices_" + folderId) is not null);
        Shown<Button>(run, "FolderMenuDevices_" + folderId)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static T? Shown<T>(Run run, string id) where T : Control => run.Window.GetVisualDescendants().OfType<T>()
        .FirstOrDefault(c => c.IsEffectivelyVisible && (AutomationProperties.GetAutomationId(c) ?? c.Name) == id);

    [AvaloniaFact]
    public void Delete_for_everyone_asks_for_the_folders_name_in_its_prompt_and_then_deletes_it()
    {
        using var run = new Run();
        Run.WaitFor(() => System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement.GetArrayLength() > 0);
        var folderId = System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement[0].GetProperty("FolderId").GetString()!;
        string name;
        lock (run.Relay.State.Gate) name = run.Relay.State.Folders[folderId].Name;
        run.Click("NavFolders");
        Run.WaitFor(() => Shown<ToggleButton>(run, "FolderMoreActions_" + folderId) is not null);
        Shown<ToggleButton>(run, "FolderMoreActions_" + folderId)!.IsChecked = true;
        Run.WaitFor(() => Shown<Button>(run, "FolderMenuStop_" + folderId) is not null);
        Shown<Button>(run, "FolderMenuStop_" + folderId)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => Shown<Button>(run, "RemoveFolderDeleteEveryoneButton") is { IsEnabled: true });
        run.Click("RemoveFolderDeleteEveryoneButton");

        // Delete waits for the folder's name, typed in the prompt itself.
        Run.WaitFor(() => Shown<Button>(run, "RemoveFolderConfirmDeleteButton") is not null);
        Assert.False(run.Get<Button>("RemoveFolderConfirmDeleteButton").IsEnabled);
        Shown<TextBox>(run, "RemoveFolderDeleteNameTextBox")!.Text = name;
        Run.WaitFor(() => run.Get<Button>("RemoveFolderConfirmDeleteButton").IsEnabled);
        run.Click("RemoveFolderConfirmDeleteButton");
        Run.WaitFor(() => { lock (run.Relay.State.Gate) return !run.Relay.State.Folders.ContainsKey(folderId); });
    }

    [AvaloniaFact]
    public void Withdrawing_a_pending_invite_in_Manage_access_takes_back_every_offer_to_that_address()
    {
        using var run = new Run();
        var carol = Task.Run(() => SignInAsync(run.Relay.Url, run.Relay.State, "carol@example.test", "carol-pc")).GetAwaiter().GetResult();
        // The window's starter folder, which it owns.
        Run.WaitFor(() => System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement.GetArrayLength() > 0);
        var folderId = System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement[0].GetProperty("FolderId").GetString()!;
        Folder folder;
        lock (run.Relay.State.Gate) folder = run.Relay.State.Folders[folderId];
        Invite(run.Relay.State, folder, "carol@example.test", count: 2);
        // The invites came after the window's first contacts read, whose 5 s pause also holds back
        // the reads of Contacts and of Manage access opened within it: the user opens Contacts later.
        Run.Pump(6000);

        // Contacts lists carol, and its sent invitation opens the folder's Manage access, where her row is pending.
        run.Click("NavPeople");
        Run.WaitFor(() => Shown<TextBlock>(run, "ContactsCountText")?.Text == "1", 60);
        Run.WaitFor(() => Shown<Button>(run, "CancelInvitationButton") is not null, 60);
        run.Click("CancelInvitationButton");
        Run.WaitFor(() => Shown<ToggleButton>(run, "FolderAccessRemove_" + carol.UserId) is not null, 60);
        Shown<ToggleButton>(run, "FolderAccessRemove_" + carol.UserId)!.IsChecked = true;
        Shown<Button>(run, "FolderAccessSave")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => Shown<Button>(run, "RevokeAccessConfirmButton") is not null);
        Shown<Button>(run, "RevokeAccessConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Run.WaitFor(() => { lock (run.Relay.State.Gate) return !folder.Members.ContainsKey(carol.UserId); });
        lock (run.Relay.State.Gate)
            Assert.DoesNotContain(run.Relay.State.Invites.Values, i => i.FolderId == folder.Id && i.ConsumedAtUtc is null);
    }

    [AvaloniaFact]
    public void Connect_a_servers_enroll_invite_is_no_pending_invitation_of_the_folder_beside_one_e_mailed_to_a_person()
    {
        using var run = new Run();
        Run.WaitFor(() => System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement.GetArrayLength() > 0);
        var folderId = System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement[0].GetProperty("FolderId").GetString()!;
        // Connect a server → Copy, then Close: its account invite is issued against the folder.
        run.Click("ConnectServerButton");
        Run.WaitFor(() => run.Window.OwnedWindows.OfType<ConnectServerDialog>().Any());
        var connect = run.Window.OwnedWindows.OfType<ConnectServerDialog>().Single();
        connect.FindControl<Button>("CopyButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        connect.FindControl<Button>("CloseButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The folder's menu → Share with people, e-mailed to dora: the invite dialog opens once the folder's invitations are read.
        run.Click("NavFolders");
        Run.WaitFor(() => Shown<ToggleButton>(run, "FolderMoreActions_" + folderId) is not null);
        Shown<ToggleButton>(run, "FolderMoreActions_" + folderId)!.IsChecked = true;
        Run.WaitFor(() => Shown<Button>(run, "FolderMenuShare_" + folderId) is not null);
        Shown<Button>(run, "FolderMenuShare_" + folderId)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        run.Type("InviteEmailTextBox", "dora@example.test");
        run.Click("InviteCreateButton");
        InviteDialog? invite = null;
        Run.WaitFor(() => (invite = run.Window.OwnedWindows.OfType<InviteDialog>().FirstOrDefault()) is not null, 60);
        Assert.Equal("Yours · 1 pending invitation", Shown<TextBlock>(run, "FolderWho_" + folderId)!.Text);

        // Withdrawn, the folder is shared with no one again.
        invite!.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetAutomationId(b) == "InviteDialogWithdraw")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => Shown<TextBlock>(run, "FolderWho_" + folderId)!.Text == "Yours · Not shared");
    }

    [AvaloniaFact]
    public void A_server_redeeming_Connect_a_servers_command_is_offered_for_approval_and_Allow_lets_it_in()
    {
        using var run = new Run();
        Run.WaitFor(() => run.Saved("Folders").Contains("FolderId"));
        run.Click("ConnectServerButton");
        Run.WaitFor(() => run.Window.OwnedWindows.OfType<ConnectServerDialog>().Any());
        // "vellator enroll INVITE SECRET 'RELAY'", redeemed as the server's tool does.
        var parts = run.Window.OwnedWindows.OfType<ConnectServerDialog>().Single().FindControl<TextBox>("CommandBox")!.Text!.Split(' ');
        using var http = new HttpClient();
        Task.Run(() => http.PostAsJsonAsync($"{run.Relay.Url}/api/invites/{parts[2]}/consume",
            new { secret = parts[3], deviceId = "srv-1", deviceName = "build-server", platform = "linux" })).GetAwaiter().GetResult().EnsureSuccessStatusCode();

        // The account's next periodic pass (a minute apart) offers it: the banner and the prompt name it.
        Run.WaitFor(() => Shown<TextBlock>(run, "ApproveJoinBodyText")?.Text?.StartsWith("build-server (linux) wants to join") == true, 120);
        Assert.Equal("build-server (linux) wants to join your account.", Shown<TextBlock>(run, "JoinRequestBannerText")!.Text);
        run.Click("ApproveJoinAllowButton");
        Run.WaitFor(() => { lock (run.Relay.State.Gate) return run.Relay.State.JoinRequestsById.Values.Single().Status == "approved"; });
    }

    [AvaloniaFact]
    public void An_accepted_share_is_offered_a_place_beside_the_starter_folder_and_joins_there()
    {
        using var run = new Run();
        // carol e-mails an invite to window@example.test, which the guest window then adds as its e-mail.
        var carol = Task.Run(() => SignInAsync(run.Relay.Url, run.Relay.State, "carol@example.test", "carol-pc")).GetAwaiter().GetResult();
        Folder folder;
        lock (run.Relay.State.Gate) folder = run.Relay.State.Folders.Values.First(f => f.OwnerUserId == carol.UserId);
        Invite(run.Relay.State, folder, "window@example.test");
        run.AddEmail("window@example.test");

        run.Click("NavPeople");
        Run.WaitFor(() => Shown<Button>(run, "AcceptInvitationButton") is not null);
        run.Click("AcceptInvitationButton");
        AcceptShareDestinationDialog? dialog = null;
        Run.WaitFor(() => (dialog = run.Window.OwnedWindows.OfType<AcceptShareDestinationDialog>().FirstOrDefault()) is not null);
        var use = dialog!.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetAutomationId(b) == "ChoiceDialogOption1");

        // The starter folder is <profile>/Sync/VellaTor; the share goes beside it, not into it.
        var offered = Path.Combine(run.Profile, "Sync", folder.Name);
        Assert.Equal(VellaTor.Core.Localization.Loc.TF("AcceptDestination_UseFolder", offered), use.Content);
        use.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement.EnumerateArray()
            .Any(f => f.GetProperty("FolderId").GetString() == folder.Id && f.GetProperty("LocalPath").GetString() == offered));
    }

    [AvaloniaFact]
    public void A_device_switched_off_for_the_folder_on_another_device_stops_its_agent_and_a_restart_does_not_start_it()
    {
        using var run = new Run();
        Run.WaitFor(() => System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement.GetArrayLength() > 0);
        var folderId = System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement[0].GetProperty("FolderId").GetString()!;
        var runner = (FolderRunnerService)typeof(MainWindow).GetField("_folderRunner",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(run.Window)!;
        Run.WaitFor(() => runner.IsRunningFor(folderId), 60);

        // The account's other device unticks this one in its Manage access, which sends the relay this switch.
        Device device;
        lock (run.Relay.State.Gate) device = run.Relay.State.Devices.Values.Single();
        using var http = new HttpClient();
        var other = Task.Run(() => FoldersPageTests.RegisterAsync(http, run.Relay, "other-pc", device.UserId)).GetAwaiter().GetResult();
        Assert.Equal(SubscriptionOutcome.Ok, Task.Run(() => new FolderSubscriptionClient(run.Relay.Url)
            .SetDeviceEnabledAsync(other, folderId, device.Id, false)).GetAwaiter().GetResult());

        // This device reads the folder's subscriptions (here through its own Manage access).
        run.Click("NavFolders");
        Run.WaitFor(() => Shown<ToggleButton>(run, "FolderMoreActions_" + folderId) is not null);
        Shown<ToggleButton>(run, "FolderMoreActions_" + folderId)!.IsChecked = true;
        Run.WaitFor(() => Shown<Button>(run, "FolderMenuAccess_" + folderId) is not null);
        Shown<Button>(run, "FolderMenuAccess_" + folderId)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => !runner.IsRunningFor(folderId));

        // Quit and started again on this profile: the folder's agent is not started, not even until the first subscription read.
        run.Close();
        run.Open();
        runner = (FolderRunnerService)typeof(MainWindow).GetField("_folderRunner",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(run.Window)!;
        for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; Run.Pump(100)) Assert.False(runner.IsRunningFor(folderId));
    }

    [AvaloniaFact]
    public void Sync_on_this_device_then_Done_sets_up_a_folder_another_device_turned_on_here()
    {
        using var run = new Run();
        Run.WaitFor(() => run.Saved("Folders").Contains("FolderId"));
        // The account's other device adds "Docs" with this device ticked.
        Device device;
        lock (run.Relay.State.Gate) device = run.Relay.State.Devices.Values.Single();
        using var http = new HttpClient();
        var other = Task.Run(() => FoldersPageTests.RegisterAsync(http, run.Relay, "other-pc", device.UserId)).GetAwaiter().GetResult();
        http.DefaultRequestHeaders.Authorization = new("Bearer", other);
        var folderId = System.Text.Json.JsonDocument.Parse(Task.Run(() => http.PostAsJsonAsync(run.Relay.Url + "/folders", new { name = "Docs" })
            .Result.Content.ReadAsStringAsync()).GetAwaiter().GetResult()).RootElement.GetProperty("folderId").GetString()!;
        Assert.Equal(SubscriptionOutcome.Ok, Task.Run(() => new FolderSubscriptionClient(run.Relay.Url)
            .SetDeviceEnabledAsync(other, folderId, device.Id, true)).GetAwaiter().GetResult());

        // Its row's menu → Sync on this device opens the drawer with this device on; Done sets the folder up here.
        run.Click("NavFolders");
        Run.WaitFor(() => Shown<ToggleButton>(run, "FolderMoreActions_" + folderId) is not null, 90);
        Shown<ToggleButton>(run, "FolderMoreActions_" + folderId)!.IsChecked = true;
        Run.WaitFor(() => Shown<Button>(run, "FolderMenuEnableHere_" + folderId) is not null);
        Shown<Button>(run, "FolderMenuEnableHere_" + folderId)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Run.WaitFor(() => Shown<Button>(run, "FolderScopeDoneButton") is not null
            && !run.Window.FindControl<TextBlock>("FolderScopeLoadingText")!.IsVisible, 60);
        run.Click("FolderScopeDoneButton");
        Run.WaitFor(() => run.Saved("Folders").Contains(folderId), 60);
    }

    [AvaloniaFact]
    public void After_a_Done_that_saved_a_device_change_the_drawer_opened_again_has_Done_and_Close_enabled()
    {
        using var run = new Run();
        Run.WaitFor(() => System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement.GetArrayLength() > 0);
        var folderId = System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement[0].GetProperty("FolderId").GetString()!;
        Device device;
        lock (run.Relay.State.Gate) device = run.Relay.State.Devices.Values.Single();
        using var http = new HttpClient();
        Task.Run(() => FoldersPageTests.RegisterAsync(http, run.Relay, "other-pc", device.UserId)).GetAwaiter().GetResult();

        // Choose devices → tick the account's other device → Done saves it and closes the drawer.
        run.Click("NavFolders");
        Run.WaitFor(() => Shown<ToggleButton>(run, "FolderMoreActions_" + folderId) is not null, 60);
        ChooseDevices(run, folderId);
        Run.WaitFor(() => Shown<CheckBox>(run, "ScopeDevice_other-pc") is { IsEnabled: true }, 60);
        Shown<CheckBox>(run, "ScopeDevice_other-pc")!.IsChecked = true;
        run.Click("FolderScopeDoneButton");
        var overlay = run.Window.FindControl<Grid>("FolderScopeOverlay")!;
        Run.WaitFor(() => !overlay.IsVisible, 60);

        ChooseDevices(run, folderId);
        Run.WaitFor(() => Shown<CheckBox>(run, "ScopeDevice_other-pc") is { IsChecked: true }, 60);
        Assert.True(run.Get<Button>("FolderScopeDoneButton").IsEnabled && run.Get<Button>("FolderScopeCloseButton").IsEnabled);
    }

    [AvaloniaFact]
    public void The_contacts_page_renews_a_token_the_relay_refused_before_its_stated_expiry_and_lists_the_contact()
    {
        // The relay refuses each access token 3 s after issuing it, though it states an hour.
        using var run = new Run(null, "--AccessTokenSeconds", "3");
        // Carol joins past the token's 3 s too.
        CarolJoinsStarterFolder(run, "editor");

        run.Click("NavPeople");
        bool Listed() => run.Window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text?.Contains("carol") == true);
        Run.WaitFor(() => Listed() || Shown<Border>(run, "StaleBanner") is not null);
        Assert.True(Listed());
    }

    [AvaloniaFact]
    public void Choose_devices_lists_the_contact_the_folder_is_shared_with_and_its_role()
    {
        using var run = new Run();
        var (carol, folderId) = CarolJoinsStarterFolder(run, "viewer");
        run.Click("NavPeople");
        Run.WaitFor(() => Shown<TextBlock>(run, "ContactsCountText")?.Text == "1", 60);

        // The folder's menu → Choose devices lists carol with her role.
        run.Click("NavFolders");
        Run.WaitFor(() => Shown<ToggleButton>(run, "FolderMoreActions_" + folderId) is not null);
        ChooseDevices(run, folderId);
        string[] Row() => run.Window.FindControl<ItemsControl>("FolderScopeContactList")!.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "").ToArray();
        Run.WaitFor(() => Row().Any(t => t.Contains("carol")));
        Assert.Contains(VellaTor.Core.Localization.Loc.T("Role_Reader"), Row());
        Assert.False(run.Window.FindControl<TextBlock>("FolderScopeNoContactsText")!.IsVisible);
        // Her badge shows her initial; her box (named by her user id) is ticked and locked.
        Assert.Contains("C", Row());
        var box = run.Window.FindControl<ItemsControl>("FolderScopeContactList")!.GetVisualDescendants().OfType<CheckBox>()
            .Single(b => AutomationProperties.GetAutomationId(b) == "ScopeShareContact_" + carol.UserId);
        Assert.True(box.IsChecked == true && !box.IsEnabled);
    }

    [AvaloniaFact]
    public void A_viewer_is_not_offered_her_viewer_folder_to_share_while_her_own_folder_is()
    {
        using var run = new Run();
        var (carol, folderId) = CarolJoinsStarterFolder(run, "editor");
        var carols = WindowJoinsCarolsFolder(run, carol, folderId, "viewer");

        // Contacts → Add a contact offers the window's own folder, not carol's.
        run.Click("NavPeople");
        run.Click("AddContactButton");
        var choices = run.Get<ComboBox>("InviteFolderChoiceCombo").Items.Select(i => i!.ToString()).ToArray();
        Assert.Contains("VellaTor", choices);
        Assert.DoesNotContain("Carol's photos", choices);

        // Carol's folder's Choose devices shows no share-with-contacts panel.
        run.Click("NavFolders");
        ChooseDevices(run, carols);
        Assert.False(run.Window.FindControl<StackPanel>("FolderScopeSharePanel")!.IsVisible);
    }

    [AvaloniaFact]
    public void Choose_devices_right_after_Add_folder_offers_it_to_the_contacts_and_an_editor_folder_after_it_has_no_role_box()
    {
        using var run = new Run();
        var (carol, folderId) = CarolJoinsStarterFolder(run, "editor");
        var carols = WindowJoinsCarolsFolder(run, carol, folderId, "editor");

        // Add folder → Done on its set-up drawer, then at once the new folder's Choose devices.
        var path = Directory.CreateDirectory(Path.Combine(run.Relay.Work, "Docs")).FullName;
        VellaTor.Launcher.Cross.Diagnostics.QaPickerBridge.Enqueue(VellaTor.Launcher.Cross.Diagnostics.QaPickerBridge.PickKind.Folder, path);
        run.Click("AddFolderButton");
        var overlay = run.Window.FindControl<Grid>("FolderScopeOverlay")!;
        Run.WaitFor(() => overlay.IsVisible, 60);
        var added = System.Text.Json.JsonDocument.Parse(run.Saved("Folders")).RootElement.EnumerateArray()
            .First(f => f.GetProperty("LocalPath").GetString() == path).GetProperty("FolderId").GetString()!;
        run.Click("FolderScopeDoneButton");
        Run.WaitFor(() => !overlay.IsVisible);
        ChooseDevices(run, added);
        Assert.True(run.Window.FindControl<StackPanel>("FolderScopeSharePanel")!.IsVisible);
        // Carol, not a member of it, has a box to tick and the role box beside it.
        Run.WaitFor(() => run.Window.FindControl<ItemsControl>("FolderScopeContactList")!.GetVisualDescendants().OfType<CheckBox>()
            .Any(b => AutomationProperties.GetAutomationId(b) == "ScopeShareContact_" + carol.UserId && b.IsEnabled));
        Assert.True(run.Window.FindControl<StackPanel>("FolderScopeRolePanel")!.IsVisible);

        // Closed, then carol's folder, which the window edits: no share panel, and no role box left from before.
        run.Click("FolderScopeCloseButton");
        ChooseDevices(run, carols);
        Assert.False(run.Window.FindControl<StackPanel>("FolderScopeSharePanel")!.IsVisible);
        Assert.False(run.Window.FindControl<StackPanel>("FolderScopeRolePanel")!.IsVisible);
    }
}
