namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // The share sheet's own upload runs the same pass as a send-originated one, marked as not
    // from Send so a later retry does not reuse it as a composer request.
    private Task StartShareLinkUploadAsync(string serverUrl, string filePath, string? recipientEmail, int expiresInHours)
        => StartInlineShareLinkUploadAsync(new ShareUploadRequest(
            serverUrl, filePath, recipientEmail ?? string.Empty, expiresInHours, null, FromSend: false));
}
