namespace VellaTor.Launcher.Cross;

internal sealed class ShareLinkEventViewModel
{
    /// <summary>
    /// Only the email may be null. The text fields default to empty.
    /// </summary>
    public string? RecipientEmail { get; init; }
    public string TypeText { get; init; } = string.Empty;
    public string TimeText { get; init; } = string.Empty;
}
