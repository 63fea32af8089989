using System.Threading;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

// Pieces of the manual-transfer session preparation closures.
public partial class MainWindow
{
    private sealed partial class FolderScopeContactBuilder
    {
        // The folder whose scope contacts are built.
        public string folderId = string.Empty;
    }

    /// <summary>One token refresh for a prepared manual-transfer session.</summary>
    private sealed class ManualTransferTokenRefresh
    {
        public PreparedManualTransferSession preparedSession = null!;
        public CancellationToken ct;

        /// <summary>
        /// Refreshes the account session while the session is unchanged, then reads the token
        /// back through the same checks; no refreshed session means sign-in is needed.
        /// </summary>
        internal async Task<string> RefreshTokenAsync()
        {
            preparedSession.ThrowIfChanged(ct);
            var refreshed = await preparedSession.window._auth.TryRefreshAccountSessionAsync(
                preparedSession.server,
                ct,
                mutate => IsUnchanged() && mutate()).ConfigureAwait(false);
            if (refreshed is null)
                throw new ManualTransferE2eException("manual_e2e_sign_in_required");
            return preparedSession.ReadAccessToken(ct);
        }

        private bool IsUnchanged()
        {
            try
            {
                preparedSession.ThrowIfChanged(ct);
                return true;
            }
            catch (Exception ex) when (ex is ManualTransferE2eException or OperationCanceledException)
            {
                return false;
            }
        }
    }
}
