namespace VellaTor.Core.Transfers;

/// <summary>How a share link is made: hours until it expires, how many downloads it allows, who it is e-mailed to.</summary>
public sealed record SendShareLinkOptions(int ExpiresInHours, int MaxDownloads, string? RecipientEmail);

/// <summary>The relay route a share-link send is looked up under when its outcome must be recovered.</summary>
public enum SendShareLinkLookupRoute
{
    Chunked,
}

/// <summary>The clipboard bundle a send carries: its format version and SHA-256.</summary>
public sealed record SendClipboardIdentity(int Version, string BundleSha256);

/// <summary>Where a send goes: one of this account's devices, a contact, or a share link.</summary>
public abstract record SendDestination
{
    private SendDestination() { }

    public sealed record OwnDevice(string DeviceId, string? DisplayName) : SendDestination;

    public sealed record Contact(string ContactId, string? DisplayName) : SendDestination;

    public sealed record ShareLink(SendShareLinkOptions Options) : SendDestination;
}

/// <summary>
/// What one submitted send does, fixed when it is submitted: the content (one file, several files or
/// the clipboard), the destination and the note.
/// </summary>
public abstract record SendOperation(string? Note)
{
    public sealed record FileToOwnDevice(SendFileIdentity File, SendDestination.OwnDevice Destination, string? Note) : SendOperation(Note);

    public sealed record FileToContact(SendFileIdentity File, SendDestination.Contact Destination, string? Note) : SendOperation(Note);

    public sealed record FileToLink(SendFileIdentity File, SendDestination.ShareLink Destination, string? Note) : SendOperation(Note);

    public sealed record FilesToOwnDevice(IReadOnlyList<SendFileIdentity> Files, SendDestination.OwnDevice Destination, string? Note) : SendOperation(Note);

    public sealed record FilesToContact(IReadOnlyList<SendFileIdentity> Files, SendDestination.Contact Destination, string? Note) : SendOperation(Note);

    public sealed record ClipboardToOwnDevice(SendClipboardIdentity Clipboard, SendDestination.OwnDevice Destination, string? Note) : SendOperation(Note);

    public sealed record ClipboardToContact(SendClipboardIdentity Clipboard, SendDestination.Contact Destination, string? Note) : SendOperation(Note);
}
