/*
 * Exercises the Linux Secret Service token store layered over an in-memory keyring and a file
 * store. Reads and writes go to whichever store already holds an account. An unavailable keyring
 * is reported as unavailable instead of falling back to the file copy. New secrets are created
 * only in the keyring, and listing covers both stores.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public sealed class LinuxSecretServiceTokenStoreTests
{
    /// <summary>
    /// An in-memory keyring keyed by the "account" attribute. Failing makes every call report
    /// unavailable or false, and RefusesWrites makes only writes fail.
    /// </summary>
    private sealed class Keyring : ILinuxSecretServiceApi
    {
        public readonly Dictionary<string, string> Items = new();
        public bool Failing;
        public bool RefusesWrites;

        public SecureStoreRead<string> Read(IReadOnlyDictionary<string, string> attributes) =>
            Failing ? SecureStoreRead<string>.Unavailable()
            : Items.TryGetValue(attributes["account"], out var value) ? SecureStoreRead<string>.Found(value)
            : SecureStoreRead<string>.NotFound();

        public SecureStoreRead<IReadOnlyList<string>> Enumerate() =>
            Failing ? SecureStoreRead<IReadOnlyList<string>>.Unavailable()
            : SecureStoreRead<IReadOnlyList<string>>.Found(Items.Keys.ToArray());

        public bool Write(IReadOnlyDictionary<string, string> attributes, string label, string value, bool storeIfNotExists)
        {
            // A create-only write (storeIfNotExists) fails when the account already exists, as
            // does any write while failing or refusing.
            if (Failing || RefusesWrites || (storeIfNotExists && Items.ContainsKey(attributes["account"])))
                return false;
            Items[attributes["account"]] = value;
            return true;
        }

        /// <summary>
        /// Clear reports false when failing or when the account was absent.
        /// </summary>
        public bool Clear(IReadOnlyDictionary<string, string> attributes) => !Failing && Items.Remove(attributes["account"]);
    }

    [Fact]
    public void KeyringFailureIsNeverMaskedByTheFileCopyAndWritesStayWhereTheAccountLives()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-lss-" + Guid.NewGuid().ToString("N"));
        try
        {
            var keyring = new Keyring();
            var file = new FileSecureTokenStore(dir);
            var store = new LinuxSecretServiceTokenStore(keyring, file);
            // The secret starts out only in the file store.
            Assert.True(file.WriteSecret("clipboard-key", "from-file"));

            keyring.Failing = true;
            // Although the file holds the secret, a failing keyring makes the read Unavailable, so
            // the file copy never stands in for it.
            Assert.Equal(SecureStoreState.Unavailable, store.ReadSecretState("clipboard-key").State);
            Assert.False(store.IsAvailable);
            // No write is attempted while the keyring cannot be consulted.
            Assert.False(store.WriteSecret("clipboard-key", "new"));

            keyring.Failing = false;
            // With the keyring back and the account absent from it, the read is served from the
            // file.
            Assert.Equal("from-file", store.ReadSecret("clipboard-key"));
            Assert.True(store.IsAvailable);

            // The account lives in the file store: it is updated there, the keyring untouched.
            Assert.True(store.WriteSecret("clipboard-key", "updated"));
            Assert.Equal("updated", file.ReadSecret("clipboard-key"));
            Assert.Empty(keyring.Items);

            // A refused keyring create with no file-held identity leaves the secret nowhere.
            keyring.RefusesWrites = true;
            // The create comes back Unavailable, and the secret is neither written to the file nor
            // minted there.
            Assert.Equal(SecureStoreState.Unavailable, store.CreateSecret("folder-key.a", () => "k").State);
            Assert.Equal(SecureStoreState.NotFound, file.ReadSecretState("folder-key.a").State);
            keyring.RefusesWrites = false;

            // A create that the keyring accepts returns the minted value and stores it in the
            // keyring.
            Assert.Equal("minted", store.CreateSecret("folder-key.b", () => "minted").Value);
            Assert.Equal("minted", keyring.Items["folder-key.b"]);
            // The listing joins the file-held clipboard-key with the keyring-held folder-key.b.
            Assert.Equal(new[] { "clipboard-key", "folder-key.b" }, store.EnumerateSecretNames().Value);

            Assert.True(store.ClearSecret("clipboard-key"));
            // After the clear, the secret is NotFound from the store as a whole, not merely from
            // one backing store.
            Assert.Equal(SecureStoreState.NotFound, store.ReadSecretState("clipboard-key").State);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
