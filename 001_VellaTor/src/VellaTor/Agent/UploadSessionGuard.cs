/*
 * Answers two case-insensitive questions about upload sessions: whether a reported state allows
 * reuse, and whether a response rejected the request because the session was not open.
 */
using System.Net;

namespace VellaTor.Agent;

internal static class UploadSessionGuard
{
    /// <summary>
    /// Only "open" and "completed" count; null or any other state gives false.
    /// </summary>
    public static bool IsReusable(string? state) =>
        string.Equals(state, "open", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(state, "completed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both must hold: a 409 Conflict status and a "session_not_open" body status.
    /// </summary>
    public static bool IsSessionNotOpenRejection(HttpStatusCode statusCode, string? bodyStatus) =>
        statusCode == HttpStatusCode.Conflict &&
        string.Equals(bodyStatus, "session_not_open", StringComparison.OrdinalIgnoreCase);
}
