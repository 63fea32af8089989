namespace VellaTor.Agent;

/// <summary>
/// One sample of the folder's mutation authorization: the authorization epoch it was taken under
/// and whether local mutations may be published in it. Two samples agree only when both the epoch
/// and the verdict match.
/// </summary>
internal sealed record LocalMutationAuthorizationObservation(int Epoch, bool Authorized);

/// <summary>
/// An authorization observation held for the span of one mutation. Disposing it runs the release
/// callback exactly once (for unauthorized observations it lowers the outstanding count).
/// </summary>
internal sealed class MutationAuthorizationLease : IDisposable
{
    private Action? _release;

    public MutationAuthorizationLease(LocalMutationAuthorizationObservation observation, Action? release)
    {
        Observation = observation;
        _release = release;
    }

    public LocalMutationAuthorizationObservation Observation { get; }

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
