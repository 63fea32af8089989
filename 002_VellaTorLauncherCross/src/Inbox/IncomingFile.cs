namespace VellaTor.Launcher.Cross.Inbox;

/// <summary>
/// One inbox entry: a file or collection behind a relay code, with its local copy and when the
/// relay drops it. An entry with a share link is one this device published.
/// </summary>
internal sealed class IncomingFile(
    string alias,
    string relayCode,
    string fileName,
    string localPath,
    long expiresAtUnixSeconds,
    string receiverVerificationHash,
    string shareLink = "",
    string itemKind = "file",
    long sizeBytes = 0,
    string collectionName = "",
    int collectionFileCount = 0,
    string releaseNotes = "")
{
    public string Alias { get; } = alias;
    public string RelayCode { get; } = relayCode;
    public string FileName { get; } = fileName;
    public string LocalPath { get; } = localPath;
    public long ExpiresAtUnixSeconds { get; } = expiresAtUnixSeconds;
    public string ReceiverVerificationHash { get; } = receiverVerificationHash;
    public string ShareLink { get; } = shareLink;
    public string ItemKind { get; } = itemKind;
    public long SizeBytes { get; } = sizeBytes;
    public string CollectionName { get; } = collectionName;
    public int CollectionFileCount { get; } = collectionFileCount;
    public string ReleaseNotes { get; } = releaseNotes;

    public bool IsExpired(DateTimeOffset now) => ExpiresAtUnixSeconds > 0 && now.ToUnixTimeSeconds() >= ExpiresAtUnixSeconds;
}
