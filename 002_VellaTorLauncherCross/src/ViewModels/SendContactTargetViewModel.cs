/*
 * Bindable row for one contact in a send-target list. It holds the identity, the search fields,
 * presence data and the selection and unreachable flags. It raises change notifications so bound
 * views refresh. The presence and subtitle values are computed on every read, so they change only
 * when someone raises their notifications, which RelocalizeText does. UpdateFrom refreshes an
 * existing row from a newer one and keeps its selection and identity.
 */
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed class SendContactTargetViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One immutable brush shared by all rows, used as the selected background.
    /// </summary>
    private static readonly IBrush SelectedTargetBrush =
        new ImmutableSolidColorBrush(Color.Parse("#3355E49A"), 1d, null);

    private bool _isSelectedTarget;
    private bool _isUnreachable;

    public required string ContactUserId { get; init; }
    public required string DisplayName { get; set; }

    /// <summary>
    /// Used with object initializers such as ForContact, which must set both required members.
    /// </summary>
    public SendContactTargetViewModel()
    {
    }

    /// <summary>A row from its parts; <paramref name="isUnreachable"/> marks a contact files cannot be sent to.</summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public SendContactTargetViewModel(string contactUserId, string displayName, string? StatusText, bool isUnreachable)
    {
        // StatusText can only be set here, so rows built through the parameterless path leave it
        // null. The unreachable flag is set on the field, so no change event fires during
        // construction.
        ContactUserId = contactUserId;
        DisplayName = displayName;
        this.StatusText = StatusText;
        _isUnreachable = isUnreachable;
    }

    /// <summary>A status line given with the row, if any.</summary>
    public string? StatusText { get; }

    /// <summary>
    /// Nickname and display name are trimmed and null fields become empty, so Matches and the
    /// subtitle never see null.
    /// </summary>
    public static SendContactTargetViewModel ForContact(
        ContactListItem contact,
        ContactSnapshotHealth snapshotHealth = ContactSnapshotHealth.Fresh) =>
        new()
        {
            ContactUserId = contact.ContactUserId,
            DisplayName = contact.DisplayLabel,
            Alias = contact.Nickname?.Trim() ?? string.Empty,
            RealName = contact.DisplayName?.Trim() ?? string.Empty,
            Email = contact.Email ?? string.Empty,
            Presence = contact.Presence,
            LastSeenAtUtc = contact.LastSeenAtUtc,
            LastSeenBucket = contact.LastSeenBucket,
            SnapshotHealth = snapshotHealth,
        };
    public ContactPresence Presence { get; set; } = ContactPresence.Unavailable;
    public DateTimeOffset? LastSeenAtUtc { get; set; }
    public string? LastSeenBucket { get; set; }
    public ContactSnapshotHealth SnapshotHealth { get; set; } = ContactSnapshotHealth.Fresh;
    /// <summary>
    /// When set, replaces the current UTC time in presence formatting, for example to get a fixed
    /// last-seen text.
    /// </summary>
    public DateTimeOffset? NowOverrideUtc { get; set; }
    /// <summary>
    /// Re-formatted on each access, so each of the four presence properties below runs Format
    /// separately.
    /// </summary>
    private ContactPresencePresentation CurrentPresence =>
        ContactPresenceText.Format(
            ContactStatus.Member,
            Presence,
            LastSeenAtUtc,
            SnapshotHealth,
            NowOverrideUtc ?? DateTimeOffset.UtcNow,
            LastSeenBucket);
    public bool HasPresence => CurrentPresence.Show;
    public bool IsOnline => CurrentPresence.IsOnline;
    public bool IsStalePresence => CurrentPresence.IsStale;
    public string PresenceText => CurrentPresence.Text;
    public string Alias { get; set; } = string.Empty;
    public string RealName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Case-insensitive substring match on any of the four fields; an empty query matches every
    /// row.
    /// </summary>
    public bool Matches(string query) =>
        DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        Alias.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        RealName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        Email.Contains(query, StringComparison.OrdinalIgnoreCase);
    public string  Subtitle => ContactEmailLine.For(Email, DisplayName);
    public bool HasSubtitle => ContactEmailLine.Has(Email, DisplayName);
    /// <summary>
    /// The email subtitle line is hidden whenever a presence line is shown.
    /// </summary>
    public bool ShowSubtitleLine => HasSubtitle && !HasPresence;

    public bool IsSelectedTarget
    {
        get => _isSelectedTarget;
        set
        {
            // Setting the same value returns early and raises no events.
            if (_isSelectedTarget == value)
                return;

            _isSelectedTarget = value;
            // The three derived properties read the same field, so they are notified together with
            // it.
            OnPropertyChanged(nameof(IsSelectedTarget));
            OnPropertyChanged(nameof(AutomationItemStatus));
            OnPropertyChanged(nameof(SelectionGlyph));
            OnPropertyChanged(nameof(SelectionBackground));
        }
    }

    public string AutomationItemStatus => _isSelectedTarget ? "selected" : "not-selected";
    public string SelectionGlyph => _isSelectedTarget ? "✓" : string.Empty;
    public IBrush SelectionBackground => _isSelectedTarget ? SelectedTargetBrush : Brushes.Transparent;

    public bool IsUnreachable
    {
        get => _isUnreachable;
        set
        {
            if (_isUnreachable == value)
                return;

            _isUnreachable = value;
            OnPropertyChanged(nameof(IsUnreachable));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Copies every data field except ContactUserId, StatusText and the selection flag. Copying a
    /// row onto itself does nothing.
    /// </summary>
    public void UpdateFrom(SendContactTargetViewModel source)
    {
        if (ReferenceEquals(this, source))
            return;

        DisplayName = source.DisplayName;
        Alias = source.Alias;
        RealName = source.RealName;
        Email = source.Email;
        Presence = source.Presence;
        LastSeenAtUtc = source.LastSeenAtUtc;
        LastSeenBucket = source.LastSeenBucket;
        SnapshotHealth = source.SnapshotHealth;
        NowOverrideUtc = source.NowOverrideUtc;
        IsUnreachable = source.IsUnreachable;
        // The plain setters raise no events, so notifications are raised here; IsUnreachable
        // raised its own above.
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(HasSubtitle));
        OnPropertyChanged(nameof(ShowSubtitleLine));
        RelocalizeText();
    }

    /// <summary>
    /// Changes no state; it only notifies bindings to re-read the computed subtitle and presence
    /// values.
    /// </summary>
    public void RelocalizeText()
    {
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(HasSubtitle));
        OnPropertyChanged(nameof(ShowSubtitleLine));
        OnPropertyChanged(nameof(HasPresence));
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(IsStalePresence));
        OnPropertyChanged(nameof(PresenceText));
    }

    /// <summary>
    /// With no subscribers, nothing is raised.
    /// </summary>
    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
