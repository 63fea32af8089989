namespace VellaTor.Agent;

// A one-shot token-refresh request from a background caller; consuming it
// clears it, so the owner loop is woken once per request.
internal sealed class BackgroundAuthRefreshSignal
{
    private int _requested;

    /// <summary>
    /// Several requests before one consume collapse into a single wake.
    /// </summary>
    public void Request() => Interlocked.Exchange(ref _requested, 1);

    public bool ConsumeRequest() => Interlocked.Exchange(ref _requested, 0) == 1;
}
