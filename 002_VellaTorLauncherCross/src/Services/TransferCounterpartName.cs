namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The name shown for the other side of a transfer. A fresh account carries the minted name
/// <c>user-</c> + the first 8 lowercase hex of its id until its owner picks one; that name never
/// beats a real one.
/// </summary>
public static class TransferCounterpartName
{
    private const string PlaceholderPrefix = "user-";

    /// <summary>True for exactly <c>user-</c> followed by 8 lowercase hex digits.</summary>
    public static bool IsMintedAccountPlaceholder(string? name)
        => name is { Length: 13 } && name.StartsWith(PlaceholderPrefix, StringComparison.Ordinal)
           && name.AsSpan(PlaceholderPrefix.Length).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// First non-blank wins: the local contact nickname, the sender's own name unless it is a minted
    /// placeholder, the device name, the placeholder itself, then <paramref name="fallback"/>.
    /// </summary>
    public static string ResolveForContact(
        string? counterpartUserId,
        Func<string?, string?> lookupNickname,
        string? displayName,
        string? deviceName,
        string fallback)
    {
        var nickname = string.IsNullOrWhiteSpace(counterpartUserId) ? null : lookupNickname(counterpartUserId);
        if (!string.IsNullOrWhiteSpace(nickname)) return nickname.Trim();
        var name = displayName?.Trim();
        if (!string.IsNullOrEmpty(name) && !IsMintedAccountPlaceholder(name)) return name;
        if (!string.IsNullOrWhiteSpace(deviceName)) return deviceName.Trim();
        return string.IsNullOrEmpty(name) ? fallback : name;
    }

    /// <summary>
    /// A stored label that is still a minted placeholder is re-resolved through the contact whose
    /// account id starts with its 8 hex digits; any other label (or no match) stays as stored.
    /// </summary>
    public static string RefreshPersistedLabel(string? persistedLabel, Func<string, string?> lookupByUserIdPrefix)
    {
        var label = persistedLabel?.Trim() ?? string.Empty;
        if (!IsMintedAccountPlaceholder(label)) return label;
        var found = lookupByUserIdPrefix(label[PlaceholderPrefix.Length..]);
        return string.IsNullOrWhiteSpace(found) ? label : found;
    }
}
