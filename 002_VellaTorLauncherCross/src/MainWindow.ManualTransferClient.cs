using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

// The manual-transfer client for an access token resolved during a preparation.
public partial class MainWindow
{
    /// <summary>
    /// The current session's client (built as GetManualTransferE2eClient builds it: the session's
    /// server, participant, device and keys) for <paramref name="accessToken"/>, refused when the
    /// token is not the stored session's or the account generation moved on. The envelope schema and
    /// receipt check belong to the relay connection; the client carries neither.
    /// </summary>
    private Task<ManualTransferE2eClient> ManualTransferE2eClientFromAccessTokenAsync(string accessToken,
        string envelopeSchemaVersion, CancellationToken ct, Func<ManualTransferE2eClient, bool> receiptReportable, long generation)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new ManualTransferE2eException("manual_e2e_sign_in_required");
        if (!_accountGeneration.IsCurrent(generation) || !IsCurrentPollingAccessToken(accessToken))
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        return Task.FromResult(GetManualTransferE2eClient());
    }
}
