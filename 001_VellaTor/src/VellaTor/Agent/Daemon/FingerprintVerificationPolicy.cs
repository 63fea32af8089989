namespace VellaTor.Agent;

/// <summary>
/// A verification pass re-hashes each cheaply matching file once per epoch: a row last deep-verified
/// in another epoch is due.
/// </summary>
internal static class FingerprintVerificationPolicy
{
    public static bool IsDue(LocalStateEntry? state, int verificationEpoch)
        => state?.LastSyncedHash is not null && state.DeepVerifiedEpoch != verificationEpoch;
}
