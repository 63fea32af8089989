/*
 * Turns the local clipboard into ClipboardBundle values and writes bundles back, checking each
 * write by reading it again. Capture reads plain text first (through the macOS pasteboard bridge
 * when asked), then HTML through ReadNativeHtmlAsync, which uses RTF-derived HTML when no native
 * HTML name is advertised; CreateRichOrPlain tolerates bad HTML only when it came from RTF. Writes
 * go through WriteLocalTextAsync or WriteLocalBundleAsync with the remote marker and, for contact
 * applies, an owner nonce. ApplyContactBundleAndVerifyWithFallbackAsync writes, verifies, and may
 * retry a rich bundle once as plain text. When IsolatedClipboardBackend.IsEnabled is set, most
 * paths turn into text-only reads and writes.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Sentry;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Builds a bundle from the text and HTML. A format rejection is softened only when htmlDerived
    /// is true; for native HTML the ClipboardBundleFormatException goes to the caller. For example,
    /// an empty plain string with refused RTF-derived HTML yields null, not an empty bundle.
    /// </summary>
    private static ClipboardBundle? CreateRichOrPlain(string plain, string? html, bool htmlDerived)
    {
        try
        {
            return ClipboardBundle.Create(plain, html);
        }
        catch (ClipboardBundleFormatException) when (htmlDerived)
        {
            // The HTML was synthesized from RTF and judged not renderable.
            // A copy must not die for a formatting extra: keep the plain
            // text, or nothing when there is none.
            Telemetry.AddBreadcrumb(
                "RTF-derived clipboard HTML refused; captured plain or nothing",
                "launcher-clipboard",
                BreadcrumbLevel.Info);
            // Empty plain text returns null rather than a bundle with nothing in it.
            return plain.Length > 0 ? ClipboardBundle.Create(plain, null) : null;
        }
    }

    /// <summary>
    /// True when any advertised format is a file drop, or one of the file-name, URI-list or URL
    /// identifiers used on Windows, macOS and Linux.
    /// </summary>
    private static bool HasSecondaryClipboardPayload(IAsyncDataTransferItem item)
    {
        return item.Formats.Any(format =>
            format == DataFormat.File
            || format.Identifier is "FileNames" or "text/uri-list" or "public.file-url"
                or "public.url" or "UniformResourceLocator" or "UniformResourceLocatorW");
    }

    /// <summary>
    /// Returns null when there is nothing worth capturing, and throws InvalidOperationException
    /// when formats were advertised but could not be read, so callers can tell an empty clipboard
    /// from a failed read. imageAvailable tells it an image is captured too, plainOnly skips HTML,
    /// and useNativeText allows the macOS bridge.
    /// </summary>
    private static async Task<ClipboardBundle?> TryCaptureTextBundleAsync(
        IClipboard clipboard,
        IAsyncDataTransfer data,
        bool imageAvailable,
        bool plainOnly,
        bool useNativeText)
    {
        // Isolated mode ignores the transfer and its formats and captures plain text only.
        if (IsolatedClipboardBackend.IsEnabled)
        {
            var isolatedText = await ReadLocalSnapshotTextAsync(clipboard, null, null);
            return string.IsNullOrEmpty(isolatedText)
                ? null
                : ClipboardBundle.Create(isolatedText, null);
        }

        // Ownership marker formats are dropped, so a clipboard holding only markers counts as
        // having no formats in the failure check below.
        var dataFormats = data.Formats
            .Select(format => format.Identifier)
            .Where(format => !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(format))
            .ToArray();
        var hasPlainTextFormat = dataFormats.Any(IsPlainTextFormat);
        string? plainText;
        // On macOS the native pasteboard text takes precedence; the
        // transfer's own text is used when the native read has none.
        if (OperatingSystem.IsMacOS() && useNativeText)
        {
            var (nativeTextAvailable, nativeText) =
                await MacPasteboardTextBridge.TryReadTextAsync();
            var resolvedText = await data.TryGetTextAsync();
            // Native text wins only when the bridge read succeeded and returned text. For example,
            // available with "a" gives "a"; available with null, or unavailable, gives the
            // transfer's text.
            plainText = nativeTextAvailable ? nativeText ?? resolvedText : resolvedText;
            // In plain-only mode, a failed native read plus missing transfer text counts as a
            // failure even when no plain-text format was advertised.
            if (plainOnly && !nativeTextAvailable && resolvedText is null)
            {
                throw new InvalidOperationException("Native clipboard text could not be read.");
            }
            if (plainText is null && hasPlainTextFormat)
            {
                throw new InvalidOperationException("Plain-text clipboard data was advertised but could not be read.");
            }
        }
        else
        {
            plainText = await data.TryGetTextAsync();
            if (plainText is null && hasPlainTextFormat)
            {
                throw new InvalidOperationException("Plain-text clipboard data was advertised but could not be read.");
            }
        }
        // Passing true also tries the legacy CF_HTML name on Windows; the read can throw
        // ClipboardBundleFormatException when native HTML is advertised but unreadable.
        var html = plainOnly
            ? null
            : await ReadNativeHtmlAsync(data, CurrentClipboardPlatform(), true);
        // && binds tighter than ||, so the last clause is "no items, or plain-only with native
        // HTML advertised". It throws only when nothing was read, no image is present and some
        // non-marker format exists.
        if (plainText is null
            && html is null
            && !imageAvailable
            && dataFormats.Length > 0
            && (data.Items.Count == 0 || plainOnly && HasNativeHtmlFormat(dataFormats, CurrentClipboardPlatform())))
        {
            throw new InvalidOperationException("Clipboard formats were advertised but could not be read.");
        }
        // HTML with no visible text, next to an image and with empty or bare-URI plain text,
        // yields no text bundle, so the image capture is not paired with an empty wrapper.
        if (html is not null && imageAvailable
            && (string.IsNullOrEmpty(plainText) || ClipboardSharingPolicy.IsBareUri(plainText))
            && ClipboardHtmlSanitizer.HasNoVisibleText(html))
        {
            return null;
        }
        // Empty plain text with no HTML captures nothing.
        if (string.IsNullOrEmpty(plainText) && html is null)
        {
            return null;
        }

        // HTML without plain text is captured with an empty plain string. The derived flag comes
        // from the absence of native HTML names, which matches the read order of
        // ReadNativeHtmlAsync.
        return CreateRichOrPlain(plainText ?? string.Empty, html,
            IsHtmlDerivedFromRtf(data, CurrentClipboardPlatform()));
    }

    /// <summary>
    /// The primary rich name and CF_HTML (Windows only) are matched ordinally; alternates are
    /// matched ignoring case. Alternates include RTF, RTFD and web-archive names, so any rich
    /// representation counts. For example, macOS with "com.apple.webarchive" returns true.
    /// </summary>
    internal static bool HasNativeHtmlFormat(
        IReadOnlyList<string> dataFormats,
        ClipboardNativePlatform platform)
    {
        var richFormat = RichTextFormat(platform);
        var alternates = AlternateRichFormats(platform);
        return dataFormats.Any(format =>
            string.Equals(format, richFormat, StringComparison.Ordinal)
            || platform == ClipboardNativePlatform.Windows
                && string.Equals(format, "CF_HTML", StringComparison.Ordinal)
            || alternates.Contains(format, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the platform's shared RTF name array; an unknown platform yields an empty array.
    /// </summary>
    internal static string[] RtfFormatsFor(ClipboardNativePlatform platform) => platform switch
    {
        ClipboardNativePlatform.Windows => WindowsRtfFormats,
        ClipboardNativePlatform.MacOs => MacRtfFormats,
        ClipboardNativePlatform.Linux => LinuxRtfFormats,
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Builds a new array on each call, adding the platform's RTF names after its HTML-like names.
    /// </summary>
    private static string[] AlternateRichFormats(ClipboardNativePlatform platform) => platform switch
    {
        ClipboardNativePlatform.Windows => ["text/html", "public.html", .. WindowsRtfFormats],
        ClipboardNativePlatform.MacOs =>
        [
            "Apple HTML pasteboard type",
            "text/html",
            .. MacRtfFormats,
            "com.apple.flat-rtfd",
            "NeXT RTFD pasteboard type",
            "com.apple.webarchive",
            "Apple Web Archive pasteboard type",
        ],
        ClipboardNativePlatform.Linux => ["application/xhtml+xml", "public.html", .. LinuxRtfFormats],
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Logs only the discard reason, never content, and returns the result unchanged so it can wrap
    /// a return expression.
    /// </summary>
    private static LocalClipboardCaptureResult LogRichDiscard(LocalClipboardCaptureResult result)
    {
        if (result.RichWasDiscarded)
        {
            DiagLog.Step("CLIPBOARD", $"rich format discarded, plain text kept: reason={result.DiscardReason ?? "unknown"}");
        }
        return result;
    }

    /// <summary>
    /// Opens a read scope on the desktop adapter, delegates to the transfer overload and disposes
    /// the scope when the read ends. It yields null when the clipboard exposes no data.
    /// </summary>
    private static Task<string?> ReadNativeHtmlAsync(
        IClipboard clipboard, ClipboardNativePlatform platform,
        bool allowLegacyWindowsName = false) =>
        DesktopClipboardAdapter.Current.RunAsync(async () =>
        {
            using var read = await ClipboardReadScope.OpenAsync(clipboard);
            return read.Data is null ? null
                : await ReadNativeHtmlAsync(read.Data, platform, allowLegacyWindowsName);
        });

    /// <summary>
    /// Names are tried in order, and the first advertised name decides the outcome: the first item
    /// giving bytes or a string is decoded, and if none does it throws instead of falling back. The
    /// RTF-derived path runs only when no candidate name is advertised at all.
    /// </summary>
    internal static async Task<string?> ReadNativeHtmlAsync(
        IAsyncDataTransfer data, ClipboardNativePlatform platform,
        bool allowLegacyWindowsName = false)
    {
        var richFormat = RichTextFormat(platform);
        var readNames = allowLegacyWindowsName && platform == ClipboardNativePlatform.Windows
            ? new[] { richFormat, "CF_HTML" }
            : new[] { richFormat };
        for (var nameIndex = 0; nameIndex < readNames.Length; nameIndex++)
        {
            var candidate = readNames[nameIndex];
            var nativeFormat = data.Formats.FirstOrDefault(f =>
                string.Equals(f.Identifier, candidate, StringComparison.Ordinal));
            if (nativeFormat is not null)
            {
                foreach (var item in data.Items)
                {
                    var raw = await item.TryGetRawAsync(nativeFormat);
                    if (raw is byte[] bytes)
                        return NativeClipboardHtml.Decode(platform, bytes);
                    if (raw is string text)
                    {
                        // String payloads are encoded as strict UTF-8 (no BOM, throwing on invalid
                        // input such as a lone surrogate) so the decoder always gets bytes. The
                        // buffer holds clipboard content and is zeroed once decoding ends.
                        var buffer = new UTF8Encoding(false, true).GetBytes(text);
                        try { return NativeClipboardHtml.Decode(platform, buffer); }
                        finally { CryptographicOperations.ZeroMemory(buffer); }
                    }
                }
                throw new ClipboardBundleFormatException("Native HTML was advertised but could not be read.");
            }
        }
        return await ReadRtfDerivedHtmlAsync(data, platform);
    }

    /// <summary>
    /// True when neither the primary rich name nor, on Windows, CF_HTML is advertised, which are
    /// exactly the names ReadNativeHtmlAsync reads before falling back to RTF. It is also true when
    /// no HTML exists, which only matters when HTML is present.
    /// </summary>
    internal static bool IsHtmlDerivedFromRtf(IAsyncDataTransfer data, ClipboardNativePlatform platform)
    {
        var native = RichTextFormat(platform);
        return !data.Formats.Any(f =>
            string.Equals(f.Identifier, native, StringComparison.Ordinal)
            || (platform == ClipboardNativePlatform.Windows
                && string.Equals(f.Identifier, "CF_HTML", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Returns PNG bytes or null. Isolated mode never probes, and any probe failure is reported by
    /// exception type and answered with null.
    /// </summary>
    private static async Task<byte[]?> TryReadSnapshotImagePngAsync(IClipboard clipboard)
    {
        if (IsolatedClipboardBackend.IsEnabled) return null;
        try
        {
            using var source = new AvaloniaClipboardImageSource(clipboard);
            var transfer = new ClipboardImageTransfer(source, new ClipboardImageConverter());
            return await transfer.ReadPngAsync();
        }
        catch (Exception ex)
        {
            // A failed image probe falls back to the text representation.
            // We keep the CLASS, never the message: Avalonia/platform
            // conversion exceptions can echo clipboard content.
            Telemetry.CaptureNotice(
                $"Clipboard snapshot could not probe for an image ({ex.GetType().Name}); "
                    + "falling back to the text representation.",
                "launcher-clipboard",
                ["clipboard-snapshot-image-probe-failed"]);
            return null;
        }
    }

    /// <summary>
    /// Isolated mode writes the text directly and ignores both the owner and requireCurrent.
    /// </summary>
    private static async Task WriteLocalTextAsync(
        IClipboard clipboard,
        string text,
        byte[]? contactOwner = null,
        Action? requireCurrent = null)
    {
        if (IsolatedClipboardBackend.IsEnabled)
        {
            IsolatedClipboardBackend.TrySetText(text);
            return;
        }

        // Ordinary text carries no owner value; only a contact apply adds
        // the owner nonce next to the remote marker.
        if (contactOwner is null)
        {
            await ClipboardWriteCoordinator.SetDataAsync(
                clipboard, ClipboardRemoteOriginData.CreateText(text), requireCurrent);
            return;
        }
        // A contact write puts text, remote marker and owner bytes into one item, so they are
        // published together.
        var item = new DataTransferItem();
        item.SetText(text);
        item.Set(ClipboardRemoteOriginData.MarkerFormat, "remote");
        item.Set(ContactApplyOwnerFormat, contactOwner);
        var data = new DataTransfer();
        data.Add(item);
        await ClipboardWriteCoordinator.SetDataAsync(clipboard, data, requireCurrent);
    }

    /// <summary>
    /// Image bundles are decoded and published as images; other bundles become one item with plain
    /// text, the remote marker, an optional owner nonce and the adapter's native representations.
    /// Isolated mode refuses all of them.
    /// </summary>
    private static async Task WriteLocalBundleAsync(
        IClipboard clipboard,
        ClipboardBundle bundle,
        byte[]? contactOwner = null,
        Action? requireCurrent = null)
    {
        if (IsolatedClipboardBackend.IsEnabled)
        {
            throw new InvalidOperationException(
                "Rich clipboard apply is unavailable in isolated text-only QA mode.");
        }
        if (bundle.IsImage)
        {
            // The cleared check comes before ImagePng is read.
            bundle.ThrowIfCleared();
            if (!TryDecodeImageBytes(bundle.ImagePng, out var bitmap, out var pngBytes))
            {
                throw new ClipboardBundleFormatException(
                    "Clipboard image bundle could not be decoded for apply.");
            }
            using var image = new ClipboardImagePublication(
                bitmap, pngBytes, contactOwner, 8 * 1024 * 1024);
            await image.PublishAsync(clipboard, requireCurrent);
            return;
        }
        var adapter = ClipboardNativeAdapters.For(CurrentClipboardPlatform());
        var nativePayload = adapter.CreatePayload(bundle);
        ClipboardOwnedDataTransfer? owned = null;
        try
        {
            var item = new DataTransferItem();
            item.SetText(bundle.PlainText);
            // The remote marker keeps this apply from being captured again;
            // the owner nonce is added only for contact applies.
            item.Set(ClipboardRemoteOriginData.MarkerFormat, "remote");
            if (contactOwner is not null)
                item.Set(ContactApplyOwnerFormat, contactOwner);
            // Plain-text keys are skipped because SetText already wrote that text; every other
            // representation is added as a byte platform format.
            foreach (var representation in nativePayload.Representations)
            {
                if (!IsPlainTextFormat(representation.Key))
                    item.Set(DataFormat.CreateBytesPlatformFormat(representation.Key), representation.Value);
            }
            var data = new DataTransfer();
            data.Add(item);
            // Once handed to the provider, the owned transfer is responsible
            // for the native payload.
            owned = new ClipboardOwnedDataTransfer(data, nativePayload);
            await ClipboardWriteCoordinator.SetDataAsync(
                clipboard, owned, requireCurrent);
        }
        catch
        {
            // Before the owned transfer exists, the payload is disposed directly. Afterwards it is
            // disposed here only if the adapter never handed it to the provider; once handed over,
            // it is left alone.
            if (owned is null)
                nativePayload.Dispose();
            else if (!DesktopClipboardAdapter.Current.WasHandedToProvider(owned))
                owned.DisposeUnpublished();
            throw;
        }
    }

    /// <summary>
    /// Runs the core on the desktop adapter, passing the cancellation token along.
    /// </summary>
    internal static Task<uint?> ApplyContactBundleAndVerifyWithFallbackAsync(
        IClipboard clipboard,
        ClipboardBundle bundle,
        Func<bool> isCurrent,
        CancellationToken cancellationToken = default,
        Func<bool>? canWrite = null)
    {
        return DesktopClipboardAdapter.Current.RunAsync(() =>
            ApplyContactBundleAndVerifyWithFallbackCoreAsync(
                clipboard, bundle, isCurrent, cancellationToken, canWrite),
            cancellationToken, true, true, true);
    }

    // Result: 1 = plain text applied, 2 = rich applied, 3 = image applied,
    // null = not applied.
    private static async Task<uint?> ApplyContactBundleAndVerifyWithFallbackCoreAsync(
        IClipboard clipboard,
        ClipboardBundle bundle,
        Func<bool> isCurrent,
        CancellationToken cancellationToken,
        Func<bool>? canWrite)
    {
        // Uses canWrite when supplied, else isCurrent. Both checks throw
        // OperationCanceledException, so cancellation and a lost turn look the same to callers.
        void requireWritable()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!(canWrite ?? isCurrent)()) throw new OperationCanceledException(
                "Clipboard publication is no longer writable.", cancellationToken);
        }
        void requireCurrent()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrent()) throw new OperationCanceledException(
                "Clipboard publication is no longer current.", cancellationToken);
        }
        requireWritable();

        // Contact apply uses one fresh owner nonce, held in memory only.
        var liveOwner = Guid.NewGuid().ToByteArray();
        // Each snapshot read builds a new closure carrying liveOwner, so the snapshot can be
        // judged against this apply's nonce.
        Task<ContactFallbackSnapshot?> ReadContactFallbackSnapshotAsync(IClipboard target) => new ContactFallbackReadClosure
            { cancellationToken = cancellationToken, isCurrent = isCurrent, canWrite = canWrite, clipboard = target, liveOwner = liveOwner }.ReadSnapshotAsync();
        // Isolated mode refuses rich and image bundles and verifies plain text by an exact ordinal
        // comparison, returning 1 or null.
        if (IsolatedClipboardBackend.IsEnabled)
        {
            if (bundle.IsRich || bundle.IsImage)
            {
                throw new InvalidOperationException(
                    "Contact native clipboard apply is unavailable in isolated text-only QA mode.");
            }
            await WriteLocalTextAsync(clipboard, bundle.PlainText, liveOwner, requireWritable);
            requireCurrent();
            return string.Equals(
                IsolatedClipboardBackend.TryGetText(), bundle.PlainText,
                StringComparison.Ordinal)
                ? 1u
                : null;
        }

        requireCurrent();
        // Only rich bundles can fall back, so only they need a baseline from before the write for
        // MayRetryContactPlain.
        var baseline = bundle.IsRich ? await ReadContactFallbackSnapshotAsync(clipboard) : null;
        requireCurrent();
        try
        {
            requireWritable();
            await WriteLocalBundleAsync(clipboard, bundle, liveOwner, requireWritable);
            requireCurrent();
            var applied = await VerifyAppliedClipboardBundleAsync(
                clipboard, bundle, cancellationToken);
            requireCurrent();
            var snapshot = await ReadContactFallbackSnapshotAsync(clipboard);
            requireCurrent();
            // Success needs a verified readback plus a remote, readable snapshot. For text, the
            // bundle rebuilt from the observed plain text and HTML must hash the same, so changed
            // HTML (H versus H') falls through to the fallback.
            if (applied && snapshot is not null
                && snapshot.IsRemote
                && snapshot.HtmlReadable)
            {
                if (bundle.IsImage)
                {
                    if (IsVerifiedContactImage(snapshot, bundle.ImagePng))
                        return 3u;
                }
                else if (snapshot.IsOwned
                    && snapshot.Value?.ImageHash is null
                    && string.Equals(snapshot.Value?.PlainText, bundle.PlainText, StringComparison.Ordinal))
                {
                    // A format exception here is caught by the general catch below and leads to
                    // the plain retry.
                    using var observed = ClipboardBundle.Create(snapshot.Value!.PlainText, snapshot.Html);
                    if (observed.BundleSha256 == bundle.BundleSha256)
                    {
                        return bundle.IsRich ? 2u : 1u;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation and supersession are rethrown first, so no fallback runs after them.
            throw;
        }
        catch
        {
            // A failed rich apply may still be retried once as plain text below.
            requireCurrent();
        }

        // Plain and image bundles have no fallback and end as not applied.
        if (!bundle.IsRich) return null;
        var current = await ReadContactFallbackSnapshotAsync(clipboard);
        requireCurrent();
        if (!MayRetryContactPlain(
                bundle,
                current,
                baseline,
                OperatingSystem.IsWindows(),
                OperatingSystem.IsMacOS()))
        {
            return null;
        }
        // Windows and macOS expose a clipboard revision: a changed revision
        // means another copy superseded this apply. Linux has no such
        // revision and relies on the snapshot comparison above.
        if (OperatingSystem.IsWindows()
            && GetClipboardSequenceNumber() != current.WindowsRevision)
        {
            return null;
        }
        if (OperatingSystem.IsMacOS())
        {
            var revision = await MacPasteboardTextBridge.TryReadRevisionAsync();
            if (revision != current.MacRevision) return null;
        }
        // The fallback text carries the owner nonce and the remote marker
        // together in one publication.
        requireWritable();
        // The retry writes the bundle's plain text with the same nonce, then verifies it with the
        // plain-only rule.
        await WriteLocalTextAsync(clipboard, bundle.PlainText, liveOwner, requireWritable);
        requireCurrent();
        var fallback = await ReadContactFallbackSnapshotAsync(clipboard);
        requireCurrent();
        return IsVerifiedContactPlain(fallback, bundle.PlainText)
            ? 1u
            : null;
    }

    /// <summary>
    /// Requires an owned, remote, readable snapshot with no HTML, no plain text and non-empty
    /// base64. Normalized fingerprints are compared, so a re-encoded PNG of the same image can
    /// still match; a null expected fingerprint or invalid base64 returns false.
    /// </summary>
    internal static bool IsVerifiedContactImage(ContactFallbackSnapshot? snapshot, byte[] expectedPng)
    {
        if (snapshot is null || !snapshot.IsOwned || !snapshot.IsRemote || !snapshot.HtmlReadable
            || snapshot.Html is not null || !string.IsNullOrEmpty(snapshot.Value?.PlainText)
            || snapshot.Value?.ImageBase64 is not { Length: > 0 } observedBase64)
        {
            return false;
        }
        try
        {
            var expectedFingerprint = ClipboardImageVerifier.ComputeNormalizedFingerprint(expectedPng);
            return expectedFingerprint is not null
                && string.Equals(expectedFingerprint,
                    ClipboardImageVerifier.ComputeNormalizedFingerprint(Convert.FromBase64String(observedBase64)),
                    StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// A plain apply counts only if it is owned, remote, readable, has no HTML and no image, and
    /// its text matches ordinally.
    /// </summary>
    internal static bool IsVerifiedContactPlain(
        ContactFallbackSnapshot? snapshot, string expectedPlain) =>
        snapshot is not null && snapshot.IsOwned && snapshot.IsRemote
        && snapshot.HtmlReadable && snapshot.Html is null
        && snapshot.Value?.ImageHash is null
        && string.Equals(snapshot.Value?.PlainText, expectedPlain, StringComparison.Ordinal);

    /// <summary>
    /// A retry is refused for non-rich bundles, a missing current snapshot or an unexpected current
    /// value. Otherwise it is allowed when nothing changed since the baseline (formats, HTML, value
    /// hash and any required revisions), or when the current content is this apply's own partial
    /// result.
    /// </summary>
    internal static bool MayRetryContactPlain(
     ClipboardBundle bundle,
     ContactFallbackSnapshot? current,
     ContactFallbackSnapshot? baseline,
     bool windowsRevisionRequired,
     bool macRevisionRequired)
    {
        if (!bundle.IsRich || current is null
            || IsUnexpectedPlainFallbackClipboardValue(
                current.Value, baseline?.Value, bundle.PlainText))
            return false;
        // Without a baseline, this is false and only the plain-sibling test can allow a retry.
        var unchanged = baseline is not null
            && baseline.HtmlReadable && current.HtmlReadable
            && baseline.Formats == current.Formats
            && baseline.Html == current.Html && baseline.Value?.Hash == current.Value?.Hash
            && (!windowsRevisionRequired || baseline.WindowsRevision == current.WindowsRevision)
            && (!macRevisionRequired || baseline.MacRevision == current.MacRevision);
        var plainSibling = current.IsOwned && current.Value?.ImageHash is null
            && string.Equals(current.Value?.PlainText, bundle.PlainText, StringComparison.Ordinal);
        // When the HTML is unreadable, the sibling test rests only on ownership, no image and
        // matching plain text.
        if (plainSibling && current.HtmlReadable && current.Html is not null)
        {
            // Only a readable HTML sibling that matches the bundle EXACTLY is
            // a safe top-up. Malformed extra HTML is never retried as plain.
            try
            {
                using var observed = ClipboardBundle.Create(bundle.PlainText, current.Html);
                plainSibling = observed.BundleSha256 == bundle.BundleSha256;
            }
            catch (ClipboardBundleFormatException)
            {
                return false;
            }
        }
        return unchanged || plainSibling;
    }

    /// <summary>
    /// A local apply carries no owner nonce; the token's cancellation check acts as requireCurrent
    /// during the write.
    /// </summary>
    internal static async Task<bool> ApplyLocalBundleAndVerifyAsync(
        IClipboard clipboard,
        ClipboardBundle bundle,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(bundle);
        cancellationToken.ThrowIfCancellationRequested();
        await WriteLocalBundleAsync(clipboard, bundle,
            requireCurrent: cancellationToken.ThrowIfCancellationRequested);
        cancellationToken.ThrowIfCancellationRequested();
        return await VerifyAppliedClipboardBundleAsync(clipboard, bundle, cancellationToken);
    }

    /// <summary>
    /// An image must match by pixels and carry the remote marker. Text needs readable plain text,
    /// plus HTML for rich bundles, then an adapter readback over the expected format set and the
    /// remote marker. Null plain text or missing HTML returns false.
    /// </summary>
    private static async Task<bool> VerifyAppliedClipboardBundleAsync(
        IClipboard clipboard, ClipboardBundle expected,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (expected.IsImage)
        {
            expected.ThrowIfCleared();
            using var source = new AvaloniaClipboardImageSource(clipboard);
            return await ClipboardImageVerifier.MatchesAsync(source,
                new ClipboardImageConverter(), expected.ImagePng)
            && await ClipboardRemoteOriginData.IsMarkedAsync(clipboard);
        }
        var platform = CurrentClipboardPlatform();
        var adapter = ClipboardNativeAdapters.For(platform);
        var plainText = await ReadLocalSnapshotTextAsync(
            clipboard, null, null);
        cancellationToken.ThrowIfCancellationRequested();
        if (plainText is null) return false;
        var formats = new HashSet<string>(StringComparer.Ordinal) { PlainTextFormat(platform) };
        string? html = null;
        if (expected.IsRich)
        {
            // The clipboard overload is used without the legacy CF_HTML name, so the RTF-derived
            // fallback can supply HTML here.
            html = await ReadNativeHtmlAsync(
                clipboard, platform);
            cancellationToken.ThrowIfCancellationRequested();
            if (html is null) return false;
            formats.Add(RichTextFormat(platform));
        }
        return adapter.VerifyReadback(expected, new ClipboardNativeReadback(plainText, html, formats)).Succeeded
            && await ClipboardRemoteOriginData.IsMarkedAsync(clipboard);
    }

    /// <summary>
    /// Any other operating system throws PlatformNotSupportedException, which reaches the capture
    /// and verify paths that call this.
    /// </summary>
    private static ClipboardNativePlatform CurrentClipboardPlatform() =>
        OperatingSystem.IsWindows() ? ClipboardNativePlatform.Windows
        : OperatingSystem.IsMacOS() ? ClipboardNativePlatform.MacOs
        : OperatingSystem.IsLinux() ? ClipboardNativePlatform.Linux
        : throw new PlatformNotSupportedException(
            "Rich clipboard is supported on Windows, macOS, and Linux.");

    /// <summary>
    /// macOS reads plain text under its UTI name; the other platforms use ContentTypeText.
    /// </summary>
    private static string PlainTextFormat(ClipboardNativePlatform platform) =>
        platform == ClipboardNativePlatform.MacOs
            ? "public.utf8-plain-text"
            : ContentTypeText;

    private static string RichTextFormat(ClipboardNativePlatform platform) => platform switch
    {
        ClipboardNativePlatform.Windows => "HTML Format",
        ClipboardNativePlatform.MacOs => "public.html",
        ClipboardNativePlatform.Linux => "text/html",
        _ => throw new PlatformNotSupportedException(),
    };

    /// <summary>
    /// Accepts both plain-text names whatever the current platform.
    /// </summary>
    private static bool IsPlainTextFormat(string format) =>
        string.Equals(format, ContentTypeText, StringComparison.Ordinal)
        || string.Equals(format, "public.utf8-plain-text", StringComparison.Ordinal);
}
