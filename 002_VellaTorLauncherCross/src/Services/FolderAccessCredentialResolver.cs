namespace VellaTor.Launcher.Cross.Services;

/// <summary>The bearer for a folder's management calls.</summary>
public static class FolderAccessCredentialResolver
{
    /// <summary>
    /// The account session's token, which may act on every folder of the account; when there is
    /// none, the folder's own agent credential. Empty when neither exists.
    /// </summary>
    public static async Task<string> ResolveAsync(string folderId, Func<Task<string>> accountToken, Func<string, Task<string?>> folderToken)
    {
        var account = await accountToken().ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(account)) return account;
        return string.IsNullOrWhiteSpace(folderId) ? string.Empty : await folderToken(folderId).ConfigureAwait(true) ?? string.Empty;
    }
}
