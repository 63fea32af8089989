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
        private sealed class bxd
        {
            public ClipboardPublishAttempt existingPublish;
            public ClipboardPublishAttempt pendingPublish;
            public bxb wbs;

            internal ClipboardPublishAttempt wbt()
            {
                return ResolvePendingLocalPublish(existingPublish, wbs.wbl.wbi.localPublishKey, wbs.wbl.wbi.wbg.vze ?? (wbs.wbl.wbi.wbg.vze = wbs.wbl.wbi.wbg.vzv));
            }

            /// <summary>
            /// The run generation is checked under the consent gate, so a stale run can never
            /// overwrite the pending publish of a newer one.
            /// </summary>
            internal void wbu(ClipboardPublishBody plainBody)
            {
                lock (wbs.wbl.wbi.wbg.vzd.vzb._automaticConsentGate)
                {
                    if (!wbs.wbl.wbi.wbg.vzd.vzb.IsAutomaticRunCurrent(wbs.wbl.wbi.wbg.vzd.generation))
                    {
                        throw new OperationCanceledException();
                    }

                    // The memory check comes before the store, so a failure leaves the previous
                    // pending publish in place.
                    wbs.wbl.wbi.wbg.vzd.vzb.CurrentClipboardOperation.CheckMemory();
                    // Only Body changes. The rest of pendingPublish is copied unchanged.
                    wbs.wbl.wbi.wbg.vzd.vzb._pendingLocalPublish = pendingPublish with { Body = plainBody };
                }
            }
        }

        private sealed class bxe
        {
            public HttpResponseMessage idResp;
            public bwx wbv;

            internal Task<ClipboardEventPayload> wbw()
            {
                return ReadLatestClipboardPayloadSlicedAsync(wbv.client, wbv.serverUrl, idResp, CancellationToken.None);
            }
        }

        private sealed class bxf
        {
            public string plainScope;
            public string plainHash;
            public string richHash;
            public string plainText;
            public ClipboardAutomaticApplyOutcome richApply;
            public ClipboardAutomaticApplyOutcome plainApply;
            public bwx wbx;
            public Func<LocalClipboardSnapshot, bool> wby;
            public Func<LocalClipboardSnapshot, bool> wbz;
            public Func<Task> wca;
            public Func<Task<bool>> wcb;
            public Func<Task<bool>> wcc;

            internal (bool Recorded, ClipboardApplyProof? Proof) wcd()
            {
                ClipboardApplyProof proof;
                // The proof lookup is keyed by scope, payload id, the text content type and the
                // plain hash. A proof recorded under the rich hash doesn't match here.
                bool item = wbx.vzd.vzb._applyProofStore.TryLoad(plainScope, wbx.payload.Id, ContentTypeText, plainHash, out proof);
                return (Recorded: item, Proof: proof);
            }

            internal Task<ClipboardAutomaticApplyOutcome> wce()
            {
                ClipboardSyncService service = wbx.vzd.vzb;
                IClipboard clipboard = wbx.clipboard;
                long id = wbx.payload.Id;
                string contentType = ContentTypeText;
                string hash = richHash;
                string observationHash = wbx.applyObservation?.Hash;
                Func<LocalClipboardSnapshot, bool> isNewerLocalContent = wby ?? (wby = wcf);
                Func<Task> untrackedFallbackWriter = wbx.vzf ?? (wbx.vzf = wbx.wah);
                Func<Task<bool>> verifyApplied = wbx.vzg ?? (wbx.vzg = wbx.wai);
                Func<Task<bool>> verifyStillApplied = wbx.vzh ?? (wbx.vzh = wbx.waj);
                return service.ApplyRemoteClipboardWithProofAsync(clipboard, id, contentType, hash, observationHash, isNewerLocalContent, untrackedFallbackWriter, verifyApplied, verifyStillApplied, wbx.vzd.generation);
            }

            /// <summary>
            /// A newer local publication always counts as newer local content, so the apply treats
            /// the clipboard as locally changed without inspecting it.
            /// </summary>
            internal bool wcf(LocalClipboardSnapshot current)
            {
                if (!wbx.hasNewerLocalPublication)
                {
                    return IsNewerLocalForApply(current, wbx.applyObservation?.Hash, richHash, plainText);
                }

                return true;
            }

            internal Task<bool> wcg()
            {
                return wbx.vzd.vzb.TryNotifySkippedAsync(wbx.client, wbx.serverUrl, wbx.payload.Id, richApply.SkipReason, wbx.vzd.generation);
            }

            /// <summary>
            /// The plain apply uses the same flow as the rich apply but with the plain hash and its
            /// own delegates. It also passes the extra delegate only this path supplies.
            /// </summary>
            internal Task<ClipboardAutomaticApplyOutcome> wch()
            {
                ClipboardSyncService service = wbx.vzd.vzb;
                IClipboard clipboard = wbx.clipboard;
                long id = wbx.payload.Id;
                string contentType = ContentTypeText;
                string hash = plainHash;
                string observationHash = wbx.applyObservation?.Hash;
                Func<LocalClipboardSnapshot, bool> isNewerLocalContent = wbz ?? (wbz = wci);
                Func<Task> untrackedFallbackWriter = wca ?? (wca = wcj);
                Func<Task<bool>> verifyApplied = wcb ?? (wcb = wck);
                Func<Task<bool>> verifyStillApplied = wcc ?? (wcc = wcl);
                return service.ApplyRemoteClipboardWithProofAsync(clipboard, id, contentType, hash, observationHash, isNewerLocalContent, untrackedFallbackWriter, verifyApplied, verifyStillApplied, wbx.vzd.generation, wbx.vzi ?? (wbx.vzi = wbx.wam));
            }

            /// <summary>
            /// With no newer publication, the plain apply is blocked only by an observation that
            /// IsUnexpectedPlainFallbackObservation rejects for this text.
            /// </summary>
            internal bool wci(LocalClipboardSnapshot current)
            {
                if (!wbx.hasNewerLocalPublication)
                {
                    return IsUnexpectedPlainFallbackObservation(current, wbx.applyObservation, plainText);
                }

                return true;
            }

            internal Task wcj()
            {
                return WriteLocalTextAsync(wbx.clipboard, plainText, null, wbx.vzd.vzb.NativeClipboardGuard(wbx.vzd.vzb.RequireCurrentClipboardOperation));
            }

            /// <summary>
            /// Text is compared ordinally, so a difference in case or culture-equivalent form
            /// counts as not applied.
            /// </summary>
            internal async Task<bool> wck()
            {
                return string.Equals(await wbx.vzd.vzb.ReadAppliedTextAsync(wbx.clipboard), plainText, StringComparison.Ordinal);
            }

            internal async Task<bool> wcl()
            {
                return string.Equals(await wbx.vzd.vzb.ReadAppliedTextAsync(wbx.clipboard), plainText, StringComparison.Ordinal);
            }

            internal Task<bool> wcm()
            {
                return wbx.vzd.vzb.TryNotifySkippedAsync(wbx.client, wbx.serverUrl, wbx.payload.Id, plainApply.SkipReason, wbx.vzd.generation);
            }
        }

        private sealed class bxi
        {
            public ClipboardImagePublication image;
            public byte[] imageBytes;
            public ClipboardAutomaticApplyOutcome imageApply;
            public bwx wcv;
            public Func<Task> wcw;
            public Func<Task<bool>> wcx;
            public Func<Task<bool>> wcy;

            internal Task<ClipboardAutomaticApplyOutcome> wcz()
            {
                ClipboardSyncService service = wcv.vzd.vzb;
                IClipboard clipboard = wcv.clipboard;
                long id = wcv.payload.Id;
                string contentType = wcv.remoteContentType;
                string hash = wcv.remoteHash;
                string observationHash = wcv.applyObservation?.Hash;
                Func<LocalClipboardSnapshot, bool> isNewerLocalContent = wcv.vzj ?? (wcv.vzj = (current) =>
                {
                    if (!wcv.hasNewerLocalPublication)
                    {
                        return IsNewerLocalForApply(current, wcv.applyObservation?.Hash, wcv.remoteHash, null);
                    }

                    return true;
                });
                return service.ApplyRemoteClipboardWithProofAsync(clipboard, id, contentType, hash, observationHash, isNewerLocalContent, wda, wdb, wdc, wcv.vzd.generation);
            }

            internal Task wda()
            {
                return image.PublishAsync(wcv.clipboard, wcv.vzd.vzb.NativeClipboardGuard(wcv.vzd.vzb.RequireCurrentClipboardOperation));
            }

            /// <summary>
            /// Both verifications compare against the same downloaded imageBytes.
            /// </summary>
            internal Task<bool> wdb()
            {
                return wcv.vzd.vzb.VerifyAppliedClipboardImageAsync(wcv.clipboard, imageBytes);
            }

            internal Task<bool> wdc()
            {
                return wcv.vzd.vzb.VerifyAppliedClipboardImageAsync(wcv.clipboard, imageBytes);
            }

            internal Task<bool> wdd()
            {
                return wcv.vzd.vzb.TryNotifySkippedAsync(wcv.client, wcv.serverUrl, wcv.payload.Id, imageApply.SkipReason, wcv.vzd.generation);
            }
        }

        private sealed class bxj
        {
            public ClipboardAutomaticApplyOutcome textApply;
            public bwx wde;

            internal Task<bool> wdf()
            {
                return wde.vzd.vzb.TryNotifySkippedAsync(wde.client, wde.serverUrl, wde.payload.Id, textApply.SkipReason, wde.vzd.generation);
            }
        }

        private sealed class bxp
        {
            public Func<bool> isCurrent;
            public IAsyncDataTransfer data;
            public uint sequence;
            public MacPasteboardTextBridge.TextCapture mac;

            /// <summary>
            /// A capture stays current only while isCurrent holds, the transfer has exactly one
            /// item and, on Windows, the sequence number is unchanged.
            /// </summary>
            internal bool wds()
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
            /// Invalid HTML is thrown as a format error instead of being returned as null. This
            /// keeps it distinct from having no HTML.
            /// </summary>
            internal Task<string> wdt()
            {
                if (mac.HtmlInvalid)
                {
                    throw new ClipboardBundleFormatException("Optional native HTML is invalid.");
                }

                return Task.FromResult(mac.Html);
            }
        }

        private sealed class bxw
        {
            public string[] rtfFormats;
            public Func<DataFormat, bool> wef;

            /// <summary>
            /// RTF format identifiers are matched ignoring case.
            /// </summary>
            internal bool weg(DataFormat f)
            {
                return rtfFormats.Contains(f.Identifier, StringComparer.OrdinalIgnoreCase);
            }
        }

        private sealed class bxy
        {
            public CancellationToken cancellationToken;
            public Func<bool> isCurrent;
            public Func<bool> canWrite;
            public IClipboard clipboard;
            public byte[] liveOwner;

            /// <summary>
            /// Cancellation is checked before ownership, so a cancelled token wins over an owner
            /// change.
            /// </summary>
            internal void wei()
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!isCurrent())
                {
                    throw new OperationCanceledException("Contact clipboard owner changed.", cancellationToken);
                }
            }

            /// <summary>
            /// A null canWrite skips the window check. Only a delegate returning false throws.
            /// </summary>
            internal void wej()
            {
                wei();
                if (canWrite != null && !canWrite())
                {
                    throw new ContactClipboardWindowInactiveException(cancellationToken);
                }
            }

            /// <summary>
            /// Builds a snapshot of the contact clipboard for the fallback path. It returns null
            /// whenever the read can't be trusted to be one consistent state: several items,
            /// unknown formats, unreadable text or image, or a clipboard that changed during the
            /// read. Cancellation and owner changes are thrown instead.
            /// </summary>
            internal async Task<ContactFallbackSnapshot?> wek()
            {
                try
                {
                    wei();
                    // The Windows sequence number is captured before any read, so a change made
                    // mid-read is caught by the later comparisons. On other platforms it stays 0
                    // and is never compared.
                    uint sequence = (uint)(OperatingSystem.IsWindows() ? ((int)GetClipboardSequenceNumber()) : 0);
                    long? macRevision = (OperatingSystem.IsMacOS() ? (await MacPasteboardTextBridge.TryReadRevisionAsync()) : null);
                    wei();
                    // On macOS a missing revision means the read can't be checked for changes
                    // afterwards, so no snapshot is taken.
                    if (OperatingSystem.IsMacOS() && !macRevision.HasValue)
                    {
                        return null;
                    }

                    using ClipboardReadScope read = await ClipboardReadScope.OpenAsync(clipboard);
                    IAsyncDataTransfer data = read.Data;
                    wei();
                    // An empty transfer counts as an empty clipboard only if no formats are listed
                    // and the sequence or revision is unchanged. Otherwise the emptiness may be a
                    // transient or failed read.
                    if (data == null || data.Items.Count == 0)
                    {
                        IReadOnlyList<DataFormat> availableFormats = await ClipboardReadScope.ReadFormatsAsync(clipboard);
                        wei();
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

                        wei();
                        // The empty clipboard is reported as an unowned plain-text snapshot whose
                        // text is the empty string, with that string's hash.
                        return new ContactFallbackSnapshot(new LocalClipboardSnapshot(ContentTypeText, null, null, string.Empty, LauncherHelpers.ComputeHash(string.Empty), false), null, HtmlReadable: true, IsOwned: false, string.Empty, sequence, macRevision);
                    }

                    if (data.Items.Count != 1)
                    {
                        return null;
                    }

                    // Ownership marker formats are dropped here, so they neither reject the item
                    // below nor change the format signature built at the end.
                    string[] formats = data.Formats.Select((DataFormat f) => f.Identifier).Where((string f) => !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(f))
                        .ToArray();
                    // Any secondary payload or any format outside text, image, HTML, RTF and the
                    // two marker formats makes the item unrepresentable, so no snapshot is taken.
                    if (ClipboardSyncService.HasSecondaryClipboardPayload(data.Items[0]) || formats.Any((string f) => !ClipboardSyncService.IsPlainTextFormat(f) && !ClipboardImageTransfer.IsLikelyImageFormat(f)
                        && f is not ("HTML Format" or "CF_HTML" or "text/html" or "public.html"
                            or "Text" or "UnicodeText" or "OEMText" or "Locale"
                            or "Rich Text Format" or "CF_RTF" or "public.rtf" or "NeXT Rich Text Format v1.0 pasteboard type" or "text/rtf" or "application/rtf")
                        && f != ClipboardRemoteOriginData.MarkerFormat.Identifier && f != ContactApplyOwnerFormat.Identifier))
                    {
                        return null;
                    }

                    object ownerRaw = await data.Items[0].TryGetRawAsync(ContactApplyOwnerFormat);
                    wei();
                    // Owned only when the marker is a byte array equal byte for byte to liveOwner.
                    // A missing marker or one of another type counts as not owned.
                    bool isOwned = ownerRaw is byte[] owner && owner.AsSpan().SequenceEqual(liveOwner);
                    object originRaw = await data.Items[0].TryGetRawAsync(ClipboardRemoteOriginData.MarkerFormat);
                    wei();
                    bool isRemote = originRaw is string originMarker && string.Equals(originMarker, "remote", StringComparison.Ordinal);
                    string html = null;
                    bool htmlReadable = true;
                    // An HTML read failure is recorded in htmlReadable rather than dropping the
                    // snapshot. Cancellation still propagates.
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

                    wei();
                    string text = await data.TryGetTextAsync();
                    wei();
                    // A plain-text format that yields no text means the read failed, not that the
                    // text is empty.
                    if (text == null && formats.Any(IsPlainTextFormat))
                    {
                        return null;
                    }

                    string image = null;
                    if (formats.Any(ClipboardImageTransfer.IsLikelyImageFormat))
                    {
                        using AvaloniaClipboardImageSource nativeImageSource = new AvaloniaClipboardImageSource(clipboard);
                        using CapturedItemImageSource imageSource = new CapturedItemImageSource(data, nativeImageSource, read.OwnsData || ClipboardImageDataTransfer.IsOwnedImage(data), allowNativeFallback: true, read.OwnsData && !ClipboardImageDataTransfer.IsOwnedImage(data));
                        byte[] png = await new ClipboardImageTransfer(imageSource, new ClipboardImageConverter(null)).ReadPngAsync();
                        wei();
                        // A listed image format that produces no PNG bytes is treated as a failed
                        // read.
                        if (png == null || png.Length <= 0)
                        {
                            return null;
                        }

                        image = Convert.ToBase64String(png);
                    }

                    // The sequence or revision is checked again after all reads. If the clipboard
                    // changed meanwhile, the parts above may come from different states.
                    if (OperatingSystem.IsWindows() && GetClipboardSequenceNumber() != sequence)
                    {
                        return null;
                    }

                    if (OperatingSystem.IsMacOS() && await MacPasteboardTextBridge.TryReadRevisionAsync() != macRevision)
                    {
                        return null;
                    }

                    wei();
                    // Formats are sorted ordinally and joined with "|", so the signature doesn't
                    // depend on the order the platform lists them. For example, "b" and "a" give
                    // "a|b".
                    return new ContactFallbackSnapshot(ClipboardSyncService.CreatePlainFallbackLocalSnapshot(text, image), html, htmlReadable, isOwned, string.Join("|", formats.OrderBy((string f) => f, StringComparer.Ordinal)), sequence, macRevision, isRemote);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // The owner and cancellation check runs before swallowing the failure, so an
                    // owner change still surfaces as cancellation rather than a null snapshot.
                    wei();
                    return null;
                }
            }
        }

        private sealed partial class byb
        {
            public ClipboardSyncService wfk;
            public IClipboard clipboard;
            public bool plainOnly;
            public Func<Task<IReadOnlyList<DataFormat>>> wfl;

            internal Task<IReadOnlyList<DataFormat>> wfn()
            {
                return ClipboardReadScope.ReadFormatsAsync(clipboard);
            }
        }
    }
}
