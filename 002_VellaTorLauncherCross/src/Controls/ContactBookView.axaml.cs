/*
 * Turns a contact snapshot, folder access data and participant quota numbers into the contact book
 * screen. Load builds sorted contact cards, then shows or hides the unavailable, stale, empty,
 * capacity and invitation panels. User actions leave the control only as events, and the host
 * reacts by calling Load again. Capacity rendering keeps its last inputs in fields so the "what
 * counts" toggle can redraw without a new Load. Static helpers compute the banner key, the
 * capacity line and the unlisted seat holders apart from any control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class ContactBookView : UserControl
{
    /// <summary>
    /// Read only while the capacity line is being rendered, so a change takes effect on the next
    /// Load or toggle.
    /// </summary>
    public bool SeePlansAvailable { get; set; }

    /// <summary>
    /// Holds the last resolved stale-banner resource key and is only reassigned while the stale
    /// banner is shown.
    /// </summary>
    private string? _staleBannerKey;

    private bool _capacityUnavailable;

    /// <summary>
    /// Survives across Load calls, so the explanation stays open until toggled again; it has no
    /// effect while at capacity, because the body is then always shown.
    /// </summary>
    private bool _capacityBodyExpanded;

    /// <summary>
    /// Copied from the last rendered line so ToggleCapacityBody can tell whether the body is locked
    /// open.
    /// </summary>
    private bool _capacityAtCapacity;

    private const double CompactWidth = 576;

    private bool? _forcedCompact;

    private ContactSnapshotHealth _sentInvitationHealth;

    public event EventHandler<(string FolderId, string Key)>? FolderAccessRequested;

    public event EventHandler<(string FolderId, string UserId)>? ParticipantHolderAccessRequested;

    public event EventHandler<string>? ShareWithContactRequested;

    public event EventHandler<string>? SendFileToContactRequested;

    public event EventHandler<string>? SecurityReviewRequested;

    public event EventHandler<ContactCardViewModel>? RemoveContactRequested;

    public event EventHandler<ContactCardViewModel>? BlockContactRequested;

    public event EventHandler<ContactCardViewModel>? UnblockContactRequested;

    public event EventHandler? AddContactRequested;

    public event EventHandler<string>? AcceptFolderInvitationRequested;

    public event EventHandler<string>? DeclineFolderInvitationRequested;

    public event EventHandler? RetryLoadRequested;

    // `-1` = unknown (no quota payload received yet). Drives the
    // participant-capacity status line under the Contacts header.
    private int _capacityUsage = -1;

    /// <summary>
    /// Like the usage, -1 means unknown, and either value below zero hides the capacity line.
    /// </summary>
    private int _capacityLimit = -1;

    // The owner's outgoing invitations.
    private IReadOnlyList<OutgoingFolderInvitationViewModel> _sentInvitations =
        Array.Empty<OutgoingFolderInvitationViewModel>();

    public ContactBookView()
    {
        InitializeComponent();
        // Routes the empty state's call to action to the same AddContactRequested event the host
        // already handles.
        ContactsEmptyState.PrimaryClicked += (_, _) =>
            AddContactRequested?.Invoke(this, EventArgs.Empty);
    }

    // Forget any rendered per-folder invite operation error.
    public void ClearInvitationActionError()
    {
        InvitationActionErrorText.Text = string.Empty;
        InvitationActionErrorPanel.IsVisible = false;
    }

    public void ShowInvitationActionError(string message)
    {
        InvitationActionErrorText.Text = message;
        // A whitespace-only message still sets the text but leaves the panel hidden.
        InvitationActionErrorPanel.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    /// <summary>
    /// With health Unavailable no cards are built. A null folders list passes null ownership sets
    /// to each card, hides the seat holders and leaves the invitation panel as it was.
    /// </summary>
    public void Load(
        IReadOnlyList<ContactListItem> contacts,
        ContactSnapshotHealth health,
        string? errorCode = null,
        IReadOnlyList<FolderAccessItem>? folders = null,
        int participantUsage = -1,
        int participantLimit = -1,
        bool contactSendAvailable = false,
        bool contactClipboardAvailable = false,
        bool hasEverLoaded = true)
    {
        // Folder ids compare case-insensitively here, while contact ids elsewhere compare
        // ordinally.
        var ownedFolderIds = folders == null
            ? null
            : new HashSet<string>(
                folders.Where(f => f.IsOwner).Select(f => f.FolderId),
                StringComparer.OrdinalIgnoreCase);
        // Participant-or-owner is a local capability, independent of ownership:
        // an accepted member has an active folder even though they are not
        // the owner.
        var myActiveFolderIds = folders == null
            ? null
            : new HashSet<string>(
                folders.Where(f =>
                        f.IsOwner || f.MyState == MembershipState.Active)
                    .Select(f => f.FolderId),
                StringComparer.OrdinalIgnoreCase);
        var unavailable = health == ContactSnapshotHealth.Unavailable;
        // Removed contacts are dropped and blocked ones sorted last, then by label ignoring case;
        // for active "bob", blocked "Alice" and active "carol" the order is bob, carol, Alice.
        var cards = unavailable
            ? new List<ContactCardViewModel>()
            : contacts
                .Where(c => c.Status != ContactStatus.Removed)
                .OrderBy(c => c.Status == ContactStatus.Blocked ? 1 : 0)
                .ThenBy(c => c.DisplayLabel, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => ContactCardViewModel.FromContact(
                    c,
                    ownedFolderIds,
                    myActiveFolderIds,
                    contactSendAvailable,
                    contactClipboardAvailable,
                    health))
                .ToList();
        // When SameContactCards reports the lists equal, the current source and its realized card
        // controls are kept as they are.
        var unchanged = SameContactCards(
            ContactCards.ItemsSource as IReadOnlyList<ContactCardViewModel>,
            cards);
        if (!unchanged)
        {
            // Replacing the source re-realizes every card control. Retain the
            // per-contact expanded state by identity for the surviving cards.
            var previouslyOpen = (ContactCards.ItemsSource as IEnumerable<ContactCardViewModel>)
                ?.Where(c => c.IsDetailsExpanded)
                .Select(c => c.ContactUserId)
                .ToHashSet(StringComparer.Ordinal);
            if (previouslyOpen is { Count: > 0 })
            {
                // Expanded state is matched by ContactUserId, so a card whose contact vanished
                // from the new list simply loses it.
                foreach (var card in cards.Where(c => previouslyOpen.Contains(c.ContactUserId)))
                    card.IsDetailsExpanded = true;
            }

            ContactCards.ItemsSource = cards;
        }
        ContactCards.IsVisible = !unavailable;
        // An empty card list hides both the list card and its header, while the count text still
        // shows 0.
        ContactsListCard.IsVisible = cards.Count > 0;
        ContactsSectionHeader.IsVisible = cards.Count > 0;
        ContactsCountText.Text = cards.Count.ToString(CultureInfo.CurrentCulture);
        UnavailablePanel.IsVisible = unavailable;
        AddContactButton.IsVisible = !unavailable;
        var staleBanner = health == ContactSnapshotHealth.StaleWithError;
        StaleBanner.IsVisible = staleBanner;
        // Manual retry is offered only while the contacts have never loaded
        // for this identity.
        var ownerRetripAvailable = staleBanner && !hasEverLoaded;
        // The retry button needs both a StaleWithError snapshot and an identity that has never
        // loaded.
        StaleRetryButton.IsVisible = ownerRetripAvailable;
        if (staleBanner)
        {
            // Cold identity failure (never loaded): distinct copy that does NOT
            // imply cached contacts were preserved.
            _staleBannerKey = ResolveStaleBannerKey(errorCode, hasEverLoaded);
            StaleBannerText.Text = Loc.T(_staleBannerKey);
        }
        // LoadInvitations must run before the empty-state check below, because that check reads
        // InvitationsPanel.IsVisible.
        RenderParticipantCapacity(participantUsage, participantLimit, unavailable);
        RenderUnlistedParticipantHolders(contacts, folders, participantUsage, participantLimit, unavailable);
        LoadInvitations(folders, health, contacts);
        // The empty state appears only for a Fresh snapshot with no cards and no visible
        // invitations, so stale or initial states never claim the book is empty.
        ContactsEmptyState.IsVisible =
            cards.Count == 0 &&
            health == ContactSnapshotHealth.Fresh &&
            !InvitationsPanel.IsVisible;
    }

    // StaleWithError copy selection. An identity whose contacts never loaded
    // gets the first-load failure copy; otherwise the error code's presented
    // message is used.
    internal static string ResolveStaleBannerKey(string? errorCode, bool hasEverLoaded)
    {
        // For example, errorCode "x" with hasEverLoaded false returns the first-load key without
        // consulting the presenter.
        if (!hasEverLoaded)
        {
            return "Contacts_Error_FirstLoadFailed";
        }
        return ContactErrorPresenter.Present(errorCode).MessageResourceKey;
    }

    private void StaleRetryClicked(object? sender, RoutedEventArgs e)
    {
        RetryLoadRequested?.Invoke(this, EventArgs.Empty);
    }

    // The rendered card for a contact, if still listed.
    internal ContactCardViewModel? FindRenderedCard(string contactUserId)
    {
        // Returns null when no source is set or no card has an ordinally equal id.
        return (ContactCards.ItemsSource as IEnumerable<ContactCardViewModel>)
            ?.FirstOrDefault(c => string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));
    }

    // Renders the participant-capacity status line with a proportional meter.
    // Hidden until the count can be read.
    private void RenderParticipantCapacity(int usage, int limit, bool unavailable)
    {
        // Stored before the visibility check so a later toggle redraws with the same inputs even
        // when the line is hidden.
        _capacityUsage = usage;
        _capacityLimit = limit;
        _capacityUnavailable = unavailable;
        var line = ResolveParticipantCapacityLine(usage, limit);
        // The panel shows only when both numbers are known and the snapshot is not Unavailable.
        CapacityPanel.IsVisible = line.Show && !unavailable;
        if (!line.Show)
            return;
        CapacityHeadlineText.Text = line.Count;
        AutomationProperties.SetName(CapacityHeadlineText, line.Headline);
        CapacityBodyText.Text = line.Body;
        CapacitySeePlansButton.IsVisible = SeePlansAvailable;
        CapacityPanel.Classes.Set("atCapacity", line.AtCapacity);
        _capacityAtCapacity = line.AtCapacity;
        // The toggle's checked state mirrors the body, so at capacity it reads as checked even if
        // the user never expanded it.
        CapacityBodyText.IsVisible = line.AtCapacity || _capacityBodyExpanded;
        CapacityWhatCountsButton.IsChecked = CapacityBodyText.IsVisible;
        // The tooltip and help text carry the explanation only while the body is hidden, so the
        // text is never shown twice.
        var explanationTooltip = CapacityBodyText.IsVisible
            ? null
            : Loc.T("Contacts_Capacity_Body");
        ToolTip.SetTip(CapacityWhatCountsButton, explanationTooltip);
        AutomationProperties.SetName(
            CapacityWhatCountsButton,
            Loc.T("Contacts_Capacity_WhatCounts"));
        AutomationProperties.SetHelpText(CapacityWhatCountsButton, explanationTooltip);
        ToolTip.SetTip(CapacityHeadlineText, line.Headline);
        // The fill is the track width times the clamped ratio: usage 3, limit 4 on a 200-wide
        // track gives 150; usage over the limit, or a limit of 0, fills the whole track.
        CapacityMeterFill.Width = CapacityMeterTrack.Width *
                                  (limit > 0
                                      ? Math.Clamp((double)usage / limit, 0d, 1d)
                                      : 1d);
    }

    // Owner-scope roster people whom no rendered contact card can name:
    // active participants of owned folders who are not the folder owner.
    internal static List<ParticipantSeatHolderViewModel> UnlistedParticipantHolders(
        IReadOnlyList<ContactListItem> contacts,
        IReadOnlyList<FolderAccessItem> folders)
    {
        // Removed contacts are left out of the known set, so a removed contact who still holds a
        // seat is listed here.
        var knownContactIds = contacts
            .Where(contact => contact.Status != ContactStatus.Removed)
            .Select(contact => contact.ContactUserId)
            .ToHashSet(StringComparer.Ordinal);
        // Only folders the user owns count; a person active in two owned folders yields two rows,
        // ordered by name and then folder name.
        return folders
            .Where(folder => folder.IsOwner)
            .SelectMany(folder => folder.GrantedPeople
                .Where(person => !person.IsFolderOwner &&
                                person.State == MembershipState.Active &&
                                !knownContactIds.Contains(person.ContactUserId))
                .Select(person => new ParticipantSeatHolderViewModel
                {
                    FolderId = folder.FolderId,
                    UserId = person.ContactUserId,
                    DisplayName = string.IsNullOrWhiteSpace(person.DisplayName)
                        ? person.ContactUserId
                        : person.DisplayName,
                    FolderDisplayName = folder.DisplayName,
                    Role = person.Role,
                    State = person.State
                }))
            .OrderBy(holder => holder.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(holder => holder.FolderDisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void RenderUnlistedParticipantHolders(
        IReadOnlyList<ContactListItem> contacts,
        IReadOnlyList<FolderAccessItem>? folders,
        int usage,
        int limit,
        bool unavailable)
    {
        // Any unknown quota number, an Unavailable snapshot or missing folders clears the list and
        // hides the panel.
        if (unavailable || usage < 0 || limit < 0 || folders == null)
        {
            CapacityHoldersPanel.IsVisible = false;
            CapacityHolders.ItemsSource = null;
            return;
        }

        var holders = UnlistedParticipantHolders(contacts, folders);
        CapacityHolders.ItemsSource = holders;
        CapacityHoldersPanel.IsVisible = holders.Count > 0;
    }

    // The line the slots-used header renders, isolated from the Avalonia
    // controls so the at-capacity branch can be exercised directly.
    // An unknown count renders no line at all (show=false).
    internal readonly record struct ParticipantCapacityLine(
        bool Show,
        string Headline,
        string Body,
        bool AtCapacity,
        string Count);

    internal static ParticipantCapacityLine ResolveParticipantCapacityLine(int usage, int limit)
    {
        // Either number below zero means unknown and yields Show false with empty strings.
        if (usage < 0 || limit < 0)
            return new ParticipantCapacityLine(false, string.Empty, string.Empty, false, string.Empty);
        // The count is at capacity whenever usage reaches the limit: 5 of 5 or 6 of 5 counts as
        // full, and so does 0 of 0.
        var atCapacity = usage >= limit;
        return new ParticipantCapacityLine(
            true,
            Loc.TF("Contacts_Capacity_HeaderFmt", usage, limit),
            atCapacity
                ? Loc.T("Contacts_Capacity_BodyFull")
                : Loc.T("Contacts_Capacity_Body"),
            atCapacity,
            Loc.TF("Contacts_Capacity_CountFmt", usage, limit));
    }

    // Applies each incoming invitation row's operation status key from the
    // supplied lookup.
    public void ApplyFolderOperationStates(Func<string, string?> statusFor)
    {
        // Does nothing while no invitation source is set, and any row that is not an incoming
        // invitation is skipped.
        foreach (var inv in InvitationRows.ItemsSource?.OfType<IncomingFolderInvitationViewModel>()
                 ?? Enumerable.Empty<IncomingFolderInvitationViewModel>())
            inv.OperationStatusKey = statusFor(inv.FolderId);
    }

    private void LoadInvitations(
        IReadOnlyList<FolderAccessItem>? folders,
        ContactSnapshotHealth health,
        IReadOnlyList<ContactListItem> contacts)
    {
        // Folders missing or an Initial snapshot leave the current invitation rows and panel
        // untouched.
        if (folders == null ||
            health == ContactSnapshotHealth.Initial)
            return;
        if (health == ContactSnapshotHealth.Unavailable)
        {
            InvitationsPanel.IsVisible = false;
            InvitationRows.ItemsSource = null;
            return;
        }

        // Only folders where the user's own membership is pending become rows, sorted by folder
        // name ignoring case.
        var pending = folders
            .Where(f => f.IsMyMembershipPending)
            .OrderBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(f => IncomingFolderInvitationViewModel.FromFolder(f, contacts))
            .ToList();
        InvitationRows.ItemsSource = pending;
        InvitationsPanel.IsVisible = pending.Count > 0;
        // The title is always formatted with the pending count, even when the panel ends up hidden
        // at zero.
        InvitationsTitle.Text = Loc.TF("Contacts_Invitations_Title", pending.Count);
    }

    private void ToggleCapacityBody()
    {
        // At capacity the body is locked open, so a click only re-renders; this also puts the
        // toggle's checked state back to match the visible body.
        if (_capacityAtCapacity)
        {
            RenderParticipantCapacity(
                _capacityUsage,
                _capacityLimit,
                _capacityUnavailable);
            return;
        }
        // Below capacity the click flips the stored expansion, and the re-render below applies it
        // to the body, toggle and tooltip.
        _capacityBodyExpanded = !_capacityBodyExpanded;
        RenderParticipantCapacity(
            _capacityUsage,
            _capacityLimit,
            _capacityUnavailable);
    }

    private void CapacityWhatCountsClicked(object? sender, RoutedEventArgs e)
    {
        ToggleCapacityBody();
    }
}
