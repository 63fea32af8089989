/*
 * Builds fixed screen states of the main window for visual QA by loading hard-coded fixture
 * devices, transfers, offers, contacts and folders straight into the views. Most QaShow methods
 * first call QaCloseContactFolderOverlays, then navigate the shell to a route, then fill view
 * models and views. The QaOpen methods that return string? give null on success or a readable
 * failure reason; they call QaSettleLayout first so controls are realized before they are
 * searched. Several fields are shared with other code: _qaDeviceRosterFixture feeds
 * IsQaFixtureDevice, and the send and transfer flags mark the loaded data as fixtures.
 * ApplyFolderAccessFacts projects one folder's owner, counts and avatars onto its row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Core.Quota;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private void QaShowSendRecipients()
    {
        // Flags the send roster as fixture data before any devices or targets are loaded below.
        _qaSendRosterFixture = true;
        QaCloseContactFolderOverlays();
        Shell.NavigateTo(SendRoute);
        _manualSendView.SetAccountRosterKnown(true);
        _manualSendView.SetContactSendAvailable(true);
        // Cleared first so repeated calls leave exactly the five fixture devices; the iOS and
        // Android entries pass false for the fourth argument and the other three pass true.
        _manualTransferTargets.Clear();
        foreach (var device in new[]
        {
            MakeQaDevice("qa-mac", "MacBook Pro", "macos", true),
            MakeQaDevice("qa-ios", "iPhone 15", "ios", false),
            MakeQaDevice("qa-linux", "hetzner-box", "linux", true),
            MakeQaDevice("qa-win", "Office-PC", "windows", true),
            MakeQaDevice("qa-android", "Pixel 8", "android", false),
        })
        {
            _manualTransferTargets.Add(device);
        }

        _manualSendView.LoadDevices(_manualTransferTargets);
        // A contact gets true for the fourth constructor argument when its id is "user-max" or it
        // is not sendable, so a blocked fixture contact is flagged even if IsSendable says
        // otherwise.
        _manualSendView.LoadContactTargets(
            ContactFolderVisualFixture.Contacts.Select(c => new SendContactTargetViewModel(
                c.ContactUserId, c.DisplayName, StatusText: null,
                c.ContactUserId == "user-max" || !c.IsSendable)).ToList());
        // Pumps dispatcher and layout so the freshly loaded lists are realized before any check
        // runs.
        QaSettleLayout();
    }

    // Add folder menu from first-run home or inside a populated folder scope (2-3).
    private string? QaOpenAddFolderMenu(bool onHome = false)
    {
        // Settles first because the Add folder button only exists in the visual tree after layout
        // has realized it.
        QaSettleLayout();
        // onHome picks the dashboard; otherwise the populated folder scope view is searched.
        Visual scope = onHome ? _dashboard : _folderMembersView;
        var button = scope.GetVisualDescendants().OfType<AddFolderMenuButton>().FirstOrDefault();
        if (button == null) return "no Add folder ▾ button is realized";
        button.ShowMenu();
        QaSettleLayout();
        // A null OpenMenu counts as not open, so the method returns a failure message instead of
        // throwing.
        return button.OpenMenu?.IsOpen == true ? null : "the Add folder menu did not open";
    }

    private void QaShowFolders(FolderScopeFilter filter)
    {
        QaCloseContactFolderOverlays();
        Shell.NavigateTo(FolderUpdatesRoute);
        _folderMembersView.SetFilter(filter);
    }

    private void QaShowContactsAtCapacity()
    {
        // Free-plan limits feed both the PlanState and its usage; the usage passes 2 and 0 as its
        // first two counts and the plan's active-collaborator limit as the third.
        var limits = PlanEntitlements.Limits("free");
        _planState = new PlanState("free", false, "off", [], 0, limits,
            new PlanUsage(2, 0, limits.ActiveCollaborators),
            2_000_000_000L, 0L, 2_000_000_000L, null);
        QaShowContacts();
    }

    private void QaShowContactsV3()
    {
        // Starts from the capacity state, which also navigates to contacts, and then replaces the
        // contact store contents.
        QaShowContactsAtCapacity();
        var snapshot = ContactFolderVisualFixture.Snapshot();
        // An archive named Архив_2025 received by invitation but not yet decided.
        var folders = snapshot.Folders.Append(new FolderAccessItem(
            "folder-archive-invite", "Архив_2025", localPath: string.Empty,
            ownerUserId: "user-maria", ownerDisplayName: "Мария Котова", isOwner: false,
            enabledOwnDeviceCount: 0, people: [],
            myRole: FolderRole.Editor, myState: MembershipState.Pending)).ToList();
        // Maria is online and Boris was seen recently.
        var contacts = snapshot.Contacts
            .Select(c => c.ContactUserId switch
            {
                "user-maria" => c with { Presence = ContactPresence.Online },
                "user-boris" => c with { Presence = ContactPresence.Offline, LastSeenAtUtc = DateTimeOffset.UtcNow.AddHours(-3) },
                _ => c,
            })
            // A blocked contact stays in the list.
            .Append(new ContactListItem(
                ContactUserId: "user-max", DisplayName: "Max", StatusText: null,
                Status: ContactStatus.Blocked,
                Presence: ContactPresence.Unavailable, SortRank: 3, People: Array.Empty<FolderPersonAccess>(),
                Email: "max@example.com"))
            .ToList();
        _contactSendCapability = true;
        // The store takes the patched snapshot with revision 45; RenderContactBook must follow,
        // because Apply alone does not redraw the page here.
        _contactStore.Apply(snapshot with { SnapshotRevision = 45, Contacts = contacts, Folders = folders });
        RenderContactBook();
    }

    private void QaShowContacts()
    {
        QaCloseContactFolderOverlays();
        Shell.NavigateTo(ContactsRoute);
        ShowAccountWideContacts();
    }

    private bool IsQaFixtureDevice(string deviceId)
    {
        // Read into a local so the null check and the search use the same collection; with no
        // roster loaded every id returns false.
        var roster = _qaDeviceRosterFixture;
        return roster != null && roster.Any(d => string.Equals(d.DeviceId, deviceId, StringComparison.Ordinal));
    }

    // Five fixture devices; `qa-dev-3` is the tunnel-capable target with an open session.
    private void QaShowDeviceRoster(bool openDetails)
    {
        QaCloseContactFolderOverlays();
        Shell.NavigateTo("devices");
        var now = DateTimeOffset.UtcNow;
        // The tunnel-capable device is built alone so its tunnel fields can be set before it is
        // placed third in the list.
        var echo = MakeQaRosterDevice("qa-dev-3", "hetzner-box", "linux", TimeSpan.FromSeconds(20), RoutingServerConnected: true, trustEpoch: 3, now);
        echo.TunnelPort = 52022;
        echo.TunnelSshUsername = "mine";
        echo.TunnelSshCommand = "ssh -p 52022 mine@127.0.0.1";
        echo.TunnelAvailability = RemoteTargetAvailability.Ready;
        echo.ActiveTunnelConnections = 1;
        echo.HasOpenTunnel = true;
        // Only this device follows openDetails; the other four keep their default details state.
        echo.IsDetailsOpen = openDetails;
        var devices = new ObservableCollection<DeviceViewModel>
        {
            MakeQaRosterDevice("qa-dev-1", "MacBook Pro", "macos", TimeSpan.FromSeconds(30), RoutingServerConnected: false, trustEpoch: 5, now),
            MakeQaRosterDevice("qa-dev-2", "iPhone 15", "ios", TimeSpan.FromHours(2), RoutingServerConnected: false, trustEpoch: 2, now),
            echo,
            MakeQaRosterDevice("qa-dev-4", "Office-PC", "windows", TimeSpan.FromMinutes(1), RoutingServerConnected: false, trustEpoch: 4, now),
            MakeQaRosterDevice("qa-dev-5", "Pixel 8", "android", TimeSpan.FromHours(26), RoutingServerConnected: false, trustEpoch: 1, now),
        };
        // Stored before loading so IsQaFixtureDevice recognizes these five ids while the view
        // works with them.
        _qaDeviceRosterFixture = devices;
        _devicesView.SetScreenState(DevicesScreenState.Populated);
        // The roster is loaded with the populated screen state set first, then this device's
        // coherence is overridden afterwards.
        _devicesView.LoadDevices(devices, _deviceId, "debian", _platformName, thisDeviceOnline: true);
        // Pin the connected state for this device over the QA roster.
        _devicesView.SetThisDeviceCoherence(new DeviceStatusSummary(DeviceCoherenceKind.Connected, 0));
    }

    private void QaShowTransferHistory()
    {
        // Loads the two contact offers and navigates to the transfers route, so the history shares
        // the page with those offers.
        QaShowContactOffers();
        var now = DateTimeOffset.UtcNow;
        _qaTransferHistoryFixture = true;
        // After the four Adds the list is t1, t2, t3, t4; the inserts below reorder it.
        _transferViewModels.Clear();
        _transferViewModels.Add(MakeQaTransfer("qa-t-1", TransferDirection.Received, "Q3 budget draft.xlsx", 2411724, "Maria's MacBook", TimeSpan.FromMinutes(4), string.Empty, TransferContentKind.File, now));
        _transferViewModels.Add(MakeQaTransfer("qa-t-2", TransferDirection.Sent, "holiday-photos.zip", 48301112, "Office PC", TimeSpan.FromMinutes(32), "delivered", TransferContentKind.File, now));
        _transferViewModels.Add(MakeQaTransfer("qa-t-3", TransferDirection.Sent, "contract-v2.pdf", 381204, "Boris", TimeSpan.FromHours(3), "failed", TransferContentKind.File, now));
        _transferViewModels.Add(MakeQaTransfer("qa-t-4", TransferDirection.Received, "scan-0042.png", 1204311, "Pixel 8", TimeSpan.FromDays(1), string.Empty, TransferContentKind.File, now));
        var photo = MakeQaTransfer("qa-t-5", TransferDirection.Received, "IMG_4021.HEIC", 3_100_000, "Ulyana K.", TimeSpan.FromHours(20), string.Empty, TransferContentKind.File, now);
        // Only the path is set; no file is created at that location here.
        photo.LocalPath = Path.Combine(Path.GetTempPath(), "IMG_4021.HEIC");
        // Inserting at 0 gives t5, t1, t2, t3, t4.
        _transferViewModels.Insert(0, photo);
        var link = MakeQaTransfer("qa-t-6", TransferDirection.Sent, "Отчет_Q3.xlsx", 2_400_000, Loc.T("Main_ShareLinkPublic"), TimeSpan.FromMinutes(15), "active", TransferContentKind.Link, now);
        link.LinkUrl = "https://example.invalid/d/qa";
        link.LinkId = "qa";
        link.DownloadCount = 2;
        link.MaxDownloads = ProactiveRefreshLeadMinutes;
        // Expiry is stored as a round-trip "O" string, five days ahead.
        link.ExpiresAtUtc = now.AddDays(5).ToString("O");
        _transferViewModels.Insert(0, link);
        // A link made on another device: it carries no URL here.
        var foreignLink = MakeQaTransfer("qa-t-8", TransferDirection.Sent, "made-on-the-mac.pdf", 912_000, Loc.T("Main_ShareLinkPublic"), TimeSpan.FromMinutes(40), "active", TransferContentKind.Link, now);
        foreignLink.LinkId = "qa-foreign";
        foreignLink.ExpiresAtUtc = now.AddDays(2).ToString("O");
        // After the link goes in at 0 and this one at 1 the order is t6, t8, t5, t1, t2, t3, t4.
        _transferViewModels.Insert(1, foreignLink);
        var copied = MakeQaTransfer("qa-t-7", TransferDirection.Received, string.Empty, 979, "MacBook Pro", TimeSpan.FromMinutes(50), "Applied", TransferContentKind.Clipboard, now);
        copied.ClipboardHistoryEventId = 7;
        // Inserting at 3 gives t6, t8, t5, t7, t1, t2, t3, t4.
        _transferViewModels.Insert(3, copied);
        // Index 4 is therefore t1, the budget spreadsheet, which gets the same note as the first
        // contact offer.
        _transferViewModels[4].NoteText = "Посмотри п. 4.2, пожалуйста";
        // Seed only the explicit unread rows.
        TransferSeenStore.ForceUnreadForQa("qa-t-5", "qa-t-7");
        _transfersView.LoadTransfers(_transferViewModels);
    }

    // Two pending contact offers on the transfers page.
    private void QaShowContactOffers()
    {
        QaCloseContactFolderOverlays();
        Shell.NavigateTo(TransfersRoute);
        // Both dictionaries are indexed by user id below; a missing fixture id would throw
        // KeyNotFoundException.
        var names = ContactFolderVisualFixture.ContactNames;
        var emails = ContactNameDirectory.BuildEmails(ContactFolderVisualFixture.Contacts);
        _contactOffers.Clear();
        _contactOffers.Add(new ContactOfferViewModel
        {
            Id = "qa-offer-1",
            FileName = "Q3 budget draft.xlsx",
            SenderDisplayName = names["user-maria"],
            SizeText = LauncherHelpers.FormatSize(2411724),
            ExpiresText = ContactOfferPresentation.FormatExpiry(DateTimeOffset.UtcNow.AddHours(23).ToString("O"), DateTimeOffset.UtcNow),
            SizeBytes = 2411724,
            SenderUserId = "user-maria",
            SenderEmail = emails["user-maria"],
            NoteText = "Посмотри п. 4.2, пожалуйста",
        });
        // The second offer has an empty sender user id and keeps only the sender email, so it has
        // no account id to match.
        _contactOffers.Add(new ContactOfferViewModel
        {
            Id = "qa-offer-2",
            FileName = "holiday-photos.zip",
            SenderDisplayName = names["user-boris"],
            SizeText = LauncherHelpers.FormatSize(48301112),
            ExpiresText = ContactOfferPresentation.FormatExpiry(DateTimeOffset.UtcNow.AddHours(6).ToString("O"), DateTimeOffset.UtcNow),
            SizeBytes = 48301112,
            SenderUserId = string.Empty,
            SenderEmail = emails["user-boris"],
        });
        // Passes a list copy of the offers collection to the view.
        _transfersView.LoadContactOffers(_contactOffers.ToList());
    }

    // Opens the send page with one contact preselected as the destination.
    private void QaShowSendDestination(string contactUserId)
    {
        QaCloseContactFolderOverlays();
        // Every call on _manualSendView is null-conditional, so a missing view skips these steps
        // silently.
        _manualSendView?.SetAccountRosterKnown(true);
        _manualSendView?.SetContactSendAvailable(true);
        // Loads an empty target list first; RefreshContactSendTargets then fills it from the
        // fixture contacts.
        _manualSendView?.LoadContactTargets(Array.Empty<SendContactTargetViewModel>());
        RefreshContactSendTargets(ContactFolderVisualFixture.Contacts);
        Shell.NavigateTo(SendRoute);
        // Preselection runs after navigation, once the send page is the current route.
        _manualSendView?.PreselectContact(contactUserId);
    }

    // Opens one realized contact row's ⋮ menu.
    private string? QaOpenContactOverflow(string contactUserId)
    {
        QaSettleLayout();
        // The row's button is found by its automation id "ContactMoreActions_" plus the contact
        // id, compared ordinally.
        var button = _contactBookView.GetVisualDescendants().OfType<Button>().FirstOrDefault(b =>
            string.Equals(AutomationProperties.GetAutomationId(b), "ContactMoreActions_" + contactUserId, StringComparison.Ordinal));
        if (button == null) return $"no ⋮ button is realized for contact {contactUserId}";
        // The flyout is expected in the button's Tag; any other Tag value is reported as a
        // failure.
        if (button.Tag is not Flyout flyout) return $"the ⋮ for contact {contactUserId} carries no flyout";
        flyout.ShowAt(button);
        QaSettleLayout();
        return flyout.IsOpen ? null : $"the ⋮ flyout for contact {contactUserId} did not open";
    }

    // Opens one realized folder row's ⋮ menu by checking its toggle and
    // reports whether the row's inline actions became visible.
    private string? QaOpenFolderOverflow(string folderId)
    {
        QaSettleLayout();
        var button = _folderMembersView.FindFolderOverflowButton(folderId);
        if (button == null) return QaOverflowFailure(folderId, "no kebab button is realized for that folder row");
        // Checking the toggle is what opens the row's inline actions; the result is read only
        // after another settle.
        button.IsChecked = true;
        QaSettleLayout();
        // Returns null only when a Border with automation id "FolderInlineActions_" plus the
        // folder id exists and is visible; a missing border is reported as a failure too.
        return _folderMembersView.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(border => string.Equals(
                AutomationProperties.GetAutomationId(border),
                $"FolderInlineActions_{folderId}", StringComparison.Ordinal))?.IsVisible == true
                ? null
                : QaOverflowFailure(folderId, "the inline actions panel did not become visible");
    }

    // Bounded settle: runs dispatcher jobs and layout until the window bounds
    // stay unchanged for three passes or three seconds pass.
    private void QaSettleLayout()
    {
        // TickCount64 is a monotonic millisecond count, so the three-second deadline is not
        // affected by clock changes.
        var deadline = Environment.TickCount64 + 3_000;
        // No real size equals (-1, -1), so the first pass always resets the counter; with constant
        // bounds the loop needs four passes to reach three matches.
        var previous = new Size(-1, -1);
        var stable = 0;
        while (Environment.TickCount64 < deadline && stable < 3)
        {
            Dispatcher.UIThread.RunJobs();
            UpdateLayout();
            var current = Bounds.Size;
            stable = current.Equals(previous) ? stable + 1 : 0;
            previous = current;
            // Sleeps about one frame on the calling thread between passes, so at most a few
            // hundred passes fit in the deadline.
            Thread.Sleep(16);
        }
    }

    private static string QaOverflowFailure(string folderId, string reason)
    {
        // The same text goes to telemetry tagged with the reason, and the returned string also
        // names the folder.
        var message = "visual fixture could not open the folder overflow menu: " + reason;
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            message, "qa-visual", ["qa-overflow-" + reason]);
        return $"{message} (folder '{folderId}')";
    }

    private void QaOpenAccessDrawer(string folderId, string? highlightContactUserId = null)
    {
        var folder = ContactFolderVisualFixture.Folder(folderId);
        var myDevices = ContactFolderVisualFixture.OwnDevices(folderId).Select(d => new FolderAccessDeviceViewModel
        {
            DeviceId = d.DeviceId,
            DisplayName = d.DisplayName,
            Initials = FolderStackAvatarViewModel.For(d.DeviceId, d.DisplayName, isActive: true).Initials,
            DetailText = d.TrustedStateText,
            IsEnabled = true,
        }).ToList();
        // Copied into an ordinal dictionary so user-id lookups are exact and case-sensitive.
        var names = ContactFolderVisualFixture.ContactNames.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // The policy is resolved as if the snapshot were fresh and the session valid, with an
        // unknown sync direction; having a local path means LocalPath is not empty or whitespace.
        var policy = LauncherHelpers.ResolveFolderActionPolicy(
            ContactSnapshotHealth.Fresh, new DecisionInputs<FolderAccessItem>(folder), folder.FolderId, !string.IsNullOrWhiteSpace(folder.LocalPath),
            FolderSyncDirection.Unknown, FolderSessionState.Valid);
        FolderAccessDrawerHost.Load(FolderAccessViewModel.FromFolder(
            folder, myDevices, names, policy, highlightContactUserId, localDisplayName: null,
            ContactNameDirectory.BuildEmails(ContactFolderVisualFixture.Contacts)));
        // The drawer goes compact when the window is 620 units wide or narrower.
        FolderAccessDrawerHost.SetCompact((Bounds.Width <= 620));
        FolderAccessDrawerHost.IsVisible = true;
    }

    // Opens the remove confirmation for one rendered contact row.
    private string? QaOpenRemoveContact(string contactUserId)
    {
        // A null contact book view also yields a null card and so the not-rendered message.
        var card = _contactBookView?.FindRenderedCard(contactUserId);
        if (card == null) return $"contact {contactUserId} is not on the rendered page";
        // Calls the same handler the contact book raises, with the window as sender, so the real
        // remove overlay opens.
        ContactBookRemoveContactRequested(this, card);
        return null;
    }

    // Opens the membership picker from one contact entry.
    private void QaOpenContactPicker(string contactUserId)
    {
        var snapshot = _contactStore.Current;
        // First throws InvalidOperationException if the store has no contact with that id.
        var contact = snapshot.Contacts.First(c => string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));
        OpenMembershipPicker(new ContactFolderPickerViewModel(contact, snapshot.Folders), snapshot.SnapshotRevision);
    }

    // The inverse picker from one folder row, optionally with the reader role selected.
    private void QaOpenSharePicker(string folderId, bool selectReader)
    {
        var snapshot = _contactStore.Current;
        var folder = snapshot.Folders.First(f => string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        OpenMembershipPicker(new FolderContactPickerViewModel(folder, snapshot.Contacts), snapshot.SnapshotRevision);
        // The reader role is selected only after the picker is open, because the picker host
        // receives the role once the picker is loaded.
        if (selectReader) MembershipPickerHost.SelectRole(FolderRole.Reader);
    }

    // The folder scope page.
    private void QaOpenFolderScope(string folderId, bool addMode)
    {
        // The scope state fields are set before RenderFolderScopeTitle and PopulateScopeContacts,
        // which build the title and the contact list.
        _scopeFolderId = folderId;
        _scopeRequiresSource = addMode;
        _folderScopeTitleName = ContactFolderVisualFixture.Folder(folderId).DisplayName;
        RenderFolderScopeTitle();
        PopulateScopeContacts(folderId, addMode);
        _scopeDevices.Clear();
        var own = ContactFolderVisualFixture.OwnDevices(folderId).Select(d => d.DeviceId).ToHashSet();
        // The first of the three devices is this device.
        var platforms = new[] { "macos", "windows", "macos" };
        var devices = new[] { ("dev-macbook", "MacBook Pro"), ("dev-windows", "Windows PC"), ("dev-macmini", "Mac mini") };
        for (var i = 0; i < devices.Length; i++)
        {
            var d = new FolderDeviceSubViewModel
            {
                DeviceId = devices[i].Item1,
                DisplayName = devices[i].Item2,
                Platform = platforms[i],
                IsThisDevice = i == 0,
                IsSource = addMode && i == 0,
            };
            // In add mode only this device starts enabled; otherwise a device is enabled when the
            // fixture lists it as one of the folder's own devices.
            d.SetEnabledSilently(addMode ? i == 0 : own.Contains(devices[i].Item1));
            // The source device in add mode cannot be switched off.
            if (addMode && i == 0) d.CanToggle = false;
            _scopeDevices.Add(d);
        }
        FolderScopeLoadingText.IsVisible = false;
        FolderScopeNoDevicesText.IsVisible = false;
        // The add-mode hint is shown as an error status; outside add mode the status is emptied.
        SetFolderScopeStatus(addMode ? Loc.T("Main_FolderScopeAddModeHint") : string.Empty, isError: addMode, isBusy: false);
        FolderScopeOverlay.IsVisible = true;
    }

    private void QaCloseContactFolderOverlays()
    {
        // Each overlay is hidden or closed so a newly shown screen is never covered by a leftover
        // one.
        FolderScopeOverlay.IsVisible = false;
        CloseMembershipPicker();
        CloseFolderAccessDrawer();
        RemoveContactOverlay.IsVisible = false;
    }

    // Projects a folder's access facts (owner, counts, avatars) onto its row.
    private static void ApplyFolderAccessFacts(FolderViewModel vm, FolderAccessItem folder)
    {
        vm.IsOwner = folder.IsOwner;
        // IsOutgoing always mirrors IsOwner here.
        vm.IsOutgoing = folder.IsOwner;
        vm.OwnerDisplayName = folder.OwnerDisplayName;
        ApplyProjectedFolderActionPolicy(vm, folder.IsOwner);
        vm.EnabledOwnDeviceCount = folder.EnabledOwnDeviceCount;
        vm.ActivePeopleCount = folder.People.Count(p => p.State == MembershipState.Active);
        vm.PendingPeopleCount = folder.People.Count(p => p.State == MembershipState.Pending);
        // Pending invitations are not derived from the folder; the count is always reset to zero.
        vm.PendingInvitationCount = 0;
        // Only the first pending person's name is kept, or an empty string when none is pending.
        vm.PendingInviteeDisplayName = folder.People.FirstOrDefault(p => p.State == MembershipState.Pending)?.DisplayName ?? string.Empty;
        vm.OwnDeviceAvatars.Clear();
        foreach (var d in ContactFolderVisualFixture.OwnDevices(folder.FolderId))
            vm.OwnDeviceAvatars.Add(FolderStackAvatarViewModel.For(d.DeviceId, d.DisplayName, isActive: true));
        vm.PeopleAvatars.Clear();
        // Only granted people get avatars; a person missing from the fixture names shows the raw
        // user id.
        foreach (var p in folder.People.Where(p => p.IsGranted))
        {
            var name = ContactFolderVisualFixture.ContactNames.TryGetValue(p.ContactUserId, out var n) ? n : p.ContactUserId;
            vm.PeopleAvatars.Add(FolderStackAvatarViewModel.For(p.ContactUserId, name, isActive: p.State == MembershipState.Active));
        }
        // For folders owned by someone else the people avatars built above are discarded and
        // replaced by a single active owner badge.
        if (!folder.IsOwner)
        {
            // A folder shared with us shows its owner as a single badge.
            vm.PeopleAvatars.Clear();
            vm.PeopleAvatars.Add(FolderStackAvatarViewModel.For(folder.OwnerUserId, folder.OwnerDisplayName, isActive: true));
        }
    }
}
