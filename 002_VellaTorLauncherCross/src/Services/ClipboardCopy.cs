/*
 * Copies text to the clipboard within a twenty-second deadline and reports whether it landed. If
 * the isolated backend is enabled, the text goes straight there. Otherwise the desktop adapter
 * publishes a data transfer, marked as remote-origin or plain, and the portable seam then reads
 * the clipboard back with short retries. Any result other than Copied is reported to telemetry and
 * the test observer, except a failed publication. The bool wrappers count ReadbackUnavailable as
 * success along with Copied.
 */
using Avalonia.Input.Platform;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

// Deadline-bounded clipboard copy with optimistic success.
internal static class ClipboardCopy
{
    private static readonly TimeSpan CopyDeadline = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Three delays allow four reads, waiting 50, 100, then 200 ms between them, about 350 ms in
    /// all before giving up.
    /// </summary>
    private static readonly TimeSpan[] VerificationRetryDelays =
    {
        TimeSpan.FromMilliseconds(50),
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(200)
    };

    /// <summary>
    /// Passes true, so the published text is marked as remote-origin, unlike the overload's default
    /// of false.
    /// </summary>
    internal static async Task<bool> TrySetTextAsync(IClipboard clipboard, string text)
        => IsOptimisticSuccess(await TrySetTextWithVerificationAsync(clipboard, text, true));

    private static bool IsOptimisticSuccess(ClipboardCopyVerificationResult result)
        => result is ClipboardCopyVerificationResult.Copied or ClipboardCopyVerificationResult.ReadbackUnavailable;

    internal static async Task<ClipboardCopyVerificationResult> TrySetTextWithVerificationAsync(
        IClipboard clipboard, string text, bool markRemoteOrigin = false)
    {
        if (IsolatedClipboardBackend.IsEnabled)
            return ReportIfNotCopied(IsolatedClipboardBackend.TrySetTextVerified(text ?? string.Empty, markRemoteOrigin));
        var adapterCaptured = false;
        var landed = false;
        var adapter = DesktopClipboardAdapter.Current;
        using var deadline = new CancellationTokenSource();
        ClipboardCopyVerificationResult result;
        try
        {
            result = await adapter.RunAsync(async () =>
            {
                // The deadline is armed only once the adapter runs this callback, so time spent
                // before the callback runs does not count toward the twenty seconds.
                deadline.CancelAfter(CopyDeadline);
                var publication = await adapter.PublishAsync(clipboard,
                    markRemoteOrigin ? ClipboardRemoteOriginData.CreateText(text ?? string.Empty) : UnmarkedText(text ?? string.Empty),
                    null, default);
                if (!publication.Succeeded)
                {
                    // A failed publication returns WriteFailed without a notice from
                    // ReportIfNotCopied at the end.
                    adapterCaptured = true;
                    return ClipboardCopyVerificationResult.WriteFailed;
                }
                // Records that the write landed, so hitting the deadline during readback yields
                // ReadbackUnavailable rather than WriteFailed.
                Volatile.Write(ref landed, true);
                // The write delegate does nothing because publication already wrote the value, so
                // only the readback loop is reused.
                return await TrySetTextWithVerificationAsync(_ => Task.CompletedTask,
                    () => ClipboardReadScope.ReadTextAsync(clipboard), text);
            }, deadline.Token, true, true, true);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            // Only cancellation caused by this method's own deadline is handled here. Any other
            // exception falls to the bare catch as WriteFailed.
            result = Volatile.Read(ref landed)
                ? ClipboardCopyVerificationResult.ReadbackUnavailable : ClipboardCopyVerificationResult.WriteFailed;
        }
        catch { result = ClipboardCopyVerificationResult.WriteFailed; }
        return adapterCaptured ? result : ReportIfNotCopied(result);
    }

    private static ClipboardCopyVerificationResult ReportIfNotCopied(ClipboardCopyVerificationResult result)
    {
        if (result != ClipboardCopyVerificationResult.Copied)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"Clipboard text copy failed: {result}.", "clipboard", $"clipboard-copy-did-not-land.{result}");
            // The optional test observer receives the same closed, text-free reason.
            DesktopClipboardAdapter.NoticeObserverForTests?.Invoke($"clipboard-copy-did-not-land.{result}");
        }
        return result;
    }

    private static Avalonia.Input.DataTransfer UnmarkedText(string text)
    {
        var transfer = new Avalonia.Input.DataTransfer();
        transfer.Add(Avalonia.Input.DataTransferItem.Create(Avalonia.Input.DataFormat.Text, text));
        return transfer;
    }

    // Portable seam: writes the value, then reads it back with short retries.
    internal static async Task<ClipboardCopyVerificationResult> TrySetTextWithVerificationAsync(
        Func<string, Task> write, Func<Task<string>> readBack, string text)
    {
        // Null is treated as an empty string for both the write and the comparison.
        var value = text ?? string.Empty;
        try { await write(value); }
        catch { return ClipboardCopyVerificationResult.WriteFailed; }

        var readableValueObserved = false;
        for (var attempt = 0; attempt <= VerificationRetryDelays.Length; attempt++)
        {
            try
            {
                // A TimeoutException ends verification at once as ReadbackUnavailable. Any other
                // exception is swallowed and the read is retried without counting as an observed
                // value.
                var returned = await readBack();
                readableValueObserved = true;
                // The comparison is ordinal, so any difference in case or in Unicode normalization
                // counts as a mismatch and leads to a retry.
                if (string.Equals(returned, value, StringComparison.Ordinal)) return ClipboardCopyVerificationResult.Copied;
            }
            catch (TimeoutException) { return ClipboardCopyVerificationResult.ReadbackUnavailable; }
            catch { }
            if (attempt < VerificationRetryDelays.Length) await Task.Delay(VerificationRetryDelays[attempt]);
        }

        // DifferentValueObserved needs at least one successful read that never matched. If every
        // read threw, the result is ReadbackUnavailable.
        return readableValueObserved
            ? ClipboardCopyVerificationResult.DifferentValueObserved
            : ClipboardCopyVerificationResult.ReadbackUnavailable;
    }

    internal static async Task<bool> TrySetTextAsync(Func<string, Task> write, Func<Task<string>> readBack, string text)
        => IsOptimisticSuccess(await TrySetTextWithVerificationAsync(write, readBack, text));
}
