using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Wire shape returned by a device grant mutation.</summary>
internal sealed record ContactClipboardDeviceGrantMutationDto(
    string Status,
    string JoinRequestId,
    string TargetDeviceId,
    ulong GrantEpoch,
    string KeySetHash);

/// <summary>Wire shape returned for the state of a device grant.</summary>
internal sealed record ContactClipboardDeviceGrantStateDto(string State);

/// <summary>One staged device target awaiting a grant.</summary>
internal sealed record ContactClipboardPendingDeviceTargetDto(
    string DeviceId,
    string E2ePublicKey);

/// <summary>A revision- and epoch-pinned set of staged device grant targets.</summary>
internal sealed record ContactClipboardPendingDeviceGrantsDto(
    long DirectoryRevision,
    long GrantEpoch,
    string KeySetHash,
    IReadOnlyList<ContactClipboardPendingDeviceTargetDto> Devices);

/// <summary>Wire shape returned by an automatic device grant mutation.</summary>
internal sealed record ContactClipboardAutoDeviceGrantsMutationDto(int Saved);
