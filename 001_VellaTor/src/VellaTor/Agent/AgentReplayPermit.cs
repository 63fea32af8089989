namespace VellaTor.Agent;

/// <summary>
/// Gate for replaying a request. A request may carry a callback under
/// <see cref="Key"/> that claims a permit before the replay is started;
/// when the callback yields no permit the replay is not started.
/// Requests without a callback are sent as usual.
/// </summary>
internal static class AgentReplayPermit
{
    internal static readonly HttpRequestOptionsKey<Func<IDisposable>> Key =
        new("VellaTor.Agent.ReplayPermit");

    internal static Task<HttpResponseMessage>? TryStart(
        HttpRequestMessage source,
        Func<Task<HttpResponseMessage>> send)
    {
        // Requests with no callback, or a null one, are sent unconditionally.
        if (!source.Options.TryGetValue(Key, out var acquire) || acquire is null)
            return send();

        var permit = acquire();
        // A null result means the replay was not started.
        return permit is null ? null : SendHolding(permit, send);
    }

    private static async Task<HttpResponseMessage> SendHolding(
        IDisposable permit,
        Func<Task<HttpResponseMessage>> send)
    {
        using (permit)
            return await send().ConfigureAwait(false);
    }
}
