namespace VellaTor.Launcher.Cross;

// The share sheet brought in line with the upload state.
public partial class MainWindow
{
    /// <summary>Repaints the share sheet from the running upload; without keepCurrentUrl the shown URL is cleared.</summary>
    private void SyncShareLinkOverlayToCurrentState(bool keepCurrentUrl)
    {
        if (!keepCurrentUrl) ShareLinkUrlTextBox.Text = string.Empty;
        SyncShareLinkOverlayToCurrentState(_uploadInProgress, _uploadLastPct);
    }
}
