using System;
using System.Collections.Generic;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Pure name contract for incoming contact shares. The dictionary key is the contact's
/// user id and the value is the contact's display label, so the mapping is testable without
/// the UI or other services.
/// </summary>
internal static class ContactNameDirectory
{
    public static Dictionary<string, string> Build(IEnumerable<ContactListItem>? contacts)
    {
        var directory = new Dictionary<string, string>(StringComparer.Ordinal);
        if (contacts is null)
        {
            return directory;
        }

        foreach (var row in contacts)
        {
            // Rows without a user id cannot be looked up, so they are skipped. A repeated id is
            // overwritten, so the last row wins.
            if (string.IsNullOrWhiteSpace(row.ContactUserId))
            {
                continue;
            }

            var label = row.DisplayLabel;
            // A blank label leaves the id absent, so Lookup returns null rather than an empty
            // name.
            if (!string.IsNullOrWhiteSpace(label))
            {
                directory[row.ContactUserId] = label;
            }
        }

        return directory;
    }

    /// <summary>
    /// The contact's trimmed email by user id. Rows without an email are absent.
    /// </summary>
    public static Dictionary<string, string> BuildEmails(IEnumerable<ContactListItem>? contacts)
    {
        var directory = new Dictionary<string, string>(StringComparer.Ordinal);
        if (contacts is null)
        {
            return directory;
        }

        foreach (var row in contacts)
        {
            if (string.IsNullOrWhiteSpace(row.ContactUserId)
                || string.IsNullOrWhiteSpace(row.Email))
            {
                continue;
            }

            // Trimmed so surrounding whitespace is not stored. A repeated id keeps the last row's
            // email.
            directory[row.ContactUserId] = row.Email.Trim();
        }

        return directory;
    }

    public static string? Lookup(
        IReadOnlyDictionary<string, string> names,
        string? counterpartUserId)
    {
        return string.IsNullOrWhiteSpace(counterpartUserId)
            ? null
            : names.TryGetValue(counterpartUserId, out var name) ? name : null;
    }

    /// <summary>
    /// Returns the label of a known contact whose account id STARTS WITH the given short id,
    /// or null when none. Case-insensitive so manual short-id entry matches.
    /// </summary>
    public static string? LookupByPrefix(
        IReadOnlyDictionary<string, string> names,
        string? userIdPrefix)
    {
        if (string.IsNullOrWhiteSpace(userIdPrefix))
        {
            return null;
        }

        // The dictionary is keyed ordinally, but the prefix is matched ignoring case. When several
        // ids share the prefix, whichever entry enumerates first wins.
        foreach (var entry in names)
        {
            if (entry.Key.StartsWith(userIdPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Value;
            }
        }

        return null;
    }
}
