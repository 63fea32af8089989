namespace VellaTor.Launcher.Cross;

internal sealed class ShareLinkEventViewModel
{
    /// <summary>
    /// Only the email may be null. The text fields default to empty.
    /// </summary>
    public string? RecipientEmail { get; init; }
    public string TypeText { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;

    /// <summary>The relay's event code (for example "link_viewed") and its localized label.</summary>
    public string EventType { get; init; } = string.Empty;
    public string TypeLocal { get; init; } = string.Empty;
    public string CreatedText { get; init; } = string.Empty;
    /// <summary>" from &lt;ip&gt;" when the relay recorded a client address, otherwise empty.</summary>
    public string ClientIp { get; init; } = string.Empty;
    public string? MetadataJson { get; init; }
    /// <summary>A view of the link opens the recipient dialog for that row.</summary>
    public bool OpensRecipientDialog { get; init; }
}
