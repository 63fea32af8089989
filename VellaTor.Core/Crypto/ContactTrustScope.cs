namespace VellaTor.Core.Crypto;

/// <summary>The two participants a contact's trust material is bound to: this account and the contact.</summary>
public sealed record ContactTrustScope(Guid LocalParticipantId, Guid RemoteParticipantId);
