namespace VellaTor.Core.Trash;

/// <summary>The author scopes a trash entry may carry; anything else reads as "unknown".</summary>
public static class TrashAuthorScopes
{
    public const string Self = "self";
    public const string Account = "account";
    public const string Contact = "contact";
    public const string Unknown = "unknown";

    public static string NormalizeAuthor(string? scope) => scope?.Trim().ToLowerInvariant() switch
    {
        Self => Self,
        Account => Account,
        Contact => Contact,
        _ => Unknown,
    };
}
