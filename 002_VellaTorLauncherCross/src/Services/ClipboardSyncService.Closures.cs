using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>One automatic receive run: the service and the run generation it was admitted under.</summary>
    private sealed class bwv
    {
        public ClipboardSyncService vzb = null!;
        public long generation;
    }

    /// <summary>
    /// One remote event being applied in an automatic run: the event, the clipboard and relay it is
    /// applied through, the local observation it is compared with, and the delegates handed to the apply.
    /// </summary>
    private sealed class bwx
    {
        public bwv vzd = null!;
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
        public Func<string, ClipboardPublishBody>? vze;
        public Func<Task>? vzf;
        public Func<Task<bool>>? vzg;
        public Func<Task<bool>>? vzh;
        public Func<Task<LocalClipboardSnapshot?>>? vzi;
        public Func<LocalClipboardSnapshot, bool>? vzj;

        internal ClipboardPublishBody vzv(string clientEventId) => vzd.vzb.BuildClipboardPublishBody(local, clientEventId);

        internal Task wah() => vzd.vzb.WriteRichClipboardAsync(clipboard, richBundle, CancellationToken.None);

        internal Task<bool> wai() => vzd.vzb.VerifyAppliedRichClipboardAsync(clipboard, richBundle);

        internal Task<bool> waj() => vzd.vzb.VerifyAppliedRichClipboardAsync(clipboard, richBundle);

        /// <summary>The plain apply compares against the plain-fallback read of the clipboard.</summary>
        internal Task<LocalClipboardSnapshot?> wam() => vzd.vzb.TryReadLocalPlainFallbackClipboardAsync(clipboard);
    }

    /// <summary>A local publish in an automatic run: its snapshot key and the event being applied.</summary>
    private sealed class bwz
    {
        public string localPublishKey = string.Empty;
        public bwx wbg = null!;
    }

    private sealed class bxa
    {
        public bwz wbi = null!;
    }

    private sealed class bxb
    {
        public bxa wbl = null!;
    }
}
