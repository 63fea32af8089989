/*
 * Collects the macOS keychain entries and legacy file secrets that belong to one profile path, and
 * preserves them as a JSON archive in a contact secret store slot. The archive is bound to a hash
 * of the profile scope, account and device. Every entry point first tries to take a mutex named
 * from the normalized profile scope and returns Unavailable when it gets none. Sources are read
 * twice, or the inventory is listed before and after reading, so anything that changes mid-read
 * ends as Corrupt, Unavailable or Conflict instead of a mixed snapshot. Prepare merges the new
 * capture with any existing archive, writes it and reads it back to confirm it. VerifyRecovery
 * reloads the archive and passes its values to a decrypt check supplied by the caller.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Mutually exclusive preservation of macOS own-key custody.</summary>
internal sealed class MacOwnKeyMigration
{
    /// <summary>
    /// Name of the destination slot that holds the serialized archive; ReadArchive and Prepare both
    /// read it, and only Prepare writes it.
    /// </summary>
    internal const string ArchiveSlot = "mac-own-key-preparation-v1";
    /// <summary>
    /// Keychain service that is always enumerated, even when EnumerateOwnKeyServices does not list
    /// it, and the only exact name IsOwnKeyService accepts.
    /// </summary>
    internal const string PrimaryService = "VellaTor Launcher";
    private readonly IMacGenericPasswordApi _keychain;
    private readonly ISecureTokenStore _legacyFiles;
    private readonly IContactSecretStore _destination;
    /// <summary>
    /// Full profile path with the macOS system root alias normalized and any trailing separator
    /// trimmed, so "/p/" and "/p" give the same scope. It goes into the mutex name, every item
    /// digest and the binding hash, so the same secrets under another profile get different hashes.
    /// </summary>
    private readonly string _scope;

    internal MacOwnKeyMigration(IMacGenericPasswordApi keychain, ISecureTokenStore legacyFiles, IContactSecretStore destination, string profilePath)
    {
        _keychain = keychain; _legacyFiles = legacyFiles; _destination = destination; _scope = Path.TrimEndingDirectorySeparator(LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(profilePath)));
    }

    /// <summary>
    /// Runs CaptureSources twice under the mutex and returns the second pass only if both digests
    /// and both item sequences match; any difference is reported as Corrupt. A non-Found first pass
    /// is returned as it is, without a second read.
    /// </summary>
    internal SecureStoreRead<MacOwnKeyCapturedSnapshot> CaptureFreshSnapshot(CancellationToken cancellationToken)
    {
        using var mutex = SecureStoreMutex.TryAcquire("mac-key-preparation:" + _scope);
        if (mutex is null) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        try
        {
            var first = CaptureSources(cancellationToken);
            if (first.State != SecureStoreState.Found) return first;
            var second = CaptureSources(cancellationToken);
            if (second.State != SecureStoreState.Found) return second;
            // Items are compared in order with their default equality, which works because both
            // passes sort identically.
            return first.Value.SnapshotDigest == second.Value.SnapshotDigest && first.Value.Items.SequenceEqual(second.Value.Items) ? second : SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt();
        }
        catch (OperationCanceledException) { throw; }
        catch (InvalidDataException) { return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt(); }
        catch { return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable(); }
    }

    /// <summary>
    /// Like CaptureFreshSnapshot, but keychain values come from the caller's readAuthorized
    /// delegate in a single pass. To detect change, the keychain inventory is listed before and
    /// after the reads and must match in exact order, and the legacy files are read twice and
    /// compared. progress receives (done, total) for keychain reads only.
    /// </summary>
    internal SecureStoreRead<MacOwnKeyCapturedSnapshot> CaptureAuthorizedSnapshot(Func<string, string, MacKeychainReadResult> readAuthorized, CancellationToken cancellationToken, Action<int, int>? progress = null)
    {
        using var mutex = SecureStoreMutex.TryAcquire("mac-key-preparation:" + _scope);
        if (mutex is null) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        try
        {
            var inventory = EnumerateOrderedKeychainInventory(cancellationToken);
            if (inventory.State != SecureStoreState.Found)
                return inventory.State == SecureStoreState.Corrupt ? SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt() : SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
            var orderedAccounts = inventory.Value;
            var items = new List<MacOwnKeyCapturedItem>();
            // Rejects a blank name or value, a 4096th-plus item, or a repeated service+name pair
            // by throwing, which the outer catch turns into Corrupt. The per-item digest is
            // lowercase SHA-256 hex of the JSON array [scope, service, name, value].
            void AddSource(string service, string name, string value)
            {
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value) || items.Count >= 4096 || items.Any(item => item.Service == service && item.Name == name))
                    throw new InvalidDataException("Own-key source inventory is invalid.");
                var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { _scope, service, name, value })))).ToLowerInvariant();
                items.Add(new MacOwnKeyCapturedItem(service, name, value, digest));
            }
            if (orderedAccounts.Count > 0)
            {
                var captured = 0;
                // Reports 0 of N before the first read and then each count, so N accounts give N+1
                // calls; with no accounts progress is never called.
                progress?.Invoke(0, orderedAccounts.Count);
                foreach (var (service, name) in orderedAccounts)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var read = readAuthorized(service, name);
                    if (read.Status == MacKeychainStatus.Corrupt) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt();
                    // A blank value counts as Unavailable here, so AddSource never sees it and it
                    // is not reported as Corrupt.
                    if (read.Status != MacKeychainStatus.Success || string.IsNullOrWhiteSpace(read.Value)) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
                    // The "keychain:" prefix keeps keychain items apart from the "legacy:..."
                    // services. ("keychain:VellaTor Launcher", "api-token") and
                    // ("legacy:named-file", "api-token") are then distinct and do not trip the
                    // duplicate check.
                    AddSource("keychain:" + service, name, read.Value);
                    progress?.Invoke(++captured, orderedAccounts.Count);
                }
            }
            var afterRead = EnumerateOrderedKeychainInventory(cancellationToken);
            // If the second listing is Found but differs, for example because an account was added
            // during the reads, the result is Unavailable. Only a Corrupt second listing gives
            // Corrupt.
            if (afterRead.State != SecureStoreState.Found || !orderedAccounts.SequenceEqual(afterRead.Value)) return afterRead.State == SecureStoreState.Corrupt ? SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt() : SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
            var firstFiles = CaptureLegacyFileSources(cancellationToken);
            if (firstFiles.State != SecureStoreState.Found) return firstFiles.State == SecureStoreState.Corrupt ? SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt() : SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
            var secondFiles = CaptureLegacyFileSources(cancellationToken);
            // Value tuples compare structurally, so any differing service, name or value between
            // the two file passes yields Corrupt.
            if (secondFiles.State != SecureStoreState.Found || !firstFiles.Value.SequenceEqual(secondFiles.Value)) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt();
            foreach (var (service, name, value) in secondFiles.Value) AddSource(service, name, value);
            // Sorting by service and then name with ordinal comparison makes the snapshot digest
            // independent of capture order.
            var ordered = items.OrderBy(item => item.Service, StringComparer.Ordinal).ThenBy(item => item.Name, StringComparer.Ordinal).ToArray();
            var serialized = JsonSerializer.SerializeToUtf8Bytes(ordered);
            try
            {
                // A serialized snapshot over 1 MiB is refused as Unavailable. The buffer holds
                // secret values, so the finally block zeroes it on every path.
                if (serialized.Length > 1024 * 1024) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
                var digest = Convert.ToHexString(SHA256.HashData(serialized)).ToLowerInvariant();
                return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Found(new MacOwnKeyCapturedSnapshot(ordered, digest));
            }
            finally { CryptographicOperations.ZeroMemory(serialized); }
        }
        catch (OperationCanceledException) { throw; }
        catch (InvalidDataException) { return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt(); }
        catch { return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable(); }
    }

    /// <summary>
    /// Returns (service, account) pairs sorted by service and then account, always including
    /// PrimaryService. A service that fails IsOwnKeyService or is listed twice gives Corrupt, and
    /// so does passing 4096 pairs. An enumeration status other than Success or NotFound gives
    /// Unavailable.
    /// </summary>
    private SecureStoreRead<IReadOnlyList<(string Service, string Name)>> EnumerateOrderedKeychainInventory(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var services = _keychain.EnumerateOwnKeyServices();
        if (services.State != SecureStoreState.Found || services.Value is null) return SecureStoreRead<IReadOnlyList<(string, string)>>.Unavailable();
        if (services.Value.Any(service => !IsOwnKeyService(service)) || services.Value.Distinct(StringComparer.Ordinal).Count() != services.Value.Count) return SecureStoreRead<IReadOnlyList<(string, string)>>.Corrupt();
        var accounts = new List<(string Service, string Name)>();
        foreach (var service in services.Value.Append(PrimaryService).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var enumerated = _keychain.Enumerate(service);
            if (enumerated.Status is not (MacKeychainStatus.Success or MacKeychainStatus.NotFound)) return SecureStoreRead<IReadOnlyList<(string, string)>>.Unavailable();
            // && binds tighter than ||, so the first clause means NotFound together with accounts.
            // Blank or repeated account names are also Corrupt.
            if (enumerated.Status == MacKeychainStatus.NotFound && enumerated.Accounts.Count != 0 || enumerated.Accounts.Any(string.IsNullOrWhiteSpace) || enumerated.Accounts.Distinct(StringComparer.Ordinal).Count() != enumerated.Accounts.Count) return SecureStoreRead<IReadOnlyList<(string, string)>>.Corrupt();
            foreach (var account in enumerated.Accounts.Order(StringComparer.Ordinal))
            {
                accounts.Add((service, account));
                if (accounts.Count > 4096) return SecureStoreRead<IReadOnlyList<(string, string)>>.Corrupt();
            }
        }
        return SecureStoreRead<IReadOnlyList<(string, string)>>.Found(accounts);
    }

    /// <summary>
    /// Reads the listed secret names plus three fixed names, deduplicated and sorted ordinally, and
    /// then the separate token file. A listed name that now reads NotFound means the set changed
    /// and gives Unavailable, while fixed names that are absent are just skipped.
    /// </summary>
    private SecureStoreRead<IReadOnlyList<(string Service, string Name, string Value)>> CaptureLegacyFileSources(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var names = _legacyFiles.EnumerateSecretNames();
        if (names.State != SecureStoreState.Found || names.Value is null) return SecureStoreRead<IReadOnlyList<(string, string, string)>>.Unavailable();
        var values = new List<(string Service, string Name, string Value)>();
        // Example: listed ["zeta", "clipboard-key"] is read as api-token, clipboard-key,
        // device-e2e-keypair, zeta.
        foreach (var name in names.Value.Concat(["api-token", "device-e2e-keypair", "clipboard-key"]).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = _legacyFiles.ReadSecretState(name);
            if (read.IsFailure || (read.State == SecureStoreState.NotFound && names.Value.Contains(name))) return SecureStoreRead<IReadOnlyList<(string, string, string)>>.Unavailable();
            if (read.State == SecureStoreState.Found) values.Add(("legacy:named-file", name, read.Value!));
        }
        var token = _legacyFiles.ReadTokenState();
        if (token.IsFailure) return SecureStoreRead<IReadOnlyList<(string, string, string)>>.Unavailable();
        if (token.State == SecureStoreState.Found) values.Add(("legacy:token-file", "api-token", token.Value!));
        return SecureStoreRead<IReadOnlyList<(string, string, string)>>.Found(values);
    }

    /// <summary>
    /// One complete pass over keychain and legacy files using _keychain.Read, with the same
    /// inventory rules as EnumerateOrderedKeychainInventory and CaptureLegacyFileSources. There is
    /// no before/after listing here; CaptureFreshSnapshot's second pass provides the consistency
    /// check instead.
    /// </summary>
    private SecureStoreRead<MacOwnKeyCapturedSnapshot> CaptureSources(CancellationToken cancellationToken)
    {
        var items = new List<MacOwnKeyCapturedItem>();
        void AddSource(string service, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value) || items.Count >= 4096 || items.Any(item => item.Service == service && item.Name == name))
                throw new InvalidDataException("Own-key source inventory is invalid.");
            var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { _scope, service, name, value })))).ToLowerInvariant();
            items.Add(new MacOwnKeyCapturedItem(service, name, value, digest));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var services = _keychain.EnumerateOwnKeyServices();
        if (services.State != SecureStoreState.Found || services.Value is null) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        if (services.Value.Any(service => !IsOwnKeyService(service)) || services.Value.Distinct(StringComparer.Ordinal).Count() != services.Value.Count) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt();
        foreach (var service in services.Value.Append(PrimaryService).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var enumerated = _keychain.Enumerate(service);
            if (enumerated.Status is not (MacKeychainStatus.Success or MacKeychainStatus.NotFound)) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
            if (enumerated.Status == MacKeychainStatus.NotFound && enumerated.Accounts.Count != 0 || enumerated.Accounts.Any(string.IsNullOrWhiteSpace) || enumerated.Accounts.Distinct(StringComparer.Ordinal).Count() != enumerated.Accounts.Count) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt();
            foreach (var account in enumerated.Accounts.Order(StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = _keychain.Read(service, account);
                if (read.Status != MacKeychainStatus.Success) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
                // A Success read with a blank value reaches AddSource and throws, which
                // CaptureFreshSnapshot reports as Corrupt.
                AddSource("keychain:" + service, account, read.Value!);
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        var legacyNames = _legacyFiles.EnumerateSecretNames();
        if (legacyNames.State != SecureStoreState.Found || legacyNames.Value is null) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        foreach (var name in legacyNames.Value.Concat(["api-token", "device-e2e-keypair", "clipboard-key"]).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = _legacyFiles.ReadSecretState(name);
            if (read.IsFailure || (read.State == SecureStoreState.NotFound && legacyNames.Value.Contains(name))) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
            if (read.State == SecureStoreState.Found) AddSource("legacy:named-file", name, read.Value!);
        }
        var token = _legacyFiles.ReadTokenState();
        if (token.IsFailure) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        if (token.State == SecureStoreState.Found) AddSource("legacy:token-file", "api-token", token.Value!);
        cancellationToken.ThrowIfCancellationRequested();
        var ordered = items.OrderBy(item => item.Service, StringComparer.Ordinal).ThenBy(item => item.Name, StringComparer.Ordinal).ToArray();
        var serialized = JsonSerializer.SerializeToUtf8Bytes(ordered);
        try
        {
            if (serialized.Length > 1024 * 1024) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
            var digest = Convert.ToHexString(SHA256.HashData(serialized)).ToLowerInvariant();
            return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Found(new MacOwnKeyCapturedSnapshot(ordered, digest));
        }
        finally { CryptographicOperations.ZeroMemory(serialized); }
    }

    /// <summary>
    /// Proceeds only when the slot holds an archive with the same binding, or when the slot is
    /// Missing. Values are captured twice and must match each other and any existing archive, and
    /// stored credentials are kept unless freshly captured. The version 2 archive is written
    /// through publishIfCurrent when given, and the write is confirmed by reading it back.
    /// </summary>
    internal MacOwnKeyPreparation Prepare(string accountId, string deviceId, Func<Func<bool>, bool>? publishIfCurrent = null, bool requireExistingKeys = false)
    {
        if (!TryBinding(accountId, deviceId, out var binding)) return MacOwnKeyPreparation.WrongBinding;
        using var mutex = SecureStoreMutex.TryAcquire("mac-key-preparation:" + _scope);
        if (mutex is null) return MacOwnKeyPreparation.Unavailable;
        try
        {
            var read = ReadArchive(binding, out var existing);
            if (read is not (MacOwnKeyPreparation.Unavailable or MacOwnKeyPreparation.Prepared)) return read;
            // ReadArchive returns Unavailable for every non-Found status. This second read
            // separates a truly Missing slot, which allows first-time preparation, from a read
            // failure, which stops here.
            if (read == MacOwnKeyPreparation.Unavailable && _destination.Read(ArchiveSlot).Status != ContactSecretReadStatus.Missing) return read;
            var captured = Capture(out var values, out var credentials);
            if (captured != MacOwnKeyPreparation.Prepared) return captured;
            var secondCaptured = Capture(out var secondValues, out var secondCredentials);
            if (secondCaptured != MacOwnKeyPreparation.Prepared) return secondCaptured;
            // Either capture changing between the two passes, even with both passes valid, is
            // treated as a Conflict.
            if (!Same(values, secondValues) || !Same(credentials, secondCredentials)) return MacOwnKeyPreparation.Conflict;
            // An existing archive is never overwritten with different key values; only identical
            // values let preparation continue.
            if (existing is not null && !Same(existing.Values, values)) return MacOwnKeyPreparation.Conflict;
            if (requireExistingKeys && values.Count == 0) return MacOwnKeyPreparation.NoExistingKeys;
            // TryAdd keeps a freshly captured credential when a stored one has the same key, so
            // only credentials that are no longer present locally carry over.
            if (existing?.RenewableCredentials is not null)
                foreach (var value in existing.RenewableCredentials)
                    credentials.TryAdd(value.Key, value.Value);
            // Values never contain "api-token" because Capture routes those to credentials, which
            // satisfies ReadArchive's version 2 rule.
            var archive = JsonSerializer.Serialize(new Archive(2, binding, values, credentials));
            MacOwnKeyPreparation result = MacOwnKeyPreparation.Unavailable;
            // A failed write still returns true, leaving result Unavailable. After a write, the
            // archive counts as Prepared only if the stored text reads back identical.
            Func<bool> publish = () =>
            {
                if (!_destination.Write(ArchiveSlot, archive)) return true;
                var verified = _destination.Read(ArchiveSlot);
                result = verified.Status == ContactSecretReadStatus.Found && verified.Value == archive
                    ? MacOwnKeyPreparation.Prepared : MacOwnKeyPreparation.Unavailable;
                return true;
            };
            // Whenever the wrapper returns false the result is CloudStale, even if publish already
            // ran and wrote the slot.
            return (publishIfCurrent is null ? publish() : publishIfCurrent(publish)) ? result : MacOwnKeyPreparation.CloudStale;
        }
        catch { return MacOwnKeyPreparation.Unavailable; }
    }

    /// <summary>
    /// Succeeds only for an archive bound to this account and device. Its Values, with api-token
    /// removed for version 1 archives, go to decryptExistingPayload, and a false result becomes
    /// VerifyFailed.
    /// </summary>
    internal MacOwnKeyPreparation VerifyRecovery(string accountId, string deviceId, Func<IReadOnlyDictionary<string, string>, bool> decryptExistingPayload)
    {
        if (!TryBinding(accountId, deviceId, out var binding)) return MacOwnKeyPreparation.WrongBinding;
        using var mutex = SecureStoreMutex.TryAcquire("mac-key-preparation:" + _scope);
        if (mutex is null) return MacOwnKeyPreparation.Unavailable;
        try
        {
            var read = ReadArchive(binding, out var archive);
            if (read != MacOwnKeyPreparation.Prepared) return read;
            // archive is non-null here because ReadArchive returns Prepared only after a
            // successful deserialize.
            return decryptExistingPayload(archive!.Values) ? MacOwnKeyPreparation.Prepared : MacOwnKeyPreparation.VerifyFailed;
        }
        catch { return MacOwnKeyPreparation.Unavailable; }
    }

    /// <summary>
    /// Values are keyed by account or file name alone, without a service prefix, while every
    /// "api-token" goes to credentials keyed by its source. Listed legacy names that read NotFound
    /// are skipped.
    /// </summary>
    private MacOwnKeyPreparation Capture(out Dictionary<string, string> values, out Dictionary<string, string> credentials)
    {
        values = new Dictionary<string, string>(StringComparer.Ordinal);
        credentials = new Dictionary<string, string>(StringComparer.Ordinal);
        var services = _keychain.EnumerateOwnKeyServices();
        if (services.IsFailure || services.State != SecureStoreState.Found || services.Value is null) return MacOwnKeyPreparation.Unavailable;
        if (services.Value.Any(service => !IsOwnKeyService(service))) return MacOwnKeyPreparation.Corrupt;
        foreach (var service in services.Value.Append(PrimaryService).Distinct(StringComparer.Ordinal).OrderBy(service => service, StringComparer.Ordinal))
        {
            var enumerated = _keychain.Enumerate(service);
            if (enumerated.Status is not (MacKeychainStatus.Success or MacKeychainStatus.NotFound)) return MacOwnKeyPreparation.Unavailable;
            foreach (var account in enumerated.Accounts)
            {
                if (string.IsNullOrWhiteSpace(account)) return MacOwnKeyPreparation.Corrupt;
                var read = _keychain.Read(service, account);
                if (read.Status != MacKeychainStatus.Success) return MacOwnKeyPreparation.Unavailable;
                // Example: "clipboard-key" under both "VellaTor Launcher" and "VellaTor Launcher
                // Recovery A" writes values["clipboard-key"] twice; equal values pass, and
                // different ones give Conflict.
                var added = account == "api-token"
                    ? Add(credentials, "keychain:" + service, read.Value!) : Add(values, account, read.Value!);
                if (added != MacOwnKeyPreparation.Prepared) return added;
            }
        }
        var names = _legacyFiles.EnumerateSecretNames();
        if (names.State != SecureStoreState.Found) return MacOwnKeyPreparation.Unavailable;
        foreach (var name in names.Value!.Concat(["api-token", "device-e2e-keypair", "clipboard-key"]).Distinct(StringComparer.Ordinal))
        {
            var read = _legacyFiles.ReadSecretState(name);
            if (read.IsFailure) return MacOwnKeyPreparation.Unavailable;
            if (read.State == SecureStoreState.Found)
            {
                var added = name == "api-token"
                    ? Add(credentials, "legacy:api-token-secret", read.Value!) : Add(values, name, read.Value!);
                if (added != MacOwnKeyPreparation.Prepared) return added;
            }
        }
        var token = _legacyFiles.ReadTokenState();
        if (token.IsFailure) return MacOwnKeyPreparation.Unavailable;
        return token.State == SecureStoreState.Found ? Add(credentials, "legacy:api-token-file", token.Value!) : MacOwnKeyPreparation.Prepared;
    }

    /// <summary>
    /// Any non-Found slot read gives Unavailable. The text is first parsed as a document so that a
    /// non-object root, or duplicate property names in the root, Values or RenewableCredentials,
    /// are rejected as Corrupt before typed deserialization. JsonException also maps to Corrupt,
    /// and other exceptions reach the callers' catch as Unavailable.
    /// </summary>
    private MacOwnKeyPreparation ReadArchive(string binding, out Archive? archive)
    {
        archive = null;
        var read = _destination.Read(ArchiveSlot);
        if (read.Status != ContactSecretReadStatus.Found) return MacOwnKeyPreparation.Unavailable;
        try
        {
            using var document = JsonDocument.Parse(read.Value);
            if (document.RootElement.ValueKind != JsonValueKind.Object || Duplicated(document.RootElement)
                || !document.RootElement.TryGetProperty("Values", out var stored) || stored.ValueKind != JsonValueKind.Object || Duplicated(stored))
                return MacOwnKeyPreparation.Corrupt;
            archive = JsonSerializer.Deserialize<Archive>(read.Value);
            if (archive is null || archive.Version is not (1 or 2) || archive.Values is null || archive.Values.Any(x => string.IsNullOrWhiteSpace(x.Key) || string.IsNullOrWhiteSpace(x.Value))) return MacOwnKeyPreparation.Corrupt;
            // Version 2 must carry a RenewableCredentials object with no blank entries and must
            // keep "api-token" out of Values.
            if (archive.Version == 2 && (!document.RootElement.TryGetProperty("RenewableCredentials", out var storedCredentials)
                || storedCredentials.ValueKind != JsonValueKind.Object || Duplicated(storedCredentials) || archive.RenewableCredentials is null
                || archive.RenewableCredentials.Any(x => string.IsNullOrWhiteSpace(x.Key) || string.IsNullOrWhiteSpace(x.Value))
                || archive.Values.ContainsKey("api-token"))) return MacOwnKeyPreparation.Corrupt;
            // A version 1 archive is upgraded in memory only: its "api-token" value moves to
            // credentials under "preparation:v1", and Prepare later writes it as version 2.
            if (archive.Version == 1)
            {
                var credentials = new Dictionary<string, string>(StringComparer.Ordinal);
                if (archive.Values.Remove("api-token", out var token)) credentials.Add("preparation:v1", token);
                archive = archive with { RenewableCredentials = credentials };
            }
            // Binding is checked after structure, so a well-formed archive for another account or
            // device gives WrongBinding, not Corrupt.
            return archive.Binding == binding ? MacOwnKeyPreparation.Prepared : MacOwnKeyPreparation.WrongBinding;
        }
        catch (JsonException) { return MacOwnKeyPreparation.Corrupt; }
    }

    /// <summary>
    /// Blank ids give false with an empty binding. Otherwise the binding is uppercase SHA-256 hex
    /// of the JSON array [scope, trimmed account, trimmed device], so " a " and "a" bind the same.
    /// </summary>
    private bool TryBinding(string accountId, string deviceId, out string binding)
    {
        binding = string.Empty;
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(deviceId)) return false;
        binding = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { _scope, accountId.Trim(), deviceId.Trim() }))));
        return true;
    }

    /// <summary>
    /// True when the object has a property name repeated under ordinal comparison.
    /// </summary>
    private static bool Duplicated(JsonElement value) => value.EnumerateObject().Select(x => x.Name).Distinct(StringComparer.Ordinal).Count() != value.EnumerateObject().Count();

    /// <summary>
    /// Blank name or value gives Corrupt, the same value seen again is accepted, and a different
    /// value for an existing name gives Conflict.
    /// </summary>
    private static MacOwnKeyPreparation Add(Dictionary<string, string> values, string name, string value)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value)) return MacOwnKeyPreparation.Corrupt;
        if (values.TryGetValue(name, out var existing) && existing != value) return MacOwnKeyPreparation.Conflict;
        values[name] = value;
        return MacOwnKeyPreparation.Prepared;
    }

    /// <summary>
    /// Order-independent equality: same count, and every key present in the second with an
    /// ordinally equal value.
    /// </summary>
    private static bool Same(Dictionary<string, string> first, Dictionary<string, string> second) => first.Count == second.Count && first.All(x => second.TryGetValue(x.Key, out var value) && value == x.Value);

    /// <summary>
    /// Accepts PrimaryService exactly, or the recovery prefix with at least one more character.
    /// "VellaTor Launcher Recovery 1" passes, while the bare prefix or null fails.
    /// </summary>
    internal static bool IsOwnKeyService(string service) => service == PrimaryService || (service?.StartsWith("VellaTor Launcher Recovery ", StringComparison.Ordinal) == true && service.Length > "VellaTor Launcher Recovery ".Length);

    /// <summary>
    /// RenewableCredentials is absent in version 1 JSON; ReadArchive fills it with a
    /// with-expression before returning.
    /// </summary>
    private sealed record Archive(int Version, string Binding, Dictionary<string, string> Values, Dictionary<string, string>? RenewableCredentials = null);
}
