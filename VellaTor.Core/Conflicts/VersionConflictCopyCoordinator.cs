namespace VellaTor.Core.Conflicts;

/// <summary>
/// Runs validate → write → retire for a lost version race as one step, so two handlers of the
/// same pending upload cannot both write a conflict copy: the second sees it retired.
/// </summary>
public static class VersionConflictCopyCoordinator
{
    private static readonly object Gate = new();

    /// <returns>False when <paramref name="validate"/> says the work is no longer pending; nothing is written then.</returns>
    /// <remarks>An exception from <paramref name="write"/> propagates and leaves the entry unretired.</remarks>
    public static bool TryHandle(Func<bool> validate, Action write, Action retire)
    {
        lock (Gate)
        {
            if (!validate())
                return false;
            write();
            retire();
            return true;
        }
    }
}
