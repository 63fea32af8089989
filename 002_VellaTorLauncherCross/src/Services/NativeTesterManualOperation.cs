using System.Buffers;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Minimal closed-world evidence for exactly one UI/core-created
/// sender-to-active-receiver transfer. The schema omits sender, source-device,
/// and observation fields.
/// </summary>
internal sealed record NativeTesterManualOperation(
    string ClientTransferId,
    string FileName,
    string SourceSha256,
    long SourceSizeBytes,
    string TargetKind,
    string RecipientUserId,
    string ReceiverDeviceId);
