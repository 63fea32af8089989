namespace VellaTor.Agent;

/// <summary>The root and parent identities a rooted inbound mutation is
/// bound to.</summary>
internal readonly record struct RootedPathIdentity(string RootIdentity, string ParentIdentity);

/// <summary>The outcome of a rooted commit: the candidate's hash, the path
/// that preserves the prior file, and, when present, the identity that owns
/// its recovery.</summary>
internal readonly record struct RootedCommitOutcome(
    string CandidateHash,
    string PreservedPath,
    RootedPathIdentity? RecoveryOwnerIdentity = null);
