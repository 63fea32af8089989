using System.Globalization;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SendView
{
    /// <summary>
    /// One saved frame of the batch being submitted: the share of its bytes already uploaded fills
    /// the progress bar, and its phase goes to the composer like any observed batch.
    /// </summary>
    internal void AdvanceBatchFrame(BatchSendOperationSnapshot frame)
    {
        var uploaded = frame.Items.Sum(item => item.UploadedBytes);
        if (frame.WireTotal > 0 && uploaded > 0)
        {
            var percent = Math.Clamp(100.0 * uploaded / frame.WireTotal, 0, 100);
            SendProgressBar.IsIndeterminate = false;
            SendProgressBar.Value = percent;
            SendProgressPercent.Text = percent.ToString("0", CultureInfo.CurrentCulture) + "%";
        }
        ObserveBatchPhase(frame);
    }
}
