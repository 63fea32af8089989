namespace VellaTor.Core;

/// <summary>Relay paths of catalog operations (relative to the server URL).</summary>
public static class RelayCatalogOperationsClient
{
    /// <summary>POST target that completes an upload session: <c>/upload-sessions/{id}/complete</c>.</summary>
    public static string UploadSessionCompletePath(string sessionId) =>
        "/upload-sessions/" + Uri.EscapeDataString(sessionId) + "/complete";
}
