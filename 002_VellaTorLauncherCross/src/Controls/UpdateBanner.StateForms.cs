using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Controls;

public partial class UpdateBanner
{
    /// <summary>
    /// The check-result form: the download button shows only while the link is presented and not
    /// lost; a lost link's message is added to the banner text. Where the result came from is logged.
    /// </summary>
    internal void ApplyState(
        bool available,
        string version,
        string downloadUrl,
        bool mandatory,
        string notes,
        bool? fromCache,
        string requestedVersion,
        string resultClass,
        bool linkLost,
        bool linkPresented,
        string linkLostMessage)
    {
        DiagLog.Info("UPDATE", $"banner state: available={available} version={version} requested={requestedVersion} " +
                               $"result={resultClass} cached={fromCache} linkLost={linkLost}");
        ApplyState(available, version, downloadUrl, mandatory, notes,
            directUpdateAvailable: linkPresented && !linkLost);
        if (IsVisible && linkLost && !string.IsNullOrWhiteSpace(linkLostMessage))
            BannerTextBlock.Text = (BannerTextBlock.Text + " " + linkLostMessage).Trim();
    }
}
