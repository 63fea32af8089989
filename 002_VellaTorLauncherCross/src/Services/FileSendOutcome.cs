using System.Net;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Why a single-file send ended without reaching the relay's verdict (None when it did).</summary>
internal enum FileSendFailureKind
{
    None,
    InvalidTarget,
    InvalidRequest,
    AlreadyRunning,
    Cancelled,
    LifecycleEnded,
}

/// <summary>
/// How one single-file send ended: the request it carried, the relay's status and body, or the
/// local reason it never got there (no session, a refused admission, a failure kind).
/// </summary>
internal sealed record FileSendOutcome(FileSendRequest Request)
{
    public FileSendFailureKind FailureKind { get; init; }
    public HttpStatusCode Status { get; init; }
    public string? ErrorBody { get; init; }
    public string? SuccessJson { get; init; }
    public bool NoSession { get; init; }

    /// <summary>The relay's daily allowance refused the send before any upload.</summary>
    public TransferAdmissionFailure? AdmissionFailure { get; init; }

    /// <summary>Refused on this device (the remembered daily limit) without asking the relay.</summary>
    public bool RefusedLocally { get; init; }

    public bool Ok => FailureKind == FileSendFailureKind.None && !NoSession && AdmissionFailure is null
        && !RefusedLocally && (int)Status is >= 200 and < 300;
}
