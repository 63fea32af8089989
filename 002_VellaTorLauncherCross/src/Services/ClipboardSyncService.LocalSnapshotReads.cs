/*
 * Reads the local clipboard into sync snapshots, trying a rich read first and a plain
 * text-and-image fallback second, and turns read failures into throttled logs, hints or a
 * deduplicated too-large notice. It also decides whether captured data carries the remote-origin
 * marker, whether a captured snapshot still matches the current clipboard revision, and whether a
 * later snapshot differs unexpectedly from a baseline. Every snapshot is built by
 * CreateLocalSnapshot, which lets ClipboardSharingPolicy pick rich text, image or plain text. The
 * read path and NoteClipboardTooLargeAsync share the too-large fields: a successful read clears
 * them and an oversized read sets them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services
{
    public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
    {
        /// <summary>
        /// Returns a snapshot, or null once a failure has been reported; cancellation is rethrown.
        /// Too-large failures get their own notice path, whether they arrive inside the read result
        /// or as a thrown exception.
        /// </summary>
        private async Task<LocalClipboardSnapshot?> TryReadLocalClipboardAsync(IClipboard clipboard)
        {
            // The QA hook fires before any clipboard access, so tests can observe that a capture
            // began even when the read later fails.
            LocalCaptureStartedForQa?.Invoke();
            try
            {
                // The rich reader runs first and the plain fallback second. The result carries the
                // snapshot, the exception seen and a flag for a data-transfer failure.
                var read = await ReadLocalClipboardWithPlainFallbackAsync(
                    () => TryReadLocalRichClipboardAsync(clipboard),
                    () => TryReadLocalPlainFallbackClipboardAsync(clipboard));
                if (read.Snapshot is not null)
                {
                    // Clearing the dedupe key after a good read means copying the same oversized
                    // item again later produces a fresh notice.
                    _tooLargeNoticeKey = null;
                    _tooLargeRevision = null;
                }
                // A snapshot with the data-transfer flag set means the rich read failed but the
                // fallback produced a snapshot, so this is logged as information, not as an error.
                if (read.Snapshot is not null && read.DataTransferException)
                    _log("Clipboard: Rich clipboard data could not be read; continuing with the verified plain-text snapshot.");
                if (read.Snapshot is null && read.Exception is ClipboardBundleTooLargeException richTooLarge)
                {
                    // Reporting happens only after RequireCurrentClipboardOperationAsync returns,
                    // both here and in the catch blocks below.
                    await RequireCurrentClipboardOperationAsync();
                    await NoteClipboardTooLargeAsync(richTooLarge);
                }
                else if (read.Snapshot is null && read.Exception is not null)
                {
                    await RequireCurrentClipboardOperationAsync();
                    LogSyncErrorThrottled($"Clipboard local read skipped: {FormatExceptionForLog(read.Exception)}");
                    NotifyExceptionHint(read.Exception, OperationReadLocalClipboard);
                }
                return read.Snapshot;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ClipboardBundleTooLargeException tooLarge)
            {
                // Same handling as the too-large case carried in the read result, for when the
                // exception escapes the reader directly.
                await RequireCurrentClipboardOperationAsync();
                await NoteClipboardTooLargeAsync(tooLarge);
                return null;
            }
            catch (Exception ex)
            {
                await RequireCurrentClipboardOperationAsync();
                LogSyncErrorThrottled($"Clipboard local read skipped: {FormatExceptionForLog(ex)}");
                NotifyExceptionHint(ex, OperationReadLocalClipboard);
                return null;
            }
        }

        /// <summary>
        /// Records the clipboard revision and this app's write revision at the moment of the
        /// oversized read, then notifies once per distinct key. Example: version 5, owner 2,
        /// 10000000 observed and 8000000 allowed gives "5:2:10000000:8000000", so repeated captures
        /// of the same item stay silent. A null revision yields a key starting with "::".
        /// </summary>
        private async Task NoteClipboardTooLargeAsync(ClipboardBundleTooLargeException tooLarge)
        {
            // The write counter is captured before the awaited revision read, so it reflects the
            // state the revision read started from.
            long ownRevision = ClipboardWriteCoordinator.Revision;
            var revision = await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
            _tooLargeRevision = revision;
            _tooLargeOwnRevision = ownRevision;
            string key = $"{revision?.Version}:{revision?.Owner}:{tooLarge.ObservedBytes}:{tooLarge.LimitBytes}";
            if (string.Equals(key, _tooLargeNoticeKey, StringComparison.Ordinal))
                return;
            _tooLargeNoticeKey = key;
            string message = $"Clipboard: copied item is {tooLarge.ObservedBytes} bytes, over the {tooLarge.LimitBytes} byte limit; not synced to other devices.";
            DiagLog.Warn("CLIPBOARD", message);
            _log(message);
            _showToast(ToastTitle, BuildClipboardTooLargeToast(tooLarge.LimitBytes));
        }

        /// <summary>
        /// Rate-limits this log to one line per 30 seconds (300000000 ticks) across threads. The
        /// compare-exchange lets only the thread that swaps out the timestamp it read log the line;
        /// others that saw the same timestamp return.
        /// </summary>
        private void LogOriginSuppression(string stage, string reason)
        {
            long now = DateTime.UtcNow.Ticks;
            long previous = Interlocked.Read(ref _originSuppressionLogAt);
            if (now - previous < TimeSpan.FromSeconds(30).Ticks ||
                Interlocked.CompareExchange(ref _originSuppressionLogAt, now, previous) != previous)
                return;
            _log($"Clipboard automatic: stage={stage}, reason={reason}.");
        }

        /// <summary>Test/QA seam for the exact revision value read by clipboard capture and apply.</summary>
        internal Func<Task<ClipboardRevision?>>? RevisionReaderForQa { get; set; }

        /// <summary>
        /// A QA reader takes precedence; if it is unset or returns no task, the real revision is
        /// read. The isolated backend always reports revision (0, 0), so revision comparisons
        /// always match in that mode.
        /// </summary>
        private Task<ClipboardRevision?> ReadClipboardRevisionAsync()
        {
            var read = RevisionReaderForQa?.Invoke();
            if (read is null)
            {
                if (!IsolatedClipboardBackend.IsEnabled)
                    return ClipboardRevision.ReadAsync();
                read = Task.FromResult<ClipboardRevision?>(new ClipboardRevision(0, 0));
            }
            return read;
        }

        private Task<LocalClipboardSnapshot?> TryReadLocalRichClipboardAsync(IClipboard clipboard)
            => ReadCoherentLocalClipboardAsync(clipboard, plainOnly: false);

        /// <summary>
        /// Data with zero or one item passes through unchanged. Otherwise the first item offering
        /// text, bitmap, a likely image format or the platform's rich-text format represents the
        /// whole transfer, falling back to the first item.
        /// </summary>
        private static IAsyncDataTransfer SelectSnapshotItem(IAsyncDataTransfer data)
        {
            if (data.Items.Count <= 1)
                return data;
            var representative = data.Items.FirstOrDefault(item => item.Formats.Any(format =>
                    format == DataFormat.Text || format == DataFormat.Bitmap ||
                    ClipboardImageTransfer.IsLikelyImageFormat(format.Identifier) ||
                    format.Identifier == RichTextFormat(CurrentClipboardPlatform()))) ?? data.Items[0];
            return new SelectedItemData(representative);
        }

        /// <summary>
        /// Returns Unknown whenever the origin cannot be established consistently. Example: no item
        /// and no top-level list advertises the marker, so each item classifies as Unmarked and the
        /// result is Unmarked. An item advertising a marker that the top level does not, or items
        /// disagreeing, gives Unknown.
        /// </summary>
        internal static async Task<ClipboardOrigin> ReadCapturedOriginAsync(IAsyncDataTransfer data)
        {
            if (!ClipboardRemoteOriginData.HasReliableNativeFormat)
                return ClipboardOrigin.Unknown;
            try
            {
                bool advertised = data.Formats.Any(format => format.Identifier == ClipboardRemoteOriginData.MarkerFormat.Identifier);
                ClipboardOrigin? origin = null;
                foreach (var item in data.Items)
                {
                    var markerFormat = item.Formats.FirstOrDefault(format =>
                        format.Identifier == ClipboardRemoteOriginData.MarkerFormat.Identifier);
                    bool itemAdvertised = markerFormat is not null;
                    if (!advertised && itemAdvertised)
                        return ClipboardOrigin.Unknown;
                    var value = markerFormat is null
                        ? null
                        : await item.TryGetRawAsync(ClipboardRemoteOriginData.MarkerFormat);
                    // The read is passed as succeeded because a failing raw read throws and is
                    // caught below as Unknown. A non-string raw value becomes null, which an
                    // advertised marker treats as a failed read.
                    var read = ClassifyRemoteOriginMarkerRead(itemAdvertised, valueReadSucceeded: true, value as string);
                    var itemOrigin = !read.Succeeded ? ClipboardOrigin.Unknown :
                        read.IsMarked ? ClipboardOrigin.AppWritten : ClipboardOrigin.Unmarked;
                    if (origin is not null && origin != itemOrigin)
                        return ClipboardOrigin.Unknown;
                    origin = itemOrigin;
                }
                // Once the marker is advertised, no captured item may be unmarked.
                if (advertised && origin != ClipboardOrigin.AppWritten)
                    return ClipboardOrigin.Unknown;
                // With no items, the origin is Unmarked only if the marker was not advertised at
                // top level.
                return origin ?? (advertised ? ClipboardOrigin.Unknown : ClipboardOrigin.Unmarked);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch { return ClipboardOrigin.Unknown; }
        }

        /// <summary>
        /// A capture counts as current only if it has a witness, is unmarked, this app has not
        /// written since, and the clipboard revision is unchanged. The isolated backend adds a text
        /// and in-process data comparison because its revision is fixed at (0, 0).
        /// </summary>
        private async Task<bool> IsCaptureCurrentAsync(IClipboard clipboard, LocalClipboardSnapshot snapshot)
        {
            var witness = snapshot.Witness;
            if (witness is null || snapshot.HasRemoteOriginMarker || snapshot.Origin != ClipboardOrigin.Unmarked)
                return false;
            bool ownRevision = witness.OwnRevision == ClipboardWriteCoordinator.Revision;
            if (!ownRevision || await GuardClipboardOperationAsync(ReadClipboardRevisionAsync) != witness.Revision)
                return false;
            if (IsolatedClipboardBackend.IsEnabled)
                return IsolatedClipboardBackend.TryGetText() == witness.IsolatedText &&
                    await clipboard.TryGetInProcessDataAsync() == witness.BorrowedData;
            return true;
        }

        private Task<LocalClipboardSnapshot?> TryReadLocalPlainFallbackClipboardAsync(IClipboard clipboard)
            => ReadCoherentLocalClipboardAsync(clipboard, plainOnly: true);

        /// <summary>
        /// The image is read before the text, and either failing returns null, so the fallback
        /// never yields a snapshot missing a value that could not be read.
        /// </summary>
        internal static async Task<LocalClipboardSnapshot?> ReadPlainFallbackSnapshotAsync(
            Func<Task<ClipboardSnapshotValueRead>> readImageAsync,
            Func<Task<ClipboardSnapshotValueRead>> readTextAsync)
        {
            ArgumentNullException.ThrowIfNull(readImageAsync);
            ArgumentNullException.ThrowIfNull(readTextAsync);
            var image = await readImageAsync();
            if (!image.Succeeded)
                return null;
            var text = await readTextAsync();
            if (!text.Succeeded)
                return null;
            return CreatePlainFallbackLocalSnapshot(text.Value, image.Value);
        }

        /// <summary>
        /// In isolated mode, success just means text was present. Otherwise the format list is read
        /// so a missing text value can be judged. On macOS the pasteboard bridge and the Avalonia
        /// text are both read.
        /// </summary>
        private static async Task<ClipboardSnapshotValueRead> TryReadPlainFallbackTextAsync(IClipboard clipboard)
        {
            if (IsolatedClipboardBackend.IsEnabled)
            {
                var text = IsolatedClipboardBackend.TryGetText();
                return new ClipboardSnapshotValueRead(text is not null, text);
            }
            var formats = await ClipboardReadScope.ReadFormatsAsync(clipboard);
            string[] clipboardFormats = formats.Select(format => format.Identifier).ToArray();
            if (OperatingSystem.IsMacOS())
            {
                var pasteboardRead = await MacPasteboardTextBridge.TryReadTextAsync();
                var avaloniaText = await ClipboardReadScope.ReadTextAsync(clipboard);
                return ClassifyMacPlainFallbackTextRead(
                    pasteboardRead.Succeeded,
                    pasteboardRead.Text,
                    avaloniaText,
                    clipboardFormats);
            }
            string? rawText = await ClipboardReadScope.ReadTextAsync(clipboard);
            return ClassifyPlainFallbackTextRead(clipboardFormats, rawText);
        }

        /// <summary>
        /// A null text is a successful empty read only when the listed formats are all ownership
        /// markers or likely image formats. Any plain-text format without text, or any unrecognised
        /// format, makes the read fail, so the fallback does not publish a snapshot that is missing
        /// content.
        /// </summary>
        internal static ClipboardSnapshotValueRead ClassifyPlainFallbackTextRead(
            IReadOnlyCollection<string> clipboardFormats,
            string? text)
        {
            ArgumentNullException.ThrowIfNull(clipboardFormats);
            if (text is not null)
                return new ClipboardSnapshotValueRead(true, text);

            bool hasUnknownFormat = clipboardFormats.Any(static format =>
                !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(format) &&
                !IsPlainTextFormat(format) &&
                !ClipboardImageTransfer.IsLikelyImageFormat(format));
            bool hasPlainFormat = clipboardFormats.Any(IsPlainTextFormat);
            return new ClipboardSnapshotValueRead(!hasUnknownFormat && !hasPlainFormat, null);
        }

        /// <summary>
        /// Pasteboard text is preferred when that read succeeded, with the Avalonia text as backup.
        /// If no text was found and the pasteboard read failed, the result is a failure without
        /// checking formats.
        /// </summary>
        internal static ClipboardSnapshotValueRead ClassifyMacPlainFallbackTextRead(
            bool pasteboardReadSucceeded,
            string? pasteboardText,
            string? avaloniaText,
            IReadOnlyCollection<string> clipboardFormats)
        {
            ArgumentNullException.ThrowIfNull(clipboardFormats);
            string? text = pasteboardReadSucceeded ? pasteboardText ?? avaloniaText : avaloniaText;
            if (text is not null)
                return new ClipboardSnapshotValueRead(true, text);
            if (!pasteboardReadSucceeded)
                return new ClipboardSnapshotValueRead(false, null);
            return ClassifyPlainFallbackTextRead(clipboardFormats, text);
        }

        /// <summary>
        /// Null text yields no snapshot; an empty string still yields a text snapshot whose hash is
        /// computed from the empty string.
        /// </summary>
        internal static LocalClipboardSnapshot? CreatePlainTextLocalSnapshot(string? text)
        {
            return text == null
                ? null
                : new LocalClipboardSnapshot(ContentTypeText, text, null, text, LauncherHelpers.ComputeHash(text), false,
                    PlainText: text, IsRich: false, ImageHash: null);
        }

        /// <summary>
        /// Under the isolated backend, text the backend reports as app-written is flagged as
        /// carrying the remote marker.
        /// </summary>
        internal static LocalClipboardSnapshot? CreatePlainFallbackLocalSnapshot(string? text, string? imageBase64, bool hasRemoteOriginMarker = false)
        {
            hasRemoteOriginMarker |= IsolatedClipboardBackend.IsEnabled && IsolatedClipboardBackend.IsAppWritten(text);
            if (text is null)
                return CreateLocalSnapshot(null, imageBase64, hasRemoteOriginMarker);
            // The bundle is disposed when this method returns, so the snapshot keeps only the
            // strings and hashes CreateLocalSnapshot extracts from it.
            using var textBundle = ClipboardBundle.Create(text);
            return CreateLocalSnapshot(textBundle, imageBase64, hasRemoteOriginMarker);
        }

        /// <summary>
        /// Without an advertised format, success means no value was found, and the result is
        /// unmarked. With an advertised format, only the exact ordinal value "remote" counts as
        /// marked; a failed read or any other value is a failure.
        /// </summary>
        internal static ClipboardRemoteOriginMarkerRead ClassifyRemoteOriginMarkerRead(
            bool markerFormatAdvertised,
            bool valueReadSucceeded,
            string? markerValue)
        {
            if (!markerFormatAdvertised)
                return new ClipboardRemoteOriginMarkerRead(markerValue is null, false);

            if (!valueReadSucceeded)
                return new ClipboardRemoteOriginMarkerRead(Succeeded: false, IsMarked: false);

            return string.Equals(markerValue, "remote", StringComparison.Ordinal)
                ? new ClipboardRemoteOriginMarkerRead(Succeeded: true, IsMarked: true)
                : new ClipboardRemoteOriginMarkerRead(Succeeded: false, IsMarked: false);
        }

        /// <summary>
        /// Publishing is suppressed both for marked data and for any marker read that failed, so
        /// uncertain origin is never published.
        /// </summary>
        internal static bool ShouldSuppressLocalPublishForMarker(ClipboardRemoteOriginMarkerRead marker) =>
            !marker.Succeeded || marker.IsMarked;

        /// <summary>
        /// A null current is never unexpected; otherwise the plain text must differ from both the
        /// baseline text and the text expected after an apply.
        /// </summary>
        internal static bool IsUnexpectedPlainClipboardValue(
            LocalClipboardSnapshot? current,
            string baselinePlainText,
            string expectedPlainText)
        {
            return current is not null
                && !string.Equals(current.PlainText, baselinePlainText, StringComparison.Ordinal)
                && !string.Equals(current.PlainText, expectedPlainText, StringComparison.Ordinal);
        }

        /// <summary>
        /// With no baseline, any image or any text other than the expected one is unexpected. A
        /// snapshot with neither text nor image is judged by its overall hash instead.
        /// </summary>
        internal static bool IsUnexpectedPlainFallbackClipboardValue(
            LocalClipboardSnapshot? current,
            LocalClipboardSnapshot? baseline,
            string expectedPlainText)
        {
            if (current is null)
                return false;
            if (baseline is null)
                return current.ImageHash is not null || current.PlainText != expectedPlainText;

            if (current.PlainText is null && current.ImageHash is null)
                return !string.Equals(current.Hash, baseline.Hash, StringComparison.Ordinal);
            return IsUnexpectedPlainClipboardValue(current, baseline.PlainText, expectedPlainText)
                || IsUnexpectedFallbackImage(current, baseline, expectedPlainText);
        }

        /// <summary>
        /// Same rules as the snapshot comparison, but the baseline observation stores hashes, so
        /// the current plain text is hashed before comparing.
        /// </summary>
        private static bool IsUnexpectedPlainFallbackObservation(
            LocalClipboardSnapshot? current,
            ClipboardObservation? baseline,
            string expectedPlainText)
        {
            if (current is null)
                return false;
            if (baseline is null)
                return current.ImageHash is not null || current.PlainText != expectedPlainText;

            string? currentPlainHash = current.PlainText is null ? null : LauncherHelpers.ComputeHash(current.PlainText);
            bool currentIsExpectedText = current.PlainText == expectedPlainText;
            if (currentPlainHash is null && current.ImageHash is null)
                return current.Hash != baseline.Hash;

            bool textChanged = currentPlainHash != baseline.PlainHash && !currentIsExpectedText;
            bool imageChanged = current.ImageHash != baseline.ImageHash &&
                !(baseline.ImageHash is not null && current.ImageHash is null && currentIsExpectedText);
            return textChanged || imageChanged;
        }

        /// <summary>
        /// With a null baseline the baseline image hash is null, so any current image counts as a
        /// change.
        /// </summary>
        private static bool IsUnexpectedFallbackImage(
            LocalClipboardSnapshot current,
            LocalClipboardSnapshot? baseline,
            string expectedPlainText)
        {
            return !string.Equals(current.ImageHash, baseline?.ImageHash, StringComparison.Ordinal)
                && !(baseline?.ImageHash is not null
                    && current.ImageHash is null
                    && string.Equals(current.PlainText, expectedPlainText, StringComparison.Ordinal));
        }

        /// <summary>
        /// An empty image string counts as no image. ThrowIfCleared runs first, before any value is
        /// taken from the bundle.
        /// </summary>
        internal static LocalClipboardSnapshot? CreateLocalSnapshot(
            ClipboardBundle? textBundle,
            string? localImageBase64,
            bool hasRemoteOriginMarker)
        {
            textBundle?.ThrowIfCleared();
            bool hasImage = !string.IsNullOrEmpty(localImageBase64);
            string? imageHash = hasImage ? LauncherHelpers.ComputeHash(localImageBase64!) : null;
            var choice = ClipboardSharingPolicy.ChooseSnapshot(
                hasImage,
                textBundle is not null,
                textBundle?.IsRich == true,
                ClipboardSharingPolicy.IsBareUri(textBundle?.PlainText));
            // Rich text sends the encoded bundle as content and uses the bundle's SHA-256 as the
            // hash, but still keeps the image hash and plain text for later comparisons.
            if (choice == ClipboardSnapshotChoice.RichText)
            {
                string encodedBundle = TargetedClipboardSendService.EncodeRichBundle(textBundle!);
                return new LocalClipboardSnapshot(
                    ContentTypeText,
                    encodedBundle,
                    null,
                    encodedBundle,
                    textBundle!.BundleSha256,
                    hasRemoteOriginMarker,
                    textBundle.PlainText,
                    true,
                    imageHash);
            }
            bool useImage = choice == ClipboardSnapshotChoice.Image;
            string? plainText = textBundle?.PlainText;
            // With neither an image nor text, the content is the empty string and the hash is
            // computed from it.
            string content = useImage ? localImageBase64! : plainText ?? string.Empty;
            return new LocalClipboardSnapshot(
                useImage ? ContentTypeImagePng : ContentTypeText,
                useImage ? null : plainText,
                useImage ? localImageBase64 : null,
                content,
                useImage ? imageHash! : LauncherHelpers.ComputeHash(content),
                hasRemoteOriginMarker,
                plainText,
                false,
                imageHash);
        }

        /// <summary>
        /// Returns true after the guarded apply completes; any exception is reported with the
        /// operation name and turns into false.
        /// </summary>
        private async Task<bool> TryApplyRemoteClipboardAsync(
            string operation,
            Func<Task> applyAsync)
        {
            try
            {
                await GuardClipboardOperationAsync(() => applyAsync());
                return true;
            }
            catch (Exception ex)
            {
                await RequireCurrentClipboardOperationAsync();
                LogSyncErrorThrottled($"Clipboard remote apply skipped: {FormatExceptionForLog(ex)}");
                NotifyExceptionHint(ex, operation);
                return false;
            }
        }
    }
}
