/*
 * Carries one clipboard bundle addressed to a single contact; each new request gets its own offer
 * id and its own send lease.
 */
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed record ContactClipboardSendRequest(
    ClipboardBundle Bundle,
    string ContactUserId,
    string ContactDisplayName,
    bool RichWasDiscarded = false,
    string? Comment = null)
{
    public Guid OfferId { get; init; } = Guid.NewGuid();
    /// <summary>
    /// A with-expression copy keeps this same lease object rather than creating a new one.
    /// </summary>
    internal ContactClipboardSendLease SendLease { get; } = new(null);
}
