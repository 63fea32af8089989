using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Data;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

public interface IContactBook
{
    ReadOnlyObservableCollection<MemberViewModel> Contacts { get; }
    void Sync(IEnumerable<MemberViewModel> snapshot);
    Task InviteAsync(string emailOrUserId);
    Task RevokeAsync(string memberId);
    Task RefreshAsync(string? folderId = null);
}

/// <summary>
/// Holds contacts only in memory: Sync is the only member that changes them, and invite, revoke and
/// refresh complete without effect.
/// </summary>
public sealed class ContactBookStub : IContactBook
{
    public ReadOnlyObservableCollection<MemberViewModel> Contacts { get; }
    private readonly ObservableCollection<MemberViewModel> _contacts = [];

    /// <summary>
    /// A read-only view over the same list, so changes made by Sync show through to binders.
    /// </summary>
    public ContactBookStub()
        => Contacts = new(_contacts);

    public void Sync(IEnumerable<MemberViewModel> snapshot)
    {
        // Sync replaces the whole list, raising a reset followed by one add per item; duplicates
        // in the snapshot are kept.
        _contacts.Clear();
        foreach (var m in snapshot) _contacts.Add(m);
    }

    public Task InviteAsync(string emailOrUserId) => Task.CompletedTask;
    public Task RevokeAsync(string memberId) => Task.CompletedTask;
    public Task RefreshAsync(string? folderId = null) => Task.CompletedTask;
}

// ── Display-name priority (ContactListItem.DisplayName vs Nickname vs Email) ──
// Precedence: local nickname (user-chosen) → server display name → email.
internal static class ContactDisplayLabel
{
    /// <summary>
    /// Null is treated as empty, and the name is trimmed before the placeholder test.
    /// </summary>
    public static bool IsPlaceholder(string? displayName)
        => TransferCounterpartName.IsMintedAccountPlaceholder((displayName ?? string.Empty).Trim());

    // One label per contact, first non-empty wins: nickname over account name,
    // account name over email, email over the caller-supplied fallback.
    // A display name that is a minted placeholder or just the account id itself
    // yields to the email; it is only used when no email is known.
    public static string Primary(string? nickname, string? displayName, string? email,
        string fallback = "", string? accountId = null)
    {
        var nick = nickname?.Trim() ?? string.Empty;
        if (nick.Length > 0) return nick;
        var display = displayName?.Trim() ?? string.Empty;
        // The account id is trimmed and compared ignoring case.
        var displayIsWiredAccountId = display.Length > 0 && !string.IsNullOrWhiteSpace(accountId) &&
            string.Equals(display, accountId!.Trim(), StringComparison.OrdinalIgnoreCase);
        if (display.Length > 0 && !IsPlaceholder(display) && !displayIsWiredAccountId) return display;
        var mail = email?.Trim() ?? string.Empty;
        if (mail.Length > 0) return mail;
        // Primary("  ", "u-1", null, "x", "U-1") returns "u-1": the display name matches the
        // account id, but no email is known.
        return display.Length > 0 ? display : fallback;
    }

    // Timeline / detail / tooltip label: the contact-row triad cascade for one
    // account, falling back to the wire-carried display name or id verbatim.
    public static string ForAccount(IEnumerable<ContactListItem>? contacts, string? userId, string? wireName)
    {
        // A blank userId skips the lookup. Otherwise the match is ordinal and case-sensitive, and
        // the first row wins.
        var known = string.IsNullOrWhiteSpace(userId)
            ? null
            : contacts?.FirstOrDefault(c => string.Equals(c.ContactUserId, userId, StringComparison.Ordinal));
        var wire = wireName?.Trim() ?? string.Empty;
        // A non-empty wire name replaces the stored display name but still ranks below the
        // nickname. The untrimmed userId is the last fallback.
        if (known is not null) return Primary(known.Nickname, wire.Length > 0 ? wire : known.DisplayName, known.Email, userId ?? string.Empty, known.ContactUserId);
        // For an unknown account, the wire name wins, then the trimmed userId, then an empty
        // string.
        return wire.Length > 0 ? wire : userId?.Trim() ?? string.Empty;
    }

    // The full contact triad.
    public static string Primary(ContactListItem contact, string fallback = "")
        => Primary(contact.Nickname, contact.DisplayName, contact.Email, fallback, contact.ContactUserId);
}
