namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Which directory a custody folder is: its device, inode and owning user, compared by value, so a
/// folder swapped in under the same path reads as a different identity.
/// </summary>
internal readonly record struct MacCustodyDirectoryIdentity(ulong Device, ulong Inode, uint Owner);
