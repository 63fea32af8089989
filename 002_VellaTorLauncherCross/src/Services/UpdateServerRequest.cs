namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A change to one saved relay (index in the saved list): its address, label and API base, and the
/// history cursors to store. A null cursor leaves the stored one; an empty one clears it.
/// </summary>
public sealed record UpdateServerRequest(
    int ServerIndex,
    string BaseUrl,
    string? Label,
    string ApiBaseUrl,
    string? BatchHistoryCursor = null,
    string? ContactBatchHistoryCursor = null);
