using System;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Central hand-off of profile invite links to the already running instance.
/// </summary>
/// <remarks>
/// The second launch can exit immediately after forwarding the invite over IPC. That
/// makes the result an explicit decision at the call site. A failed forward is captured
/// and produces a visible recovery instead of being silently lost.
/// </remarks>
internal static class ProfileDeepLinkForwarder
{
    internal const string FailureFingerprint = "launcher-invite-forward-failed";

    internal static bool TryForward(
        string inviteUrl,
        string? resolvedMutexName,
        Func<string, string?, bool> forward,
        Action showFailure,
        Action<string> captureFailure)
    {
        bool forwarded;
        try
        {
            // A throwing forward counts as a failed forward, so the capture and the visible
            // recovery still run.
            forwarded = forward(inviteUrl, resolvedMutexName);
        }
        catch
        {
            forwarded = false;
        }

        if (forwarded)
            return true;

        // Every failure is captured under one fingerprint before the user sees the recovery UI.
        captureFailure(FailureFingerprint);
        showFailure();
        return false;
    }
}
