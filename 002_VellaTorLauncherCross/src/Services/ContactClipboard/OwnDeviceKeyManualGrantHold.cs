using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Decides whether the confirm prompt for a join request is held back: requests declined in this process, the request
/// this device stored as its own, or any request while that store cannot be read.
/// </summary>
internal sealed class OwnDeviceKeyManualGrantHold(Func<string> directory)
{
    private readonly Func<string> _directory = directory;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _declined = new();

    public void NoteDeclined(string joinRequestId)
    {
        // Ids that are not GUIDs are ignored. Declines live only in memory and are lost on
        // restart.
        if (Guid.TryParse(joinRequestId, out Guid id)) _declined[id] = 0;
    }

    public void ForgetDeclined(string joinRequestId)
    {
        if (Guid.TryParse(joinRequestId, out Guid id)) _declined.TryRemove(id, out _);
    }

    public bool IsHeld(Guid joinRequestId)
    {
        if (_declined.ContainsKey(joinRequestId)) return true;
        string directory = _directory();
        // With no store directory, only in-process declines hold a prompt.
        if (directory is null) return false;
        // An unreadable store holds every request, because this device's own request cannot be
        // ruled out.
        if (!OwnDeviceKeyRequestRecord.TryLoad(directory, out OwnDeviceKeyRequestRecord record))
            return true;
        // A missing file gives a null record, so nothing is held.
        return Guid.TryParse(record?.JoinRequestId, out Guid stored) && stored == joinRequestId;
    }

    public static OwnDeviceKeyManualGrantHold Default { get; } = new(
        LauncherRuntimeOptions.TryGetContactSecurityRoot);
}
