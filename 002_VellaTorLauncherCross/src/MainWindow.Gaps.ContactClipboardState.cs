using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Contact clipboard refresh and receive bookkeeping.
public partial class MainWindow
{
    // One notice per malformed shape and direction until a clean page clears the set.
    private readonly DiagNoticeSet _contactClipboardIncomingMalformedNotices = new();
    private readonly DiagNoticeSet _contactClipboardSentMalformedNotices = new();

    // One contact clipboard refresh pass at a time.
    private readonly SemaphoreSlim _contactClipboardRefreshGate = new(1, 1);
    private bool _contactClipboardRefreshInFlight;
    private long _contactClipboardRefreshEpoch;

    // Incoming offer ids already shown, and ids whose replacement a confirm protects.
    private readonly HashSet<string> _contactClipboardSeenOffers = new(StringComparer.Ordinal);
    private readonly HashSet<string> _contactClipboardProtectedReplacements = new(StringComparer.Ordinal);

    // Payload digests a recipient-row confirm already wrote; one mark suppresses one write.
    private readonly HashSet<string> _contactClipboardSuppressWrite = new(StringComparer.OrdinalIgnoreCase);

    // Received contact clipboard payloads are written to the local clipboard unless turned off.
    private bool _contactClipboardAutoWrite = true;

    private AuthTokenService _authTokenService => _auth;
}
