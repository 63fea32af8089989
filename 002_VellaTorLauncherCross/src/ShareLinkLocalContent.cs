namespace VellaTor.Launcher.Cross;

/// <summary>What this device knows of a share link's content: its URL, the file it was made from, the name and plain size.</summary>
public sealed record ShareLinkLocalContent(string? Url, string? SourcePath, string? OriginalFileName, long? PlainSizeBytes);
