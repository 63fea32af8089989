using System.Net;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// The handful of machine-actionable cases the wire client extracts from an error
/// body.
///
/// This deliberately stops before any user text; turning a code into a sentence
/// belongs to the UI layer.
/// </summary>
internal sealed record ContactClipboardWireError(
    HttpStatusCode Status,
    string? Code,
    bool Retryable,
    int? RetryAfterSeconds,
    string? Reason = null,
    DateTimeOffset? NotBeforeUtc = null);
