/*
 * Reads the capability list from a relay version JSON body and tests whether a name is in it.
 * TryReadCapabilities can require a non-blank string "version" and accepts only an array of
 * non-blank strings. A body with no "capabilities" field still succeeds with an empty list.
 * Advertises calls it with requireVersion false and compares case-sensitively, so a malformed body
 * means nothing is advertised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Read-only identifiers for capabilities advertised by relay + account-db.
/// Clients trust these capabilities only when the relay atomically verified
/// both authorization and account-db availability for the exact account.
/// </summary>
public static class ContactWireCapabilities
{
    /// <summary>
    /// Compared ordinally, so advertised names must match these exactly, including case.
    /// </summary>
    public const string ContactsV1 = "contacts-v1";
    public const string TransfersToContactsV1 = "transfers-to-contacts-v1";
    public const string ContactClipboardV1 = "contact-clipboard-v1";
    public const string ContactClipboardImagesV1 = "contact-clipboard-images-v1";
    public const string ContactClipboardV2 = "contact-clipboard-v2";
    public const string ClipboardCommentV1 = "clipboard-comment-v1";
    public const string FileNotesV1 = "file-notes-v1";

    /// <summary>
    /// A blank capability gives false even when the body parses.
    /// </summary>
    public static bool Advertises(string? versionBody, string capability)
        => TryReadCapabilities(versionBody, requireVersion: false, out var capabilities)
           && !string.IsNullOrWhiteSpace(capability)
           && capabilities.Contains(capability, StringComparer.Ordinal);

    public static bool TryReadCapabilities(
        string? versionBody, bool requireVersion, out IReadOnlyList<string> capabilities)
    {
        // Set first so every false return leaves an empty list.
        capabilities = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(versionBody)) return false;
        try
        {
            using var doc = JsonDocument.Parse(versionBody);
            // A root array or scalar is rejected.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (requireVersion
                && (!doc.RootElement.TryGetProperty("version", out var version)
                    || version.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(version.GetString())))
                return false;
            // A body without the capabilities field is valid and advertises none.
            if (!doc.RootElement.TryGetProperty("capabilities", out var advertised)) return true;
            // For example, "capabilities":"contacts-v1" as a bare string fails instead of counting
            // as one entry.
            if (advertised.ValueKind != JsonValueKind.Array) return false;
            var parsed = new List<string>();
            foreach (var item in advertised.EnumerateArray())
            {
                // One null, number or blank entry rejects the whole list, not just that item.
                if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                    return false;
                parsed.Add(item.GetString()!);
            }
            // Assigned only after every element passes.
            capabilities = parsed;
            return true;
        }
        catch (JsonException) { return false; }
    }
}
