using System.Linq;

namespace VellaTor.Agent;

/// <summary>
/// What the relay's path-rename announcement answer established: the definite
/// outcomes and the only non-answer. NotAnnounced covers every body that does
/// not carry one of the relay's recognized status codes.
/// </summary>
internal readonly record struct SharedRenameAnnouncement(
    SharedRenameAnnouncementOutcome Outcome, string Status)
{
    /// <summary>
    /// Maps the relay-issued status strings. An unrecognized or missing value
    /// reads as not announced.
    /// </summary>
    internal static SharedRenameAnnouncement FromReceipt(string? status) => new(
        status switch
        {
            "rename_hint_announced" => SharedRenameAnnouncementOutcome.Announced,
            "rename_hint_already_announced" => SharedRenameAnnouncementOutcome.AlreadyAnnounced,
            "rename_hint_source_missing" => SharedRenameAnnouncementOutcome.SourceMissing,
            _ => SharedRenameAnnouncementOutcome.NotAnnounced,
        },
        Token(status));

    /// <summary>
    /// The receipt spelling as one log token: always present, at most 48
    /// characters, and restricted to token characters so nothing a peer sends
    /// can add line breaks or bytes.
    /// </summary>
    private static string Token(string? status) => string.IsNullOrWhiteSpace(status)
        ? "no-status"
        : new string((status ?? string.Empty)
            .Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            .Take(48)
            .ToArray()) is { Length: > 0 } tokenized
                ? tokenized
                : "unreadable-status";

    /// <summary>Exactly the two announced outcomes are fact-carrying.</summary>
    public bool IsAnnounced =>
        Outcome is SharedRenameAnnouncementOutcome.Announced
            or SharedRenameAnnouncementOutcome.AlreadyAnnounced;
}
