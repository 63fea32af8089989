namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>The comment does not fit beside the clipboard content within the send size limit.</summary>
internal sealed class ContactClipboardCommentTooLargeException(long limitBytes, long neededBytes)
    : Exception($"The comment does not fit: {neededBytes} bytes needed, {limitBytes} allowed.")
{
    public long LimitBytes { get; } = limitBytes;
    public long NeededBytes { get; } = neededBytes;
}
