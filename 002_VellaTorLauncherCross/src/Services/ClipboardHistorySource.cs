using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What a clipboard history row's Copy again, Delete and preview act on: one of this account's own
/// clipboard events, a contact offer accepted here, or a clip kept only locally.
/// </summary>
public abstract record ClipboardHistorySource
{
    private ClipboardHistorySource()
    {
    }

    /// <summary>The key deletions of this source are serialised under ("event:42" for event 42).</summary>
    public abstract string ActionKey { get; }

    /// <summary>Whether the clip's content can still be read here.</summary>
    public abstract bool ContentAvailable { get; }

    /// <summary>
    /// A preview is offered only for content still readable here that reached a clipboard: an
    /// accepted offer once copied, an own clip once applied, either while unconfirmed.
    /// </summary>
    public static bool OffersPreview(ClipboardHistorySource? source, string? status) =>
        source is { ContentAvailable: true } && status?.ToLowerInvariant() switch
        {
            "unconfirmed" or "apply_unknown" => true,
            "copied" => source is AcceptedContact,
            "applied" => source is not AcceptedContact,
            _ => false,
        };

    public sealed record OwnEvent(long EventId) : ClipboardHistorySource
    {
        public override string ActionKey => $"event:{EventId}";
        public override bool ContentAvailable => EventId > 0;
    }

    internal sealed record AcceptedContact(ContactClipboardHistoryRecord Record) : ClipboardHistorySource
    {
        public override string ActionKey => $"contact:{Record.OfferId:D}";
        public override bool ContentAvailable => Record.HasLocalContent;
    }

    public sealed record Local(Guid LocalId) : ClipboardHistorySource
    {
        public override string ActionKey => $"local:{LocalId:D}";
        public override bool ContentAvailable => true;
    }
}
