namespace VellaTor.Launcher.Cross;

/// <summary>A minted device link as the relay answers it: the link, its short code and when both expire.</summary>
public sealed record DeviceLinkValue(string AuthId, string AuthUrl, string Code, DateTimeOffset ExpiresAtUtc);
