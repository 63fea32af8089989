using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The account access manual transfers run on, bound to the account lifetime they began under.
public partial class MainWindow
{
    /// <summary>What the live relay connection admitted: the envelope schema it reports, and its receipt sink.</summary>
    private sealed class ConnectionAdmission(string reportableEnvelopeSchemaVersion, Action<string>? reportReceipt)
    {
        public string ReportableEnvelopeSchemaVersion { get; } = reportableEnvelopeSchemaVersion;
        public Action<string>? ReportReceipt { get; } = reportReceipt;
    }

    /// <summary>The admission of the live relay connection; null while none is admitted.</summary>
    private ConnectionAdmission? _connectionAdmission;

    /// <summary>A bearer token for manual transfer requests.</summary>
    private sealed record ManualTransferBearer(string Value);

    /// <summary>The account access for <paramref name="server"/>; once <paramref name="lifecycle"/> ended it is SignedOut without a token.</summary>
    private async Task<AuthTokenService.CurrentAccess> ResolveCurrentAccessAsync(string server,
        CancellationToken cancellationToken, CancellationToken lifecycle)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifecycle);
        var access = await _auth.ResolveCurrentAccessAsync(server, linked.Token);
        return lifecycle.IsCancellationRequested
            ? access with { Status = AuthTokenService.TokenStatus.SignedOut, AccessToken = string.Empty }
            : access;
    }

    /// <summary>The bearer for <paramref name="server"/>, a cached one after a transient refresh failure included; null when signed out.</summary>
    private async Task<ManualTransferBearer?> ResolveManualTransferBearerAsync(string server,
        CancellationToken cancellationToken, CancellationToken lifecycle)
    {
        var access = await ResolveCurrentAccessAsync(server, cancellationToken, lifecycle);
        return access.Status == AuthTokenService.TokenStatus.SignedOut || string.IsNullOrWhiteSpace(access.AccessToken)
            ? null
            : new ManualTransferBearer(access.AccessToken);
    }
}
