using System.Net.Http;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

// The account's participant id as the relay reports it, read over a caller-bound transport.
public partial class MainWindow
{
    private static class AccountParticipantIdentity
    {
        /// <summary>
        /// Checks that the session may be reused for <paramref name="serverUrl"/>, that the relay's
        /// /me is <paramref name="owner"/>, then reads the participant id of the account's key set.
        /// Throws when the account differs or the relay gives no participant id.
        /// </summary>
        internal static async Task<Guid> ResolveAsync(
            string owner,
            string serverUrl,
            IReadOnlyList<string> folders,
            Func<string, CancellationToken, Task<HttpResponseMessage>> get,
            Action<string> ensureReuse,
            CancellationToken ct)
        {
            ensureReuse(serverUrl);
            using (var me = await get("/me", ct).ConfigureAwait(false))
            {
                me.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await me.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                if (!doc.RootElement.TryGetProperty("userId", out var user) || user.GetString() != owner)
                    throw new ManualTransferE2eException("manual_e2e_session_changed");
            }
            using var keySet = await get("/contact-clipboard/v1/me/keyset", ct).ConfigureAwait(false);
            keySet.EnsureSuccessStatusCode();
            using var body = JsonDocument.Parse(await keySet.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return body.RootElement.TryGetProperty("participantId", out var participant)
                   && Guid.TryParse(participant.GetString(), out var id) && id != Guid.Empty
                ? id
                : throw new ManualTransferE2eException("manual_e2e_participant_unavailable");
        }
    }
}
