/*
 * Stores launcher credentials in the Linux Secret Service through an ILinuxSecretServiceApi and
 * keeps a FileSecureTokenStore as a second location. Reads ask the keyring first and consult the
 * file store only when the keyring answers NotFound, while the inventory merges the names from
 * both. Creating, writing and clearing an account each take a SecureStoreMutex named after that
 * account, re-read before acting and confirm by reading back. When the keyring refuses a write,
 * the value goes to the file store only if the file already holds that account, or beside a device
 * identity the file store already holds. SecureProcess runs a helper program with a ten-second
 * deadline and returns its exit code and output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

internal sealed class LinuxSecretServiceTokenStore : ISecureTokenStore
{
    /// <summary>
    /// Keyring account attribute for the API token; file-store token calls use ReadTokenState,
    /// WriteToken and ClearToken rather than this name.
    /// </summary>
    private const string LegacyTokenAccount = "api-token";
    /// <summary>
    /// The device E2E identity account; other new keys may fall back to the file store only while
    /// the file store holds this one.
    /// </summary>
    private const string DeviceIdentityAccount = "device-e2e-keypair";

    private readonly ILinuxSecretServiceApi _api;
    private readonly FileSecureTokenStore _fallback;
    private readonly SecureStoreReadMonitor _reads;
    /// <summary>
    /// Static, so it is shared by every instance; Interlocked.Exchange flips it 0→1 once, so the
    /// "beside file identity" notice is sent at most once per process.
    /// </summary>
    private static int _fileHeldIdentityFallbackReported;

    public LinuxSecretServiceTokenStore()
        : this(new NativeLinuxSecretServiceApi(), new FileSecureTokenStore(null, null), null)
    {
    }

    internal LinuxSecretServiceTokenStore(
        ILinuxSecretServiceApi api,
        FileSecureTokenStore fallback,
        SecureStoreReadMonitor? reads = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        // A monitor is created when none is given, so IsAvailable and every Read wrapper always
        // have one to report to.
        _reads = reads ?? new SecureStoreReadMonitor("linux-secret-service", null, null);
    }

    /// <summary>
    /// Reports available while the read monitor has no recorded failures.
    /// </summary>
    public bool IsAvailable => !_reads.HasFailures;

    /// <summary>
    /// Every keyring read, write, clear and lookup uses this pair; for example, the token becomes
    /// {application=VellaTor, account=api-token}.
    /// </summary>
    private static Dictionary<string, string> Attributes(string account) => new()
    {
        ["application"] = "VellaTor",
        ["account"] = account,
    };

    /// <summary>
    /// Runs the lookup through the monitor under the account name, so its outcome counts toward
    /// HasFailures.
    /// </summary>
    private SecureStoreRead<string> ReadAccount(string account, bool token) =>
        _reads.Read(account, () => ReadAccountCore(account, token));

    private SecureStoreRead<string> ReadAccountCore(string account, bool token)
    {
        // A Found result or a keyring failure is returned as it is, so the file store can never
        // hide a keyring failure; only NotFound falls through.
        SecureStoreRead<string> read = _api.Read(Attributes(account));
        if (read.State != SecureStoreState.NotFound)
        {
            return read;
        }

        // A newly minted credential may have been safely written here before the
        // first identical Secret Service entry existed. New primary writes
        // either prove Secret Service participates in a credential round trip or
        // mint file-native; this never mirrors one store under another name.
        return token ? _fallback.ReadTokenState() : _fallback.ReadSecretState(account);
    }

    public SecureStoreRead<string> ReadTokenState() => ReadAccount(LegacyTokenAccount, token: true);

    public SecureStoreRead<string> ReadSecretState(string name) => ReadAccount(name, token: false);

    /// <summary>
    /// Inventory outcomes are recorded in the monitor under the name "$inventory", not under any
    /// account.
    /// </summary>
    public SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNames() =>
        _reads.Read("$inventory", EnumerateSecretNamesCore);

    private SecureStoreRead<IReadOnlyList<string>> EnumerateSecretNamesCore()
    {
        SecureStoreRead<IReadOnlyList<string>> native = _api.Enumerate();
        // If either store fails, the whole inventory fails rather than returning a partial list.
        if (native.IsFailure)
        {
            return native;
        }

        SecureStoreRead<IReadOnlyList<string>> fallback = _fallback.EnumerateSecretNames();
        if (fallback.IsFailure)
        {
            return fallback;
        }

        // The merged list drops blank names, removes duplicates and sorts in ordinal order; for
        // example, keyring ["b","a"] and file ["a"," "] give ["a","b"].
        return SecureStoreRead<IReadOnlyList<string>>.Found((native.Value ?? Array.Empty<string>())
            .Concat(fallback.Value ?? Array.Empty<string>())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray());
    }

    /// <summary>
    /// Collapses the read state to its Value; callers that must tell NotFound from failure use
    /// ReadTokenState.
    /// </summary>
    public string? ReadToken() => ReadTokenState().Value;

    public string? ReadSecret(string name) => ReadSecretState(name).Value;

    public SecureStoreRead<string> CreateToken(Func<string> createValue) =>
        _reads.Read(LegacyTokenAccount, () =>
            CreateAccount(LegacyTokenAccount, createValue, token: true));

    public SecureStoreRead<string> CreateSecret(string name, Func<string> createValue) =>
        _reads.Read(name, () => CreateAccount(name, createValue, token: false));

    private SecureStoreRead<string> CreateAccount(
        string account,
        Func<string> createValue,
        bool token)
    {
        using SecureStoreMutex? mutex = SecureStoreMutex.TryAcquire("linux:VellaTor:" + account);
        // If the mutex cannot be taken, nothing is minted and the result is Unavailable.
        if (mutex is null)
        {
            return SecureStoreRead<string>.Unavailable();
        }

        // Re-reading while holding the mutex lets an existing value in either store, or a read
        // failure, win over minting a second credential.
        SecureStoreRead<string> existing = ReadAccountCore(account, token);
        if (existing.State != SecureStoreState.NotFound)
        {
            return existing;
        }

        string minted;
        try
        {
            minted = createValue();
        }
        catch
        {
            // If the factory throws, the result is Unavailable and nothing is written.
            return SecureStoreRead<string>.Unavailable();
        }

        // storeIfNotExists is true here; false comes back when the keyring refuses the write or
        // another writer got there first.
        if (!_api.Write(Attributes(account), "VellaTor Launcher", minted, storeIfNotExists: true))
        {
            // A value that appeared since the earlier read belongs to the writer that won the
            // race, and is returned instead of the minted one.
            SecureStoreRead<string> raced = ReadAccountCore(account, token);
            if (raced.State != SecureStoreState.NotFound)
            {
                return raced;
            }

            // Commit the new credential in the location selected by the existing
            // identity. There is no second copy and no reconciliation.
            return token ? SecureStoreRead<string>.Unavailable()
                : CreateBesideFileHeldIdentity(account, minted);
        }

        // Returns whatever the keyring holds after the write, as read by ReadAccountCore.
        return ReadAccountCore(account, token);
    }

    /// <summary>
    /// Reached only when the keyring refused a new secret: the device identity itself may go to the
    /// file store only if the keyring lists none, and any other key only if the file store already
    /// holds the identity.
    /// </summary>
    private SecureStoreRead<string> CreateBesideFileHeldIdentity(string account, string value)
    {
        bool deviceIdentity = string.Equals(
            account, DeviceIdentityAccount, StringComparison.Ordinal);
        if (deviceIdentity)
        {
            // Only when the keyring can be listed and holds no device identity
            // may a new one be created in the file store.
            SecureStoreRead<IReadOnlyList<string>> held = _api.Enumerate();
            // A failed or NotFound listing, or one that already names the identity, refuses the
            // create, so a second identity is never minted.
            if (held.State != SecureStoreState.Found
                || held.Value!.Contains(DeviceIdentityAccount, StringComparer.Ordinal))
            {
                return SecureStoreRead<string>.Unavailable();
            }
        }

        if (!deviceIdentity && !FileHoldsDeviceIdentity())
        {
            return SecureStoreRead<string>.Unavailable();
        }

        // The factory returns the value already minted; any result other than Found is passed back
        // unchanged.
        SecureStoreRead<string> minted = _fallback.CreateSecret(account, () => value);
        if (minted.State != SecureStoreState.Found)
        {
            return minted;
        }

        if (deviceIdentity)
        {
            // The device-identity notice is sent on every such create; the notice for other keys
            // goes through the once-per-process flag.
            Telemetry.CaptureNotice(
                "Linux keyring refused to store a new device E2E identity; created it in the file store",
                "launcher-keystore",
                "linux-keyring-refused-identity-file-created");
        }
        else if (Interlocked.Exchange(ref _fileHeldIdentityFallbackReported, 1) == 0)
        {
            Telemetry.CaptureNotice(
                "Linux keyring refused a new key; stored it in the file store "
                + "beside this device's file-held E2E identity",
                "launcher-keystore",
                "linux-keyring-refused-key-beside-file-identity");
        }

        return minted;
    }

    /// <summary>
    /// Does the file store already hold this device's E2E identity? Mirrors the
    /// WriteSecret fallback check: a NotFound keyring read with a Found file
    /// identity means generating another key would repudiate the registered one.
    /// </summary>
    private bool FileHoldsDeviceIdentity()
    {
        // Only a clean NotFound from the keyring counts; a Found or a failed read returns false.
        if (_api.Read(Attributes(DeviceIdentityAccount)).State
            != SecureStoreState.NotFound)
        {
            // The keyring holds the identity (or is unreadable): this is not
            // the scenario.
            return false;
        }

        return _fallback.ReadSecretState(DeviceIdentityAccount).State
            == SecureStoreState.Found;
    }

    /// <summary>
    /// The write path's counterpart to CreateBesideFileHeldIdentity; it never writes the identity
    /// itself to the file store.
    /// </summary>
    private bool WriteBesideFileHeldIdentity(string account, string value)
    {
        // The checks run in this order and stop early: the identity account is refused first, then
        // the file store must hold the identity, and only then is the file write tried.
        if (string.Equals(account, DeviceIdentityAccount, StringComparison.Ordinal)
            || !FileHoldsDeviceIdentity()
            || !_fallback.WriteSecret(account, value))
        {
            return false;
        }

        if (Interlocked.Exchange(ref _fileHeldIdentityFallbackReported, 1) == 0)
        {
            Telemetry.CaptureNotice(
                "Linux keyring refused a new key; stored it in the file store "
                + "beside this device's file-held E2E identity",
                "launcher-keystore",
                "linux-keyring-refused-key-beside-file-identity");
        }

        // Success means the file store now returns exactly the value written.
        SecureStoreRead<string> confirmed = _fallback.ReadSecretState(account);
        return confirmed.State == SecureStoreState.Found && confirmed.Value == value;
    }

    public bool WriteToken(string token) => WriteAccount(LegacyTokenAccount, token, token: true);

    public bool WriteSecret(string name, string value) => WriteAccount(name, value, token: false);

    private bool WriteAccount(string account, string value, bool token)
    {
        // A blank or whitespace value clears the account instead of storing it; for example,
        // WriteSecret("x", " ") clears "x".
        if (string.IsNullOrWhiteSpace(value))
        {
            return ClearAccount(account, token);
        }

        using SecureStoreMutex? mutex = SecureStoreMutex.TryAcquire("linux:VellaTor:" + account);
        if (mutex is null)
        {
            return false;
        }

        SecureStoreRead<string> read = _api.Read(Attributes(account));
        // If the keyring read fails, the method returns before touching either store.
        if (read.IsFailure)
        {
            return false;
        }

        if (read.State == SecureStoreState.NotFound)
        {
            SecureStoreRead<string> fallback = token
                ? _fallback.ReadTokenState()
                : _fallback.ReadSecretState(account);
            // A file-store failure also stops the write, because the state of the two stores
            // cannot be told apart.
            if (fallback.IsFailure)
            {
                return false;
            }

            // Only the secret service that already participates in this account's
            // round trip may receive a new write. A failure/NotFound disagreement
            // cannot choose a location, so do not update either and risk split
            // phantom state.
            if (fallback.State == SecureStoreState.Found)
            {
                return token ? _fallback.WriteToken(value) : _fallback.WriteSecret(account, value);
            }
        }

        // Reached when the keyring holds the account (overwrite, storeIfNotExists false) or
        // neither store holds it (create only, storeIfNotExists true).
        if (!_api.Write(Attributes(account), "VellaTor Launcher", value, read.State == SecureStoreState.NotFound))
        {
            // store is allowed to return failure either because it rejected the
            // write or because the preceding lookup lost a cross-process race.
            // The first Secret Service copy is always authoritative.
            return !token && read.State == SecureStoreState.NotFound
                && WriteBesideFileHeldIdentity(account, value);
        }

        // The write counts only if reading back returns the same value.
        SecureStoreRead<string> confirmed = _api.Read(Attributes(account));
        return confirmed.State == SecureStoreState.Found && confirmed.Value == value;
    }

    public bool ClearToken() => ClearAccount(LegacyTokenAccount, token: true);

    public bool ClearSecret(string name) => ClearAccount(name, token: false);

    /// <summary>
    /// The keyring is cleared and confirmed first; the file store is touched only after that
    /// succeeds.
    /// </summary>
    private bool ClearAccount(string account, bool token)
    {
        using SecureStoreMutex? mutex = SecureStoreMutex.TryAcquire("linux:VellaTor:" + account);
        if (mutex is null)
        {
            return false;
        }

        SecureStoreRead<string> nativeRead = _api.Read(Attributes(account));
        if (nativeRead.IsFailure)
        {
            return false;
        }

        // Found is cleared only if Clear succeeds and a second read returns NotFound; any other
        // state fails the clear.
        bool nativeCleared = nativeRead.State switch
        {
            SecureStoreState.NotFound => true,
            SecureStoreState.Found => _api.Clear(Attributes(account))
                && _api.Read(Attributes(account)).State == SecureStoreState.NotFound,
            _ => false,
        };
        if (!nativeCleared)
        {
            return false;
        }

        SecureStoreRead<string> fallbackRead = token ? _fallback.ReadTokenState() : _fallback.ReadSecretState(account);
        if (fallbackRead.IsFailure)
        {
            return false;
        }

        // If the file store holds nothing, the clear is already complete.
        if (fallbackRead.State == SecureStoreState.NotFound)
        {
            return true;
        }

        if (!(token ? _fallback.ClearToken() : _fallback.ClearSecret(account)))
        {
            return false;
        }

        // The file-store clear counts only if a read afterwards returns NotFound.
        SecureStoreRead<string> confirmedRead = token ? _fallback.ReadTokenState() : _fallback.ReadSecretState(account);
        return confirmedRead.State == SecureStoreState.NotFound;
    }
}

internal readonly record struct ProcessResult(int ExitCode, string Stdout, string Stderr)
{
    /// <summary>
    /// Prints only the exit code, so the stdout and stderr text stays out of formatted strings.
    /// </summary>
    public override string ToString() => $"ExitCode={ExitCode}";
}

internal static class SecureProcess
{
    /// <summary>
    /// Any exception in the sequence, including a failure to start, becomes exit code -1 with the
    /// exception message as stderr; a timeout becomes -1 with a fixed message.
    /// </summary>
    public static ProcessResult Run(string fileName, string[] args, string? stdin)
    {
        try
        {
            using var process = new Process();
            process.StartInfo.FileName = fileName;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            // Standard input is redirected only when there is text to send.
            process.StartInfo.RedirectStandardInput = stdin is not null;
            process.StartInfo.CreateNoWindow = true;

            foreach (var arg in args)
            {
                // ArgumentList passes each entry as one argument, with no shell quoting or
                // splitting.
                process.StartInfo.ArgumentList.Add(arg);
            }

            process.Start();
            if (stdin is not null)
            {
                process.StandardInput.Write(stdin);
                // Closing standard input sends end-of-input, so a helper that reads to the end can
                // go on.
                process.StandardInput.Close();
            }

            // The wait is 10,000 ms, which is 10 seconds.
            if (!process.WaitForExit(10_000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // The timeout is a deadline; the secure helper must not hang
                    // indefinitely just because cleanup also fails.
                }

                return new ProcessResult(-1, string.Empty, "secure token helper timed out");
            }

            // Both output streams are read only after the process has exited.
            string stdout = process.StandardOutput.ReadToEnd();
            string stderr = process.StandardError.ReadToEnd();
            return new ProcessResult(process.ExitCode, stdout, stderr);
        }
        catch (Exception ex)
        {
            return new ProcessResult(-1, string.Empty, ex.Message);
        }
    }
}
