using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What one contact batch poll or receive runs under: the owner context, the relay clients, the
/// received folder and the checks that keep late work from touching another account's files.
/// </summary>
internal sealed class ContactBatchReceiveSession(
    TransferOperationContext context,
    ManualContactBatchE2eClient client,
    ManualTransferControl control,
    string receivedFolder,
    Func<string, CancellationToken, Task> fetchSecurityEvidence,
    Func<bool> lifecycleRelevant,
    Func<string, string?> senderLabel)
{
    public TransferOperationContext Context { get; } = context;

    public ManualContactBatchE2eClient Client { get; } = client;

    public ManualTransferControl Control { get; } = control;

    public string ReceivedFolder { get; } = receivedFolder;

    /// <summary>False once the account session this session was captured for is no longer current.</summary>
    public Task<bool> Current(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try { Client.CheckCurrent(ct); }
        catch (ManualTransferE2eException) { return Task.FromResult(false); }
        return Task.FromResult(lifecycleRelevant());
    }

    /// <summary>
    /// Checked before received files are written: the sender's security evidence is refreshed first,
    /// then the session must still be current.
    /// </summary>
    public async Task<bool> Mutate(string senderParticipant, CancellationToken ct)
    {
        await fetchSecurityEvidence(senderParticipant, ct);
        return await Current(ct);
    }

    public string? SenderLabel(string participantId) => senderLabel(participantId);
}
