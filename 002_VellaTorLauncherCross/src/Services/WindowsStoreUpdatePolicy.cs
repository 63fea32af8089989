namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Whether a Microsoft Store update is offered next to (or instead of) the direct one. Only
/// Windows copies get it, and only for a Store version newer than the running one; the Store is
/// preferred when its version is at least the direct latest.
/// </summary>
internal static class WindowsStoreUpdatePolicy
{
    internal sealed record Decision(bool OfferStore, string? StoreVersion, bool PreferStore);

    internal static Decision Evaluate(string platformRid, string currentVersion, string? latestVersion, string? storeVersion)
    {
        if (!platformRid.StartsWith("win-", StringComparison.OrdinalIgnoreCase)
            || !Version.TryParse(storeVersion?.Trim(), out var store)
            || !Version.TryParse(currentVersion, out var current)
            || store <= current)
            return new Decision(false, null, false);
        var preferStore = !Version.TryParse(latestVersion?.Trim(), out var latest) || store >= latest;
        return new Decision(true, storeVersion!.Trim(), preferStore);
    }
}
