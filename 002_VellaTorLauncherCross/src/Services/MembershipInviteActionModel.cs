/*
 * Works out which localized messages and seat warnings to show when invites are created or
 * accepted, using folder access lists, billing owners and plan state. It also coordinates
 * cancellable actions per transfer. PerTransferActionGate keeps one shared cancellation gate per
 * transfer id and hands out leases stamped with the current epoch. CancelAll and Dispose raise the
 * epoch, so every earlier lease stops counting as current. Disposing a lease calls Release, which
 * drops that transfer's entry once its gate is idle.
 */
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

internal static class PendingMembershipActivationPolicy
{
    // The caller bills the folder when they are its owner. A row without a known owner is treated
    // as billed by the caller.
    internal static bool CallerBillsFolder(
        IReadOnlyList<FolderAccessItem> folders,
        string folderId,
        string? selfUserId)
    {
        // Folder ids are matched ordinally, and with duplicate ids the first row wins. A folder
        // that is not in the list also counts as billed by the caller.
        FolderAccessItem? folder = folders.FirstOrDefault(f => string.Equals(
            f.FolderId, folderId, StringComparison.Ordinal));
        if (folder is null || string.IsNullOrWhiteSpace(folder.OwnerUserId))
        {
            return true;
        }

        // When the owner is known but selfUserId is blank, the result is false, because a blank
        // caller never matches an owner.
        return !string.IsNullOrWhiteSpace(selfUserId)
            && string.Equals(folder.OwnerUserId, selfUserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// True only when a folder flagged IsOwner, whose owner equals billingOwnerUserId, grants
    /// userId an Active membership that is not the folder-owner entry. A blank billingOwnerUserId
    /// always gives false.
    /// </summary>
    internal static bool HoldsSeat(
        IReadOnlyList<FolderAccessItem> folders,
        string userId,
        string? billingOwnerUserId)
        => !string.IsNullOrWhiteSpace(billingOwnerUserId)
            && folders
                .Where(folder => folder.IsOwner
                    && string.Equals(folder.OwnerUserId, billingOwnerUserId, StringComparison.Ordinal))
                .Any(folder => folder.GrantedPeople.Any(person => !person.IsFolderOwner
                    && person.State == MembershipState.Active
                    && string.Equals(person.ContactUserId, userId, StringComparison.Ordinal)));

    /// <summary>
    /// A destination is needed when there is no staging record or its LocalPath is blank.
    /// </summary>
    internal static bool NeedsDestination(PendingFolderStagingRecord? staging)
        => staging is null || string.IsNullOrWhiteSpace(staging.LocalPath);

    internal static string IncompleteActivationMessageKey(bool acceptedAtRelay)
        => acceptedAtRelay ? "Main_JoinedPendingAccept" : "Main_FolderActivationIncomplete";

    /// <summary>
    /// Only these three reasons have a dedicated message. Any other reason returns null.
    /// </summary>
    internal static string? AcceptFailureMessageKey(InviteFailureReason reason)
        => reason switch
        {
            InviteFailureReason.InviteExpired => "Main_MembershipInvitationExpired",
            InviteFailureReason.FolderNotFound => "Main_InviteNotFound",
            InviteFailureReason.OwnerOutOfSeats => "Main_MembershipOwnerSeatsFull",
            _ => null
        };

    /// <summary>
    /// FolderNotFound has a message key but is not shown inline on the contacts page.
    /// </summary>
    internal static bool ContactsPageShowsAcceptFailureInline(InviteFailureReason reason)
        => reason is InviteFailureReason.InviteExpired or InviteFailureReason.OwnerOutOfSeats;

    internal static string? LostInlineAcceptFailureKey(bool inlinePromised, InviteFailureReason? failure)
    {
        // Example: inlinePromised true with OwnerOutOfSeats returns
        // "Main_MembershipOwnerSeatsFull". The same call with FolderNotFound, or with
        // inlinePromised false, returns null.
        if (inlinePromised && failure is { } reason && ContactsPageShowsAcceptFailureInline(reason))
        {
            return AcceptFailureMessageKey(reason);
        }

        return null;
    }

    /// <summary>
    /// A null failure never suppresses the toast.
    /// </summary>
    internal static bool SuppressesIncompleteActivationToast(InviteFailureReason? acceptFailure)
        => acceptFailure == InviteFailureReason.OwnerOutOfSeats;

    /// <summary>
    /// A null plan never produces a warning. All five conditions must hold.
    /// </summary>
    internal static bool ShouldWarnInviteNeedsSeat(PlanState? plan, bool invitationCreated, bool inviteeHoldsSeat)
        => invitationCreated
            && !inviteeHoldsSeat
            && plan is not null
            && plan.SalesLive
            && plan.IsAtCollaboratorCapacity;

    internal static string? LinkInviteToast(
        PlanState? plan,
        bool invitationLives,
        bool linkCopied,
        bool emailSent,
        bool callerBillsFolder = true)
    {
        // Link invites are checked as if the invitee holds no seat. When the caller does not bill
        // the folder, no seat warning is given, only the copy confirmation, or null if nothing was
        // copied.
        if (!callerBillsFolder || !ShouldWarnInviteNeedsSeat(plan, invitationLives, inviteeHoldsSeat: false))
        {
            return linkCopied ? Loc.T("Main_InviteLinkCopied") : null;
        }

        // plan is non-null here because ShouldWarnInviteNeedsSeat requires it. The key depends on
        // whether an email went out, and the collaborator limit fills the message.
        string seatWarning = Loc.TF(
            emailSent ? "Contacts_InviteNeedsFreeSeat" : "Contacts_InviteLinkNeedsFreeSeat",
            plan!.Limits.ActiveCollaborators);
        // Example: copied link plus a warning gives "copied" text, a space, then the warning.
        // Without a copy, only the warning is returned.
        return linkCopied ? Loc.T("Main_InviteLinkCopied") + " " + seatWarning : seatWarning;
    }
}

internal sealed class PerTransferActionGate : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal keys; concurrent Begin calls for the same id share one per-transfer gate.
    /// </summary>
    private readonly Dictionary<string, TransferActionCancellationGate> _byTransfer = new(StringComparer.Ordinal);
    /// <summary>
    /// Each lease captures this at Begin; raising it makes older leases fail IsCurrent.
    /// </summary>
    private long _epoch;
    private bool _disposed;

    public PerTransferActionLease Begin(string transferId, TransferOperationContext owner)
    {
        ArgumentNullException.ThrowIfNull(transferId);

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_byTransfer.TryGetValue(transferId, out var perTransfer))
            {
                _byTransfer[transferId] = perTransfer = new TransferActionCancellationGate();
            }

            // The inner lease is started under _gate, so Release cannot remove this entry between
            // lookup and Begin.
            return new PerTransferActionLease(this, transferId, _epoch, perTransfer, perTransfer.Begin(owner));
        }
    }

    public bool IsCurrent(PerTransferActionLease lease, TransferOperationContext current)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_gate)
        {
            // A lease is stale if the gate is disposed, the epoch moved, or the entry was removed
            // or recreated. A recreated entry is a different instance, so ReferenceEquals fails.
            if (_disposed ||
                _epoch != lease.Epoch ||
                !_byTransfer.TryGetValue(lease.TransferId, out var perTransfer) ||
                !ReferenceEquals(perTransfer, lease.PerTransfer))
            {
                return false;
            }
        }

        // The inner check runs outside _gate and decides currency for the owner context.
        return lease.PerTransfer.IsCurrent(lease.Inner, current);
    }

    public void CancelAll()
    {
        TransferActionCancellationGate[] gates;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _epoch++;
            // Gates are snapshotted under the lock and cancelled after it is released. CancelAll
            // keeps the entries.
            gates = _byTransfer.Values.ToArray();
        }

        foreach (TransferActionCancellationGate gate in gates)
        {
            gate.CancelForContextChange();
        }
    }

    // Number of per-transfer entries still tracked; an entry is removed once it is idle.
    internal int TrackedTransferCount
    {
        get
        {
            lock (_gate)
            {
                return _byTransfer.Count;
            }
        }
    }

    internal void Release(PerTransferActionLease lease)
    {
        // The inner lease is disposed first so IsIdle reflects this release. The entry is removed
        // only if it is still the same instance the lease came from.
        lease.Inner.Dispose();
        lock (_gate)
        {
            if (_byTransfer.TryGetValue(lease.TransferId, out TransferActionCancellationGate? gate) &&
                ReferenceEquals(gate, lease.PerTransfer) &&
                gate.IsIdle)
            {
                _byTransfer.Remove(lease.TransferId);
                gate.Dispose();
            }
        }
    }

    public void Dispose()
    {
        TransferActionCancellationGate[] gates;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // After this, Begin throws ObjectDisposedException, and Release finds no entry to
            // remove.
            _disposed = true;
            _epoch++;
            gates = _byTransfer.Values.ToArray();
            _byTransfer.Clear();
        }

        foreach (TransferActionCancellationGate gate in gates)
        {
            gate.Dispose();
        }
    }
}

internal sealed class PerTransferActionLease : IDisposable
{
    private readonly PerTransferActionGate _owner;
    private int _disposed;

    internal PerTransferActionLease(
        PerTransferActionGate owner,
        string transferId,
        long epoch,
        TransferActionCancellationGate perTransfer,
        TransferActionCancellationLease inner)
    {
        _owner = owner;
        TransferId = transferId;
        Epoch = epoch;
        PerTransfer = perTransfer;
        Inner = inner;
    }

    internal string TransferId { get; }
    internal long Epoch { get; }
    internal TransferActionCancellationGate PerTransfer { get; }
    internal TransferActionCancellationLease Inner { get; }

    public CancellationToken Token => Inner.Token;

    public void Dispose()
    {
        // Release runs at most once, even if Dispose is called twice or concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _owner.Release(this);
    }
}
