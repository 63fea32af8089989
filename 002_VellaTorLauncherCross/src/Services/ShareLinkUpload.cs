namespace VellaTor.Launcher.Cross.Services;

/// <summary>The signed-in account a share link is created under: its user id and a fresh access token.</summary>
public sealed record ShareLinkAccountSession(string OwnerUserId, string AccessToken);

/// <summary>
/// Progress of a share-link upload in whole percent, plus a notice that the relay kept none of the
/// chunks already sent, so the upload starts over.
/// </summary>
public interface IShareLinkUploadProgress : IProgress<int>
{
    void ReportNoRetainedChunks();
}
