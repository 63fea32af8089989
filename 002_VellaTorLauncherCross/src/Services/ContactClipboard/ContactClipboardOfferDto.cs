using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Relay wire shape of one contact clipboard offer. Ids arrive as strings; the Parsed* views give
/// <see cref="Guid.Empty"/> for an id that is not a GUID, so a malformed offer never matches a real one.
/// </summary>
internal sealed class ContactClipboardOfferDto
{
    public string OfferId { get; init; } = string.Empty;
    /// <summary>Server row revision; grows with every state change of the offer.</summary>
    public long Revision { get; init; }
    /// <summary>Revision of the offer content the apply journal is keyed by.</summary>
    public long OfferRevision { get; init; }
    /// <summary><see cref="ShareOfferDirections"/> value, seen from this device.</summary>
    public string Direction { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public string RelayDomain { get; init; } = string.Empty;
    public string SenderParticipantId { get; init; } = string.Empty;
    public string RecipientParticipantId { get; init; } = string.Empty;
    public string SenderKeySetHash { get; init; } = string.Empty;
    public string RecipientKeySetHash { get; init; } = string.Empty;
    public string EnvelopeDigest { get; init; } = string.Empty;
    public int EnvelopeVersion { get; init; }
    public ulong CreatedAtUnixMs { get; init; }
    public ulong ExpiresAtUnixMs { get; init; }
    public uint Format { get; init; }
    public uint BundleLength { get; init; }
    public uint CiphertextLength { get; init; }
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PayloadKinds { get; init; } = Array.Empty<string>();
    /// <summary>This device's claim token on the offer; null when no claim of this device holds it.</summary>
    public string? Claim { get; init; }

    public bool IsEnvelopeV2 => EnvelopeVersion >= 2;
    public Guid ParsedOfferId => Parse(OfferId);
    public Guid ParsedSenderId => Parse(SenderParticipantId);
    public Guid ParsedRecipientId => Parse(RecipientParticipantId);

    /// <summary>The other party: the sender of an incoming offer, the recipient of an outgoing one.</summary>
    public Guid ParticipantId => Direction == ShareOfferDirections.Incoming ? ParsedSenderId : ParsedRecipientId;

    private static Guid Parse(string value) => Guid.TryParse(value, out var id) ? id : Guid.Empty;
}
