/*
 * Checks that tearing down remote desktop credentials reports Cleared only when a read after Clear
 * finds nothing, using an in-memory store that can claim success without removing anything.
 */
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class RemoteDesktopTeardownTests
{
    /// <summary>
    /// With clearLies set, Clear returns true but keeps the entry, so the following read still
    /// reports Found.
    /// </summary>
    private sealed class Store(bool clearLies) : IRemoteDesktopCredentialStore
    {
        public readonly HashSet<string> Stored = [];
        public RemoteDesktopCredentialProtection Protection => RemoteDesktopCredentialProtection.InMemoryTestDouble;
        public RemoteDesktopCredentialRead ReadCredential(RemoteDesktopCredentialScope scope)
            => Stored.Contains(scope.Value)
                ? new RemoteDesktopCredentialRead(RemoteDesktopCredentialReadStatus.Found, "secret")
                : new RemoteDesktopCredentialRead(RemoteDesktopCredentialReadStatus.Missing);
        public bool Clear(RemoteDesktopCredentialScope scope)
        {
            if (!clearLies) Stored.Remove(scope.Value);
            return true;
        }
    }

    [Fact]
    public void TeardownTrustsAClearOnlyWhenTheCredentialReadsBackMissing()
    {
        var outgoing = new OutgoingAccountScope("u-1", "dev-1");
        var scope = RemoteDesktopCredentialScope.For("u-1", "dev-1");
        // The initializer adds the scope's value to the readonly set, so both stores start out
        // holding the credential.
        var honest = new Store(clearLies: false) { Stored = { scope.Value } };
        var lying = new Store(clearLies: true) { Stored = { scope.Value } };

        Assert.Equal(RemoteDesktopTeardownClearResult.Cleared, RemoteDesktopTeardownCredentialClear.Run(honest, outgoing, null, () => false));
        // The lying store's Clear returned true, yet the read-back still finds the credential, so
        // the result is Unverified.
        Assert.Equal(RemoteDesktopTeardownClearResult.Unverified, RemoteDesktopTeardownCredentialClear.Run(lying, outgoing, null, () => false));
        // An unreadable session is not proof that nothing is stored.
        Assert.Equal(RemoteDesktopTeardownClearResult.AccountScopeUnknown,
            RemoteDesktopTeardownCredentialClear.Run(honest, new OutgoingAccountScope(null, "dev-1", AccountUnknown: true), null, () => false));
    }
}
