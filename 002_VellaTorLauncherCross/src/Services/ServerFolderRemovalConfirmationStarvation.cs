using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>A request to confirm a server folder removal, scoped to the account generation it was made in.</summary>
public sealed class PendingFolderRemovalRequest(string folderId, long accountGeneration)
{
    public string FolderId { get; } = folderId;

    public long AccountGeneration { get; } = accountGeneration;

    /// <summary>The server did not answer the confirmation in time.</summary>
    public bool ConfirmationStarved { get; set; }

    public bool Rejected { get; private set; }

    /// <summary>The request can still resume its generation's removal.</summary>
    public bool HasResumableGeneration => !Rejected;

    public void Reject()
    {
        Rejected = true;
        ConfirmationStarved = false;
    }
}

/// <summary>
/// Bounds how often a starved removal confirmation is retried in one account generation; once a
/// refresh outcome stands as proof, the open requests are rejected and spend the budget.
/// </summary>
public sealed class ServerFolderRemovalConfirmationStarvation
{
    public const int ConfirmationsPerGeneration = 3;

    private static readonly ConcurrentDictionary<long, int> Spent = new();

    public static bool HasGenerationBudgetRemaining(long accountGeneration) =>
        Spent.GetValueOrDefault(accountGeneration) < ConfirmationsPerGeneration;

    /// <summary>The last refresh outcome taken as proof, null before any.</summary>
    public RefreshFreezeProjectionOutcome? LastProof { get; private set; }

    public void RecordRefreshOutcomeAsProof(RefreshFreezeProjectionOutcome outcome) => LastProof = outcome;

    public void RejectConfirmationRequestsFrom(IEnumerable<PendingFolderRemovalRequest> requests)
    {
        foreach (var request in requests.Where(request => !request.Rejected))
        {
            request.Reject();
            Spent.AddOrUpdate(request.AccountGeneration, 1, (_, spent) => spent + 1);
        }
    }
}
