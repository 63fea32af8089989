using System.Threading;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

// Pieces of the manual-transfer session preparation closures.
public partial class MainWindow
{
    private sealed partial class adp
    {
        // The folder whose scope contacts are built.
        public string folderId = string.Empty;
    }

    /// <summary>One token refresh for a prepared manual-transfer session.</summary>
    private sealed class aez
    {
        public aex kvd = null!;
        public CancellationToken ct;

        /// <summary>
        /// Refreshes the account session while the session is unchanged, then reads the token
        /// back through the same checks; no refreshed session means sign-in is needed.
        /// </summary>
        internal async Task<string> kve()
        {
            kvd.ThrowIfChanged(ct);
            var refreshed = await kvd.window._auth.TryRefreshAccountSessionAsync(
                kvd.server,
                ct,
                mutate => IsUnchanged() && mutate()).ConfigureAwait(false);
            if (refreshed is null)
                throw new ManualTransferE2eException("manual_e2e_sign_in_required");
            return kvd.ReadAccessToken(ct);
        }

        private bool IsUnchanged()
        {
            try
            {
                kvd.ThrowIfChanged(ct);
                return true;
            }
            catch (Exception ex) when (ex is ManualTransferE2eException or OperationCanceledException)
            {
                return false;
            }
        }
    }
}
