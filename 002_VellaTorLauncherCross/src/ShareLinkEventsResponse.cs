namespace VellaTor.Launcher.Cross;

/// <summary>The relay's timeline of one share link, newest first.</summary>
internal sealed record ShareLinkEventsResponse(IReadOnlyList<ShareLinkEventDto> Events);

internal sealed record ShareLinkEventDto(
    string EventType,
    DateTimeOffset CreatedAtUtc,
    string? ClientIp = null,
    string? MetadataJson = null);
