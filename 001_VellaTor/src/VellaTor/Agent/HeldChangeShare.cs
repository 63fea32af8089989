namespace VellaTor.Agent;

/// <summary>Turns a held local change back into an ordinary change the next scan uploads.</summary>
internal static class HeldChangeShare
{
    /// <summary>
    /// The returned callback forgets the path's cached hash, so the scan hashes the file again and
    /// uploads it when it differs from the synced version. False when the path has no local state.
    /// </summary>
    internal static Func<bool> MakeUploadEligible(string relativePath, LocalStateStore stateStore, Action<string> forgetKnownHash)
        => () =>
        {
            if (stateStore.Get(relativePath) is null) return false;
            forgetKnownHash(relativePath);
            return true;
        };
}
