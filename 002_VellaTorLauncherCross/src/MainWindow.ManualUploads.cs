using System.Diagnostics;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Manual (Send page) uploads as the transfer readout shows them, and the upload-budget retry timer.
public partial class MainWindow
{
    private readonly ManualUploadTracker _manualUploads = new();

    /// <summary>Cancels the send to several recipients while one runs (null otherwise).</summary>
    private CancellationTokenSource? _sendFanOutCancellation;
    private DispatcherTimer? _uploadBudgetRetryTimerInstance;

    /// <summary>Retries the upload-ledger initialization (then the held resume) while the budget is not ready.</summary>
    private DispatcherTimer _uploadBudgetRetryTimer
    {
        get
        {
            if (_uploadBudgetRetryTimerInstance is null)
            {
                _uploadBudgetRetryTimerInstance = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                _uploadBudgetRetryTimerInstance.Tick += OnUploadBudgetRetryTimerElapsed;
            }
            return _uploadBudgetRetryTimerInstance;
        }
    }

    /// <summary>
    /// The manual uploads in flight, one per attempt: a report of an ended or replaced attempt is
    /// refused, and the readout adds their bytes to the folder transfers' readout.
    /// </summary>
    private sealed class ManualUploadTracker
    {
        private sealed class Upload
        {
            public required string FileName;
            public long Sent;
            public long Total;
            public readonly Stopwatch Clock = Stopwatch.StartNew();
        }

        private readonly Dictionary<long, Upload> _uploads = new();
        private long _lastAttempt;

        public int Count => _uploads.Count;

        public long Begin(string fileName)
        {
            var attempt = ++_lastAttempt;
            _uploads[attempt] = new Upload { FileName = fileName };
            return attempt;
        }

        public bool Report(long attempt, UploadByteProgress progress)
        {
            if (!_uploads.TryGetValue(attempt, out var upload)) return false;
            upload.Sent = Math.Max(upload.Sent, progress.BytesSent);
            upload.Total = progress.TotalBytes;
            return true;
        }

        public void End(long attempt) => _uploads.Remove(attempt);

        public void Reset() => _uploads.Clear();

        /// <summary>The folder readout with the manual uploads on top (speed and bytes added up).</summary>
        public TransferSnapshot Compose(TransferSnapshot? folders)
        {
            var baseline = folders ?? TransferSnapshot.Zero;
            if (_uploads.Count == 0) return baseline;
            long sent = _uploads.Values.Sum(u => u.Sent);
            long total = _uploads.Values.Sum(u => Math.Max(u.Total, u.Sent));
            double seconds = _uploads.Values.Max(u => u.Clock.Elapsed.TotalSeconds);
            long perSecond = seconds > 0.5 ? (long)(sent / seconds) : 0;
            double percent = total <= 0 ? 0 : Math.Clamp(sent * 100.0 / total, 0, 100);
            var name = _uploads.Count == 1 ? _uploads.Values.First().FileName : $"{_uploads.Count}";
            string Join(string folderLine, string manualLine) =>
                string.IsNullOrEmpty(folderLine) ? manualLine : folderLine + " · " + manualLine;
            return new TransferSnapshot(
                Join(baseline.SpeedText, perSecond > 0 ? LauncherHelpers.FormatSize(perSecond) + "/s" : string.Empty),
                Join(baseline.ProgressText, Loc.T("Main_SendingFile", name)),
                Join(baseline.TotalText, $"{LauncherHelpers.FormatSize(sent)} / {LauncherHelpers.FormatSize(total)}"),
                baseline.IsActive ? Math.Min(baseline.ProgressPercent, percent) : percent,
                true);
        }
    }
}
