namespace VellaTor.Core.Trash;

/// <summary>Why a file's bytes were moved into the local trash. Persisted by name in the trash index.</summary>
public enum TrashReason
{
    LocalDelete,
    RemoteDelete,
    RemoteDeleteLocalDivergence,
    RemoteRename,
    RemoteOverwriteConflict,
    RemoteReplace,
    RestoreReplacedExisting,
    TreeReplace,
    ConflictLoser,
}
