namespace VellaTor.Launcher.Cross.Services;

/// <summary>One own-key secret read from its source store, with the digest of its source.</summary>
internal sealed record MacOwnKeyCapturedItem(string Service, string Name, string Value, string SourceDigest);

/// <summary>The own keys captured at one moment, ordered by service then name, and the digest over them.</summary>
internal sealed class MacOwnKeyCapturedSnapshot(IReadOnlyList<MacOwnKeyCapturedItem> items, string snapshotDigest)
{
    public IReadOnlyList<MacOwnKeyCapturedItem> Items { get; } = items;
    public string SnapshotDigest { get; } = snapshotDigest;
}
