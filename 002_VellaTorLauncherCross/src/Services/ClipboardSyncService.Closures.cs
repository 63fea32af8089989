using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>One automatic receive run: the service and the run generation it was admitted under.</summary>
    private sealed class AutomaticRunClosure
    {
        public ClipboardSyncService syncService = null!;
        public long generation;
    }

    /// <summary>
    /// One remote event being applied in an automatic run: the event, the clipboard and relay it is
    /// applied through, the local observation it is compared with, and the delegates handed to the apply.
    /// </summary>
    private sealed class AutomaticEventClosure
    {
        public AutomaticRunClosure automaticRun = null!;
        public IClipboard clipboard = null!;
        public HttpClient client = null!;
        public string serverUrl = string.Empty;
        public ClipboardEventPayload payload = null!;
        public ClipboardObservation? applyObservation;
        public bool hasNewerLocalPublication;
        public string remoteContentType = string.Empty;
        public string remoteHash = string.Empty;
        /// <summary>The local snapshot a pending publish is built from.</summary>
        public LocalClipboardSnapshot local = null!;
        /// <summary>The decoded rich bundle of a rich event.</summary>
        public ClipboardBundle richBundle = null!;
        public Func<string, ClipboardPublishBody>? publishBodyFactory;
        public Func<Task>? richWriter;
        public Func<Task<bool>>? richAppliedCheck;
        public Func<Task<bool>>? richStillAppliedCheck;
        public Func<Task<LocalClipboardSnapshot?>>? plainFallbackReader;
        public Func<LocalClipboardSnapshot, bool>? imageNewerLocalCheck;

        internal ClipboardPublishBody BuildPublishBody(string clientEventId) => automaticRun.syncService.BuildClipboardPublishBody(local, clientEventId);

        internal Task WriteRichBundle() => automaticRun.syncService.WriteRichClipboardAsync(clipboard, richBundle, CancellationToken.None);

        internal Task<bool> VerifyRichApplied() => automaticRun.syncService.VerifyAppliedRichClipboardAsync(clipboard, richBundle);

        internal Task<bool> VerifyRichStillApplied() => automaticRun.syncService.VerifyAppliedRichClipboardAsync(clipboard, richBundle);

        /// <summary>The plain apply compares against the plain-fallback read of the clipboard.</summary>
        internal Task<LocalClipboardSnapshot?> ReadPlainFallback() => automaticRun.syncService.TryReadLocalPlainFallbackClipboardAsync(clipboard);
    }

    /// <summary>A local publish in an automatic run: its snapshot key and the event being applied.</summary>
    private sealed class LocalPublishClosure
    {
        public string localPublishKey = string.Empty;
        public AutomaticEventClosure publishEvent = null!;
    }

    private sealed class LocalPublishWrapperClosure
    {
        public LocalPublishClosure localPublish = null!;
    }

    private sealed class LocalPublishOuterClosure
    {
        public LocalPublishWrapperClosure publishWrapper = null!;
    }
}
