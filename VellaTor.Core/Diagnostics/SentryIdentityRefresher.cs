using VellaTor.Core.Sync;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Keeps the telemetry scope's identity in step with the agent's session: the account id (never
/// its e-mail), whether a session was established, and the user kind, which is fixed at agent boot
/// so one process never reports under two kinds.
/// </summary>
public static class SentryIdentityRefresher
{
    private static int _userKindSet;

    public static void ApplyMeResult(MeResult me) =>
        SentrySdk.ConfigureScope(scope =>
        {
            scope.User = new SentryUser { Id = me.UserId };
            if (!string.IsNullOrWhiteSpace(me.Plan)) scope.SetTag("plan", me.Plan);
        });

    public static void ApplySessionResult(bool sessionSucceeded, bool auxiliaryPairingSeeded, string userKind)
    {
        var setKind = Interlocked.Exchange(ref _userKindSet, 1) == 0;
        SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("session", sessionSucceeded ? "established" : "none");
            scope.SetTag("pairing_seeded", auxiliaryPairingSeeded ? "true" : "false");
            if (setKind) scope.SetTag("user_kind", string.IsNullOrWhiteSpace(userKind) ? "unknown" : userKind);
        });
    }

    /// <summary>Notes a failed identity refresh by exception type only (its message may carry account data).</summary>
    public static void NoteRefreshFailure(string errorType) =>
        Telemetry.AddBreadcrumb("identity refresh failed: " + errorType, "identity", BreadcrumbLevel.Warning);
}
