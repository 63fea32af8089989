/*
 * Rename seams: read a path's identity, send a rename intent asynchronously for a reply, and a
 * barrier tracking pending observations it can drain.
 */
namespace VellaTor.Agent;
internal enum RenameHintOutcome
{
    Accepted,
    Retry,
    Refused,
    Unsupported,
    Ambiguous,
}
internal interface IRenameFileIdentityProvider
{
    string Read(string fullPath, bool directory = false);
}
internal interface IRenameHintSender
{
    Task<RenameHintReply> SendAsync(
        RenameIntent intent,
        CancellationToken cancellationToken);
}
internal interface IRenameObservationBarrier
{
    bool HasPending { get; }
    Task DrainAsync(CancellationToken token = default);
    Task<T> StartIfDrained<T>(Func<Task<T>> start);
}
