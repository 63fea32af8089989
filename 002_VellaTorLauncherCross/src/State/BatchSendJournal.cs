using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.State;

/// <summary>Canonical persisted-send owner: relay authority + authenticated user + participant + origin device.</summary>
internal sealed record BatchSendOwner(string CanonicalRelay, string OwnerUserId, string SenderParticipantId, string SenderDeviceId)
{
    /// <summary>
    /// Gives 64 lowercase hex chars. Changing the version tag, the field order or the separator
    /// moves every owner to new namespaces.
    /// </summary>
    public string Namespace(string route) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', "vellator-desktop-batch-journal-v1", CanonicalRelay, OwnerUserId, SenderParticipantId, SenderDeviceId, route)))).ToLowerInvariant();
}

/// <summary>Facts self-contained in one batch wire request.</summary>
internal sealed record BatchSendDestination(string Kind, string Id, string DisplayName);
