using System.Net.Http.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>A folder being created: the id it will have on the relay and its already stored key.</summary>
internal sealed record FreshFolderOperation(string FolderId, FolderKey Key);

/// <summary>Creates a new folder on the relay (POST /folders) once its key is in the local store.</summary>
internal static class FreshFolderCreation
{
    /// <summary>
    /// The created folder, or null when the operation stopped: no longer current, the relay refused
    /// (its status goes to <paramref name="onRelayStatus"/>), or the folder key does not read back.
    /// </summary>
    public static async Task<FolderListItem?> CreateAsync(
        HttpClient http,
        FolderKeyStore keyStore,
        string owner,
        string serverUrl,
        string requestId,
        string displayName,
        Func<FreshFolderOperation> beginOperation,
        Func<bool> isCurrent,
        Action<string> log,
        CancellationToken cancellationToken,
        Action<int> onRelayStatus)
    {
        if (!isCurrent()) return null;
        var operation = beginOperation();
        if (!isCurrent()) return null;
        using var response = await http.PostAsJsonAsync(
            RelayEndpointResolver.ResolveApiBaseUrl(serverUrl) + "/folders",
            new { id = operation.FolderId, name = displayName },
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            onRelayStatus((int)response.StatusCode);
            log($"Folder creation refused by the relay ({(int)response.StatusCode}).");
            return null;
        }
        var created = await response.Content.ReadFromJsonAsync<FolderListItem>(cancellationToken).ConfigureAwait(false);
        if (created is null || created.FolderId != operation.FolderId || created.UserId != owner)
        {
            log("Folder creation answer does not name the requested folder.");
            return null;
        }
        var stored = keyStore.ReadFolderKey(created.FolderId);
        if (stored.State != SecureStoreState.Found
            || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(stored.Value!.AsSpan(), operation.Key.AsSpan()))
        {
            log($"Folder {created.FolderId} was created, but its key did not read back.");
            return null;
        }
        log($"Created folder {created.FolderId} ({requestId}).");
        return isCurrent() ? created : null;
    }
}
