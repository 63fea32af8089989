namespace VellaTor.Launcher.Cross;

public sealed partial class TransferViewModel
{
    // The relay manifest revision a batch history row was built from; null when none was given.
    // A stored row is replaced by a history row of the same identity with a higher revision.
    public long? BatchManifestRevision { get; set; }
}
