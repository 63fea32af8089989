/*
 * Holds the per-event state objects that the clipboard sync service hands out as delegates. Their
 * methods forward captured values into service calls: the clipboard, payload id, hashes and text,
 * with the service reached through the event and run chain. The apply holders pass the run's
 * generation into ApplyRemoteClipboardWithProofAsync and TryNotifySkippedAsync. Delegate fields
 * are filled with the `??` pattern on first use, so later calls reuse one instance. The contact
 * fallback reader re-checks ownership and cancellation after each await, and compares platform
 * clipboard revisions before and after reading, so that a changed clipboard yields null rather
 * than a mixed snapshot.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform;
using SkiaSharp;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross.Services
{
    public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
    {
        /// <summary>
        /// State for resolving or recording a local publish attempt: the attempt already known, the
        /// pending one, and the chain back to the publish event, automatic run and service.
        /// </summary>
        private sealed class PublishAttemptClosure
        {
            public ClipboardPublishAttempt existingPublish;
            public ClipboardPublishAttempt pendingPublish;
            public LocalPublishOuterClosure publishOuter;

            internal ClipboardPublishAttempt ResolvePendingPublish()
            {
                // The body factory is cached on the shared publish event the first time, so every
                // resolve through that event hands the same delegate to
                // ResolvePendingLocalPublish.
                return ResolvePendingLocalPublish(existingPublish, publishOuter.publishWrapper.localPublish.localPublishKey, publishOuter.publishWrapper.localPublish.publishEvent.publishBodyFactory ?? (publishOuter.publishWrapper.localPublish.publishEvent.publishBodyFactory = publishOuter.publishWrapper.localPublish.publishEvent.BuildPublishBody));
            }

            internal void RememberPlainOnly(ClipboardPublishBody plainBody)
            {
                // The generation check and the store into _pendingLocalPublish both happen under
                // _automaticConsentGate, so no other holder of that lock can see the field change
                // between the check and the write.
                lock (publishOuter.publishWrapper.localPublish.publishEvent.automaticRun.syncService._automaticConsentGate)
                {
                    // A generation other than the current automatic run means a newer run has
                    // started; throwing cancellation keeps the stale run from overwriting the
                    // newer run's pending publish.
                    if (!publishOuter.publishWrapper.localPublish.publishEvent.automaticRun.syncService.IsAutomaticRunCurrent(publishOuter.publishWrapper.localPublish.publishEvent.automaticRun.generation))
                    {
                        throw new OperationCanceledException();
                    }

                    // The operation's memory check runs before the store, so if it throws,
                    // _pendingLocalPublish keeps its previous value.
                    publishOuter.publishWrapper.localPublish.publishEvent.automaticRun.syncService.CurrentClipboardOperation.CheckMemory();
                    // The `with` expression stores a copy of the pending attempt in which only
                    // Body is replaced by the plain body; the pendingPublish field itself keeps
                    // its original body.
                    publishOuter.publishWrapper.localPublish.publishEvent.automaticRun.syncService._pendingLocalPublish = pendingPublish with { Body = plainBody };
                }
            }
        }

        /// <summary>
        /// Pairs the id response from the server with the event state needed to fetch the latest
        /// payload.
        /// </summary>
        private sealed class LatestPayloadClosure
        {
            public HttpResponseMessage idResp;
            public AutomaticEventClosure receiveEvent;

            internal Task<ClipboardEventPayload> ReadLatestPayload()
            {
                // The read is given CancellationToken.None, so no caller token reaches this fetch;
                // only the client, server URL and id response shape the request.
                return ReadLatestClipboardPayloadSlicedAsync(receiveEvent.client, receiveEvent.serverUrl, idResp, CancellationToken.None);
            }
        }

        /// <summary>
        /// State for applying one remote rich-text event with a plain-text fallback. It holds the
        /// separate rich and plain hashes, the outcome of each attempt, and cached delegates that
        /// are reused if an apply is run again.
        /// </summary>
        private sealed class RichApplyClosure
        {
            public string plainScope;
            public string plainHash;
            public string richHash;
            public string plainText;
            public ClipboardAutomaticApplyOutcome richApply;
            public ClipboardAutomaticApplyOutcome plainApply;
            public AutomaticEventClosure richEvent;
            public Func<LocalClipboardSnapshot, bool> richNewerLocalCheck;
            public Func<LocalClipboardSnapshot, bool> plainNewerLocalCheck;
            public Func<Task> plainWriter;
            public Func<Task<bool>> plainAppliedCheck;
            public Func<Task<bool>> plainStillAppliedCheck;

            /// <summary>
            /// Looks up a stored apply proof by plain scope, payload id, the text content type and
            /// the plain hash; Recorded reports whether the store had an entry, and Proof is
            /// whatever the out parameter received.
            /// </summary>
            internal (bool Recorded, ClipboardApplyProof? Proof) TryLoadPlainProof()
            {
                ClipboardApplyProof proof;
                bool item = richEvent.automaticRun.syncService._applyProofStore.TryLoad(plainScope, richEvent.payload.Id, ContentTypeText, plainHash, out proof);
                return (Recorded: item, Proof: proof);
            }

            /// <summary>
            /// Both the rich and the plain attempt go to the service as ContentTypeText and differ
            /// by hash (richHash here). The writer and verifiers come from WriteRichBundle and the
            /// rich checks, cached on the shared event rather than on this object.
            /// </summary>
            internal Task<ClipboardAutomaticApplyOutcome> ApplyRich()
            {
                ClipboardSyncService service = richEvent.automaticRun.syncService;
                IClipboard clipboard = richEvent.clipboard;
                long id = richEvent.payload.Id;
                string contentType = ContentTypeText;
                string hash = richHash;
                string observationHash = richEvent.applyObservation?.Hash;
                Func<LocalClipboardSnapshot, bool> isNewerLocalContent = richNewerLocalCheck ?? (richNewerLocalCheck = IsNewerLocalThanRich);
                Func<Task> untrackedFallbackWriter = richEvent.richWriter ?? (richEvent.richWriter = richEvent.WriteRichBundle);
                Func<Task<bool>> verifyApplied = richEvent.richAppliedCheck ?? (richEvent.richAppliedCheck = richEvent.VerifyRichApplied);
                Func<Task<bool>> verifyStillApplied = richEvent.richStillAppliedCheck ?? (richEvent.richStillAppliedCheck = richEvent.VerifyRichStillApplied);
                return service.ApplyRemoteClipboardWithProofAsync(clipboard, id, contentType, hash, observationHash, isNewerLocalContent, untrackedFallbackWriter, verifyApplied, verifyStillApplied, richEvent.automaticRun.generation);
            }

            /// <summary>
            /// Once the event knows of a newer local publication, any current snapshot counts as
            /// newer and the rich apply is blocked. Otherwise the snapshot is compared against the
            /// observed hash, the rich hash and the plain text.
            /// </summary>
            internal bool IsNewerLocalThanRich(LocalClipboardSnapshot current)
            {
                if (!richEvent.hasNewerLocalPublication)
                {
                    return IsNewerLocalForApply(current, richEvent.applyObservation?.Hash, richHash, plainText);
                }

                return true;
            }

            /// <summary>
            /// Reads richApply.SkipReason, so richApply must already hold the outcome of ApplyRich
            /// before this is called.
            /// </summary>
            internal Task<bool> NotifyRichSkipped()
            {
                return richEvent.automaticRun.syncService.TryNotifySkippedAsync(richEvent.client, richEvent.serverUrl, richEvent.payload.Id, richApply.SkipReason, richEvent.automaticRun.generation);
            }

            /// <summary>
            /// Mirrors ApplyRich with plainHash and the plain writer and checks cached on this
            /// object. It also passes the event's plain fallback reader, created from
            /// ReadPlainFallback on first use.
            /// </summary>
            internal Task<ClipboardAutomaticApplyOutcome> ApplyPlain()
            {
                ClipboardSyncService service = richEvent.automaticRun.syncService;
                IClipboard clipboard = richEvent.clipboard;
                long id = richEvent.payload.Id;
                string contentType = ContentTypeText;
                string hash = plainHash;
                string observationHash = richEvent.applyObservation?.Hash;
                Func<LocalClipboardSnapshot, bool> isNewerLocalContent = plainNewerLocalCheck ?? (plainNewerLocalCheck = IsNewerLocalThanPlain);
                Func<Task> untrackedFallbackWriter = plainWriter ?? (plainWriter = WritePlainText);
                Func<Task<bool>> verifyApplied = plainAppliedCheck ?? (plainAppliedCheck = VerifyPlainApplied);
                Func<Task<bool>> verifyStillApplied = plainStillAppliedCheck ?? (plainStillAppliedCheck = VerifyPlainStillApplied);
                return service.ApplyRemoteClipboardWithProofAsync(clipboard, id, contentType, hash, observationHash, isNewerLocalContent, untrackedFallbackWriter, verifyApplied, verifyStillApplied, richEvent.automaticRun.generation, richEvent.plainFallbackReader ?? (richEvent.plainFallbackReader = richEvent.ReadPlainFallback));
            }

            /// <summary>
            /// Same short-circuit as the rich check. Without a known newer local publication, it
            /// asks IsUnexpectedPlainFallbackObservation whether the snapshot differs from what the
            /// plain fallback would leave.
            /// </summary>
            internal bool IsNewerLocalThanPlain(LocalClipboardSnapshot current)
            {
                if (!richEvent.hasNewerLocalPublication)
                {
                    return IsUnexpectedPlainFallbackObservation(current, richEvent.applyObservation, plainText);
                }

                return true;
            }

            internal Task WritePlainText()
            {
                // Writes only the plain text, with null in the second argument. The write is
                // wrapped in a native clipboard guard that requires the current clipboard
                // operation.
                return WriteLocalTextAsync(richEvent.clipboard, plainText, null, richEvent.automaticRun.syncService.NativeClipboardGuard(richEvent.automaticRun.syncService.RequireCurrentClipboardOperation));
            }

            /// <summary>
            /// Applied means the text read back equals plainText ordinally, so case, culture or a
            /// single trailing character difference makes it false.
            /// </summary>
            internal async Task<bool> VerifyPlainApplied()
            {
                return string.Equals(await richEvent.automaticRun.syncService.ReadAppliedTextAsync(richEvent.clipboard), plainText, StringComparison.Ordinal);
            }

            /// <summary>
            /// Same read-back comparison as VerifyPlainApplied, used for the later still-applied
            /// check so a changed clipboard is detected after the write.
            /// </summary>
            internal async Task<bool> VerifyPlainStillApplied()
            {
                return string.Equals(await richEvent.automaticRun.syncService.ReadAppliedTextAsync(richEvent.clipboard), plainText, StringComparison.Ordinal);
            }

            /// <summary>
            /// Reads plainApply.SkipReason, so ApplyPlain must have produced plainApply first.
            /// </summary>
            internal Task<bool> NotifyPlainSkipped()
            {
                return richEvent.automaticRun.syncService.TryNotifySkippedAsync(richEvent.client, richEvent.serverUrl, richEvent.payload.Id, plainApply.SkipReason, richEvent.automaticRun.generation);
            }
        }

        /// <summary>
        /// State for applying one remote image event; imageBytes is the expected content that both
        /// verifiers compare the live clipboard image against.
        /// </summary>
        private sealed class ImageApplyClosure
        {
            public ClipboardImagePublication image;
            public byte[] imageBytes;
            public ClipboardAutomaticApplyOutcome imageApply;
            public AutomaticEventClosure imageEvent;
            public Func<Task> imageWriter;
            public Func<Task<bool>> imageAppliedCheck;
            public Func<Task<bool>> imageStillAppliedCheck;

            internal Task<ClipboardAutomaticApplyOutcome> ApplyImage()
            {
                ClipboardSyncService service = imageEvent.automaticRun.syncService;
                IClipboard clipboard = imageEvent.clipboard;
                long id = imageEvent.payload.Id;
                string contentType = imageEvent.remoteContentType;
                string hash = imageEvent.remoteHash;
                string observationHash = imageEvent.applyObservation?.Hash;
                // The newer-local check is cached on the shared event and passes null as the text,
                // since an image event has no plain-text alternative to compare.
                Func<LocalClipboardSnapshot, bool> isNewerLocalContent = imageEvent.imageNewerLocalCheck ?? (imageEvent.imageNewerLocalCheck = (current) =>
                {
                    if (!imageEvent.hasNewerLocalPublication)
                    {
                        return IsNewerLocalForApply(current, imageEvent.applyObservation?.Hash, imageEvent.remoteHash, null);
                    }

                    return true;
                });
                // Unlike the rich path, the content type and hash come from the remote event
                // itself, and PublishImage serves as the untracked fallback writer.
                return service.ApplyRemoteClipboardWithProofAsync(clipboard, id, contentType, hash, observationHash, isNewerLocalContent, PublishImage, VerifyImageApplied, VerifyImageStillApplied, imageEvent.automaticRun.generation);
            }

            internal Task PublishImage()
            {
                // Publishing runs through the same native clipboard guard as text writes, tied to
                // the current clipboard operation.
                return image.PublishAsync(imageEvent.clipboard, imageEvent.automaticRun.syncService.NativeClipboardGuard(imageEvent.automaticRun.syncService.RequireCurrentClipboardOperation));
            }

            /// <summary>
            /// Delegates the comparison of the clipboard image with imageBytes to
            /// VerifyAppliedClipboardImageAsync.
            /// </summary>
            internal Task<bool> VerifyImageApplied()
            {
                return imageEvent.automaticRun.syncService.VerifyAppliedClipboardImageAsync(imageEvent.clipboard, imageBytes);
            }

            /// <summary>
            /// Identical to VerifyImageApplied; it is the second check after the apply, so both
            /// compare the same bytes.
            /// </summary>
            internal Task<bool> VerifyImageStillApplied()
            {
                return imageEvent.automaticRun.syncService.VerifyAppliedClipboardImageAsync(imageEvent.clipboard, imageBytes);
            }

            /// <summary>
            /// Reads imageApply.SkipReason, so it is only meaningful after ApplyImage has set
            /// imageApply.
            /// </summary>
            internal Task<bool> NotifyImageSkipped()
            {
                return imageEvent.automaticRun.syncService.TryNotifySkippedAsync(imageEvent.client, imageEvent.serverUrl, imageEvent.payload.Id, imageApply.SkipReason, imageEvent.automaticRun.generation);
            }
        }

        /// <summary>
        /// Minimal state for a plain text event: only the apply outcome and event are kept, so that
        /// a skip can be reported.
        /// </summary>
        private sealed class TextApplyClosure
        {
            public ClipboardAutomaticApplyOutcome textApply;
            public AutomaticEventClosure textEvent;

            internal Task<bool> NotifyTextSkipped()
            {
                return textEvent.automaticRun.syncService.TryNotifySkippedAsync(textEvent.client, textEvent.serverUrl, textEvent.payload.Id, textApply.SkipReason, textEvent.automaticRun.generation);
            }
        }

        /// <summary>
        /// Captured text state: a currency check, the read data, the Windows clipboard sequence
        /// number taken at capture, and the macOS text capture.
        /// </summary>
        private sealed class TextCaptureClosure
        {
            public Func<bool> isCurrent;
            public IAsyncDataTransfer data;
            public uint sequence;
            public MacPasteboardTextBridge.TextCapture mac;

            /// <summary>
            /// A capture stays current only while isCurrent holds and the data has exactly one
            /// item; on Windows the sequence number must also still match. For example, a current
            /// owner with two items returns false.
            /// </summary>
            internal bool IsCaptureCurrent()
            {
                if (isCurrent())
                {
                    if (data.Items.Count == 1)
                    {
                        if (OperatingSystem.IsWindows())
                        {
                            return GetClipboardSequenceNumber() == sequence;
                        }

                        return true;
                    }

                    return false;
                }

                return false;
            }

            /// <summary>
            /// Returns HTML already taken during the macOS capture instead of reading the
            /// pasteboard again; an invalid capture fails with a bundle format error.
            /// </summary>
            internal Task<string> ReadMacHtml()
            {
                if (mac.HtmlInvalid)
                {
                    throw new ClipboardBundleFormatException("Optional native HTML is invalid.");
                }

                return Task.FromResult(mac.Html);
            }
        }

        /// <summary>
        /// Holds the list of format identifiers that count as RTF for a membership test.
        /// </summary>
        private sealed class RtfFormatClosure
        {
            public string[] rtfFormats;
            public Func<DataFormat, bool> rtfFormatMatch;

            /// <summary>
            /// Matching ignores case ordinally, so "PUBLIC.RTF" matches when "public.rtf" is in the
            /// list.
            /// </summary>
            internal bool IsRtfFormat(DataFormat f)
            {
                return rtfFormats.Contains(f.Identifier, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// State for reading a consistent contact-clipboard snapshot: a cancellation token, an
        /// ownership check, an optional window check, the clipboard, and the owner bytes expected
        /// in the owner format.
        /// </summary>
        private sealed class ContactFallbackReadClosure
        {
            public CancellationToken cancellationToken;
            public Func<bool> isCurrent;
            public Func<bool> canWrite;
            public IClipboard clipboard;
            public byte[] liveOwner;

            /// <summary>
            /// Token cancellation is checked first; an ownership change is also reported as
            /// OperationCanceledException, carrying the same token.
            /// </summary>
            internal void ThrowIfNotCurrent()
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!isCurrent())
                {
                    throw new OperationCanceledException("Contact clipboard owner changed.", cancellationToken);
                }
            }

            /// <summary>
            /// A null canWrite imposes no window requirement; otherwise an inactive window raises
            /// its own exception after the currency checks pass.
            /// </summary>
            internal void ThrowIfWindowInactive()
            {
                ThrowIfNotCurrent();
                if (canWrite != null && !canWrite())
                {
                    throw new ContactClipboardWindowInactiveException(cancellationToken);
                }
            }

            /// <summary>
            /// Returns null whenever no single consistent snapshot can be taken, and throws
            /// cancellation whenever the caller is no longer current.
            /// </summary>
            internal async Task<ContactFallbackSnapshot?> ReadSnapshotAsync()
            {
                try
                {
                    ThrowIfNotCurrent();
                    // Baselines are taken before the clipboard is opened: the sequence number on
                    // Windows, the pasteboard revision on macOS. Other platforms use 0 and null,
                    // and the later comparisons are skipped for them.
                    uint sequence = (uint)(OperatingSystem.IsWindows() ? ((int)GetClipboardSequenceNumber()) : 0);
                    long? macRevision = (OperatingSystem.IsMacOS() ? (await MacPasteboardTextBridge.TryReadRevisionAsync()) : null);
                    ThrowIfNotCurrent();
                    // Without a macOS revision there is no baseline to detect a concurrent change,
                    // so no snapshot is attempted.
                    if (OperatingSystem.IsMacOS() && !macRevision.HasValue)
                    {
                        return null;
                    }

                    using ClipboardReadScope read = await ClipboardReadScope.OpenAsync(clipboard);
                    IAsyncDataTransfer data = read.Data;
                    ThrowIfNotCurrent();
                    // An empty item list counts as a truly empty clipboard only if the format list
                    // is empty too and neither platform revision moved. It then becomes an
                    // empty-text, unowned snapshot with an empty format signature.
                    if (data == null || data.Items.Count == 0)
                    {
                        IReadOnlyList<DataFormat> availableFormats = await ClipboardReadScope.ReadFormatsAsync(clipboard);
                        ThrowIfNotCurrent();
                        // Formats are present even though no items could be read, so the content
                        // exists but is unreadable here.
                        if (availableFormats.Count != 0)
                        {
                            return null;
                        }

                        if (OperatingSystem.IsWindows() && GetClipboardSequenceNumber() != sequence)
                        {
                            return null;
                        }

                        if (OperatingSystem.IsMacOS() && await MacPasteboardTextBridge.TryReadRevisionAsync() != macRevision)
                        {
                            return null;
                        }

                        ThrowIfNotCurrent();
                        return new ContactFallbackSnapshot(new LocalClipboardSnapshot(ContentTypeText, null, null, string.Empty, LauncherHelpers.ComputeHash(string.Empty), false), null, HtmlReadable: true, IsOwned: false, string.Empty, sequence, macRevision);
                    }

                    // Snapshots cover only a single item; two or more items return null.
                    if (data.Items.Count != 1)
                    {
                        return null;
                    }

                    // Ownership marker formats are dropped before filtering, so they neither block
                    // the snapshot nor appear in its format signature.
                    string[] formats = data.Formats.Select((DataFormat f) => f.Identifier).Where((string f) => !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(f))
                        .ToArray();
                    // Rejects items with a secondary payload or any format that is not plain text,
                    // a likely image, one of the listed HTML, text or RTF names, the remote-origin
                    // marker or the contact owner format.
                    if (ClipboardSyncService.HasSecondaryClipboardPayload(data.Items[0]) || formats.Any((string f) => !ClipboardSyncService.IsPlainTextFormat(f) && !ClipboardImageTransfer.IsLikelyImageFormat(f)
                        && f is not ("HTML Format" or "CF_HTML" or "text/html" or "public.html"
                            or "Text" or "UnicodeText" or "OEMText" or "Locale"
                            or "Rich Text Format" or "CF_RTF" or "public.rtf" or "NeXT Rich Text Format v1.0 pasteboard type" or "text/rtf" or "application/rtf")
                        && f != ClipboardRemoteOriginData.MarkerFormat.Identifier && f != ContactApplyOwnerFormat.Identifier))
                    {
                        return null;
                    }

                    object ownerRaw = await data.Items[0].TryGetRawAsync(ContactApplyOwnerFormat);
                    ThrowIfNotCurrent();
                    // The item counts as owned only when the owner format holds a byte array equal
                    // to liveOwner byte for byte; a missing or differently typed value gives
                    // false.
                    bool isOwned = ownerRaw is byte[] owner && owner.AsSpan().SequenceEqual(liveOwner);
                    object originRaw = await data.Items[0].TryGetRawAsync(ClipboardRemoteOriginData.MarkerFormat);
                    ThrowIfNotCurrent();
                    // Remote origin is recognised only when the marker holds exactly the string
                    // "remote", compared ordinally.
                    bool isRemote = originRaw is string originMarker && string.Equals(originMarker, "remote", StringComparison.Ordinal);
                    string html = null;
                    bool htmlReadable = true;
                    // A failure while reading HTML, other than cancellation, only marks the HTML
                    // as unreadable, so the rest of the snapshot is still taken.
                    try
                    {
                        html = await ClipboardSyncService.ReadNativeHtmlAsync(data, CurrentClipboardPlatform());
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                        htmlReadable = false;
                    }

                    ThrowIfNotCurrent();
                    string text = await data.TryGetTextAsync();
                    ThrowIfNotCurrent();
                    // A plain-text format that yields no text means the read failed, not that the
                    // text is empty, so the snapshot is dropped.
                    if (text == null && formats.Any(IsPlainTextFormat))
                    {
                        return null;
                    }

                    string image = null;
                    // An image format is read as PNG through the captured item source, with native
                    // fallback allowed. An empty result drops the snapshot; otherwise the PNG is
                    // kept as base64.
                    if (formats.Any(ClipboardImageTransfer.IsLikelyImageFormat))
                    {
                        using AvaloniaClipboardImageSource nativeImageSource = new AvaloniaClipboardImageSource(clipboard);
                        using CapturedItemImageSource imageSource = new CapturedItemImageSource(data, nativeImageSource, read.OwnsData || ClipboardImageDataTransfer.IsOwnedImage(data), allowNativeFallback: true, read.OwnsData && !ClipboardImageDataTransfer.IsOwnedImage(data));
                        byte[] png = await new ClipboardImageTransfer(imageSource, new ClipboardImageConverter(null)).ReadPngAsync();
                        ThrowIfNotCurrent();
                        if (png == null || png.Length <= 0)
                        {
                            return null;
                        }

                        image = Convert.ToBase64String(png);
                    }

                    // The final revision comparison discards everything read if the clipboard
                    // changed at any point during the reads above.
                    if (OperatingSystem.IsWindows() && GetClipboardSequenceNumber() != sequence)
                    {
                        return null;
                    }

                    if (OperatingSystem.IsMacOS() && await MacPasteboardTextBridge.TryReadRevisionAsync() != macRevision)
                    {
                        return null;
                    }

                    ThrowIfNotCurrent();
                    // The format signature is the sorted, ordinal, "|"-joined list. For example,
                    // "text/html" and "public.utf8-plain-text" become
                    // "public.utf8-plain-text|text/html", so item order does not change it.
                    return new ContactFallbackSnapshot(ClipboardSyncService.CreatePlainFallbackLocalSnapshot(text, image), html, htmlReadable, isOwned, string.Join("|", formats.OrderBy((string f) => f, StringComparer.Ordinal)), sequence, macRevision, isRemote);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Before another failure turns into null, currency is checked again, so a
                    // changed owner or cancelled token still surfaces as cancellation.
                    ThrowIfNotCurrent();
                    return null;
                }
            }
        }

        private sealed partial class FormatReadClosure
        {
            public ClipboardSyncService ownerService;
            public IClipboard clipboard;
            public bool plainOnly;
            public Func<Task<IReadOnlyList<DataFormat>>> formatReader;

            /// <summary>
            /// Reads the available formats from the captured clipboard, with no currency or
            /// revision checks.
            /// </summary>
            internal Task<IReadOnlyList<DataFormat>> ReadClipboardFormats()
            {
                return ClipboardReadScope.ReadFormatsAsync(clipboard);
            }
        }
    }
}
