/*
 * Builds a verified inventory of captured keychain secrets for one account binding. ValidateAsync
 * checks the profile files and the relay's device row and proves the captured device keypair
 * matches the published key. It then proves each remaining name: the bootstrap api-token against
 * the server, share-link secrets via RetryProofContext, and account- and folder-key values by
 * unwrapping server envelopes with the device key. Proved values become partition slots; unproved
 * or conflicting ones go to quarantine. Before returning, it re-reads the profile files and the
 * retry metadata and checks every expiry, so a change during the network work aborts the result.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Paths;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static partial class MacOwnKeyOwnership
{
    /// <summary>
    /// One instance is created per ValidateAsync call. It loads the retry-intent file once and
    /// shares budgets across all ProveAsync calls: 8 lookups, 32 MiB of plaintext, 2 minutes in
    /// total and 20 seconds per lookup. It also records the metadata digest and the relay expiries
    /// for the final checks.
    /// </summary>
    private sealed class RetryProofContext
    {
        private const int MaximumOperations = 8;
        private const long MaximumTotalPlainBytes = 32L * 1024 * 1024;
        private const int MaximumReplyBytes = 64 * 1024;
        private static readonly TimeSpan MaximumLookupTime = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan MaximumProofTime = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Property names are case-sensitive, and unknown members make deserialization throw. The
        /// constructor's catch then leaves the context with no intents.
        /// </summary>
        private static readonly JsonSerializerOptions StrictWeb = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };

        /// <summary>
        /// The key is the E2E key name derived from account scope and operation ID. ProveAsync
        /// looks intents up by the captured slot name.
        /// </summary>
        private readonly Dictionary<string, ShareLinkRetryIntent> _intents = new(StringComparer.Ordinal);
        private readonly MacOwnKeyBinding _binding;
        private readonly string _metadataPath;
        /// <summary>
        /// This stays null when the file is missing or rejected early. In that case ProveAsync
        /// returns null for every name.
        /// </summary>
        private readonly string? _metadataDigest;
        private readonly List<DateTimeOffset> _proofExpiries = [];
        /// <summary>
        /// The clock starts when ValidateAsync creates the context, before its loop. The 2-minute
        /// budget therefore covers every share-link proof together, not each one separately.
        /// </summary>
        private readonly long _started = Stopwatch.GetTimestamp();
        private int _operations;
        private long _plainBytes;
        private bool _proved;

        internal RetryProofContext(string profile, MacOwnKeyBinding binding, CancellationToken cancellationToken)
        {
            _binding = binding;
            _metadataPath = Path.Combine(profile, "share-link-retry-intent.json");
            byte[]? metadata = null;
            try
            {
                var state = MacOwnKeyCustodyFiles.ReadOwnedSnapshot(_metadataPath, 1024 * 1024, cancellationToken);
                // A missing file is not an error. Intents stay empty and the digest stays null.
                if (state.State != SecureStoreState.Found) return;
                metadata = state.Value!;
                // This decoder throws on invalid UTF-8, which the catch below turns into an empty
                // intent set.
                var metadataText = new UTF8Encoding(false, true).GetString(metadata);
                var parsed = JsonSerializer.Deserialize<IntentState>(MacOwnKeyCustody.Parse<JsonElement>(metadataText), StrictWeb);
                // A null list or more than 64 intents rejects the whole file, with the digest
                // still unset.
                if (parsed?.Intents is null || parsed.Intents.Count > 64) return;
                // The digest is set only after a successful parse. If the loop below throws, the
                // catch clears the intents but leaves this digest set.
                _metadataDigest = MacOwnKeyActivation.Digest(metadataText);
                // Grouping by key name drops every name that two intents share. For example, two
                // entries with the same scope and operation ID make neither usable, instead of one
                // being picked.
                foreach (var group in parsed.Intents.GroupBy(intent => ShareLinkRetryIntentStore.E2eKeyName(intent.AccountScope, intent.OperationId), StringComparer.Ordinal))
                {
                    if (group.Count() == 1 && ValidIntent(group.Single(), binding)) _intents.Add(group.Key, group.Single());
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { _intents.Clear(); }
            finally { if (metadata is not null) CryptographicOperations.ZeroMemory(metadata); }
        }

        private static bool ValidIntent(ShareLinkRetryIntent? intent, MacOwnKeyBinding binding)
        {
            // An intent is accepted only if it is complete, belongs to the bound account, and has
            // the same server after trailing-slash trimming and an absolute file path. Its expiry
            // must be 1 to 8760 hours. The "N" round-trip limits the operation ID to 32 lowercase
            // hex digits, since parsing accepts uppercase but ToString("N") writes lowercase. The
            // content hash must be 64 hex digits of either case.
            return intent is not null && intent.IsComplete && intent.AccountScope == binding.AccountId &&
                intent.ServerUrl?.TrimEnd('/') == binding.ServerUrl && Path.IsPathFullyQualified(intent.FilePath ?? "") &&
                intent.ExpiresInHours is >= 1 and <= 8760 && Guid.TryParseExact(intent.OperationId, "N", out var guid) &&
                intent.OperationId == guid.ToString("N") && intent.ContentHash.Length == 64 && intent.ContentHash.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// The method returns null whenever ownership is not proved, including after relay or file
        /// errors. Only cancellation of the caller's token propagates. The value must decode to 40
        /// bytes, which are passed to the encryptor as the first 32 and the remaining 8.
        /// </summary>
        internal async Task<(string Source, string Evidence)?> ProveAsync(
            HttpClient http,
            string server,
            string name,
            string value,
            CancellationToken cancellationToken)
        {
            // Budgets are checked before any work. A name with no matching intent also returns
            // null.
            if (_metadataDigest is null || !_intents.TryGetValue(name, out var intent) || _operations >= MaximumOperations ||
                _plainBytes >= MaximumTotalPlainBytes) return null;
            cancellationToken.ThrowIfCancellationRequested();
            // The per-lookup deadline is the smaller of the remaining overall budget and 20
            // seconds. For example, after 1 minute 50 seconds have elapsed it is 10 seconds.
            var remaining = MaximumProofTime - Stopwatch.GetElapsedTime(_started);
            if (remaining <= TimeSpan.Zero) return null;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(remaining < MaximumLookupTime ? remaining : MaximumLookupTime);
            var proofToken = deadline.Token;
            byte[]? packed = null;
            byte[]? plaintext = null;
            try
            {
                packed = Convert.FromBase64String(value);
                // A value of the wrong length is rejected before the counter rises, so it uses no
                // lookup budget.
                if (packed.Length != 40) return null;
                _operations++;
                // ResponseHeadersRead lets ReadReplyAsync apply the 64 KiB cap before the body is
                // buffered.
                using var response = await http.GetAsync(server + "/share-links/lookup?operationId=" + Uri.EscapeDataString(intent.OperationId) + "&route=chunked&includePublicToken=false", HttpCompletionOption.ResponseHeadersRead, proofToken);
                if (!response.IsSuccessStatusCode) return null;
                var reply = await ReadReplyAsync(response.Content, proofToken);
                var root = MacOwnKeyCustody.Parse<JsonElement>(reply);
                // The reply must name the same operation, use the chunked route and be link-ready.
                // It must carry the placeholder file name, a non-empty activity ID, encryption
                // version 1, a positive size and an unexpired expiry parsed with the invariant
                // culture.
                if (Field("operationId", ref root) != intent.OperationId || Field("route", ref root) != "chunked" ||
                    Field("status", ref root) != "link-ready" || Field("originalFileName", ref root) != "encrypted-file" ||
                    string.IsNullOrWhiteSpace(Field("activityId", ref root)) ||
                    !root.TryGetProperty("encryptionVersion", out var encryptionVersion) || !encryptionVersion.TryGetInt32(out var encryptionVersionNumber) ||
                    encryptionVersionNumber != 1 || !root.TryGetProperty("sizeBytes", out var sizeElement) || !sizeElement.TryGetInt64(out var wireSize) ||
                    wireSize <= 0 || !DateTimeOffset.TryParse(Field("expiresAtUtc", ref root), CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry) || expiry <= DateTimeOffset.UtcNow) return null;
                var wireHash = Field("contentHash", ref root);
                // Recipients are compared after trimming and lowercasing. Blank on both sides
                // normalizes to null on both, which counts as a match.
                if (wireHash is null || wireHash.Length != 64 || !wireHash.All(Uri.IsHexDigit) ||
                    NormalizeRecipient(Field("recipientEmail", ref root)) != NormalizeRecipient(intent.RecipientEmail))
                    return null;
                // This rebuilds the share-link fingerprint from the relay's size and hash, the
                // intent's expiry hours and recipient, and the bound account and device.
                var expectedFingerprint = SendOperationFingerprint.ComputeShareLink(new SendOperation.FileToLink(
                    new SendFileIdentity("verified-private-snapshot", "encrypted-file", wireSize, wireHash),
                    new SendDestination.ShareLink(new SendShareLinkOptions(intent.ExpiresInHours, 10, intent.RecipientEmail)), null),
                    _binding.AccountId, _binding.DeviceId, SendShareLinkLookupRoute.Chunked);
                // Convert.ToHexString produces uppercase hex, and the comparison below is exact.
                // The relay's fingerprint must therefore be uppercase.
                var receipt = SHA256.HashData(Encoding.UTF8.GetBytes("share-link-e2e-version\n1\n" + expectedFingerprint));
                if (Field("fingerprint", ref root) != Convert.ToHexString(receipt)) return null;
                // The read limit is the smaller of 8 MiB and the remaining total budget. For
                // example, with 30 MiB already read the limit is 2 MiB.
                var snapshot = MacOwnKeyCustodyFiles.ReadOwnedSnapshot(intent.FilePath, (int)Math.Min(8 * 1024 * 1024, MaximumTotalPlainBytes - _plainBytes), proofToken);
                if (snapshot.State != SecureStoreState.Found) return null;
                plaintext = snapshot.Value!;
                // Bytes are counted before the hash check, so files that fail the check still use
                // budget.
                _plainBytes += plaintext.Length;
                var contentHash = Convert.ToHexString(SHA256.HashData(plaintext));
                // The comparison ignores case because ToHexString is uppercase while the stored
                // hash may be lowercase.
                if (!contentHash.Equals(intent.ContentHash, StringComparison.OrdinalIgnoreCase)) return null;
                using var source = new MemoryStream(plaintext, writable: false);
                // The file is encrypted again into Stream.Null, because only the output's wire
                // size and hash are compared with what the relay reports. The file name is
                // normalized to NFC first.
                var output = await ShareLinkE2eProtocol.EncryptAsync(source, Stream.Null, Path.GetFileName(intent.FilePath).Normalize(NormalizationForm.FormC), plaintext.Length, contentHash, packed.AsMemory(0, 32), packed.AsMemory(32), proofToken);
                if (output.WireSizeBytes != wireSize || !output.WireHash.Equals(wireHash, StringComparison.OrdinalIgnoreCase)) return null;
                // The expiry is kept for ValidateValidity. The evidence joins the metadata digest,
                // the reply digest and the wire hash with newlines.
                _proved = true;
                _proofExpiries.Add(expiry);
                return ("verified-retry-intent", _metadataDigest + "\n" + MacOwnKeyActivation.Digest(reply) + "\n" + output.WireHash);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch { return null; }
            finally { if (packed is not null) CryptographicOperations.ZeroMemory(packed); if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext); }
        }

        /// <summary>
        /// The metadata is re-read only if some proof succeeded. A missing file throws IOException,
        /// and any change in content throws InvalidDataException.
        /// </summary>
        internal void ValidateUnchanged(CancellationToken cancellationToken)
        {
            if (!_proved) return;
            var state = MacOwnKeyCustodyFiles.ReadOwnedSnapshot(_metadataPath, 1024 * 1024, cancellationToken);
            if (state.State != SecureStoreState.Found) throw new IOException("Verified retry ownership metadata became unavailable.");
            try
            {
                var text = new UTF8Encoding(false, true).GetString(state.Value!);
                if (MacOwnKeyActivation.Digest(text) != _metadataDigest) throw new InvalidDataException("Verified retry ownership metadata changed.");
            }
            finally
            {
                // The bytes are zeroed even when the digest check throws.
                CryptographicOperations.ZeroMemory(state.Value!);
            }
        }

        internal void ValidateValidity()
        {
            // Expiry times come from the relay replies. One that has passed by the end of
            // validation voids the whole result.
            if (_proofExpiries.Any(expiry => expiry <= DateTimeOffset.UtcNow))
                throw new InvalidDataException("Verified retry ownership evidence expired.");
        }

        private record IntentState(List<ShareLinkRetryIntent> Intents);

        private static string? NormalizeRecipient(string? recipient) => string.IsNullOrWhiteSpace(recipient) ? null : recipient.Trim().ToLowerInvariant();

        /// <summary>
        /// A missing or non-string property yields null, which then fails the string comparisons in
        /// ProveAsync.
        /// </summary>
        private static string? Field(string field, ref JsonElement root) =>
            root.TryGetProperty(field, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

        /// <summary>
        /// A declared length over 64 KiB is rejected at once. Counting bytes during the read also
        /// enforces the cap when Content-Length is missing, and invalid UTF-8 throws.
        /// </summary>
        private static async Task<string> ReadReplyAsync(HttpContent content, CancellationToken cancellationToken)
        {
            if (content.Headers.ContentLength is > MaximumReplyBytes)
                throw new InvalidDataException("Retry proof response is oversized.");
            await using var source = await content.ReadAsStreamAsync(cancellationToken);
            using var reply = new MemoryStream();
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = await source.ReadAsync(buffer, cancellationToken)) != 0)
                {
                    if (reply.Length + count > MaximumReplyBytes)
                        throw new InvalidDataException("Retry proof response is oversized.");
                    reply.Write(buffer, 0, count);
                }
                // GetBuffer can be longer than the written data, so only the first Length bytes
                // are decoded.
                return new UTF8Encoding(false, true).GetString(reply.GetBuffer(), 0, checked((int)reply.Length));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(buffer);
                // The whole backing buffer is zeroed, including unused capacity.
                CryptographicOperations.ZeroMemory(reply.GetBuffer());
            }
        }
    }
    /// <summary>
    /// The method throws InvalidDataException or IOException when the binding, session or device
    /// identity fails. Single items that cannot be proved go to quarantine instead. The result
    /// counts the slots plus one for the device keypair, along with the number of quarantined
    /// items.
    /// </summary>
    internal static async Task<MacCustodyOwnedInventory> ValidateAsync(
        MacOwnKeyBinding binding,
        MacOwnKeyCapturedSnapshot snapshot,
        string profile,
        string? bootstrapValueSha256,
        CancellationToken cancellationToken,
        HttpMessageHandler? handler = null)
    {
        if (!binding.IsValid) throw new InvalidDataException("An authenticated custody owner is required.");
        var sessionText = ReadBounded(Path.Combine(profile, "account-session.json"));
        var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(sessionText, Web);
        var settingsText = ReadBounded(Path.Combine(profile, "launcher-settings.json"));
        var settings = JsonSerializer.Deserialize<LauncherSettings>(settingsText, Web);
        // These are the same session and settings checks as in keyless enrollment.
        if (session is null || settings is null || session.OwnerUserId != binding.AccountId ||
            session.DeviceId != binding.DeviceId || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddSeconds(20) ||
            string.IsNullOrWhiteSpace(session.AccessToken) || !binding.AllowsRequestOrigin(session.ServerUrl) ||
            settings.UserId != binding.AccountId || settings.DeviceId != binding.DeviceId ||
            settings.ServerUrl?.Trim().TrimEnd('/') != binding.ServerUrl || settings.SignedOutDeliberately ||
            ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId)
        {
            throw new InvalidDataException("The approved account session is unavailable or expired.");
        }
        using var http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromSeconds(20);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        http.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
        var api = RelayEndpointResolver.ResolveApiBaseUrl(binding.ServerUrl);
        using var response = await http.GetAsync(api + "/me/devices", cancellationToken);
        // A non-success reply here becomes InvalidDataException rather than an HTTP exception.
        if (!response.IsSuccessStatusCode) throw new InvalidDataException("The account or device authorization is no longer valid.");
        var document = await response.Content.ReadFromJsonAsync<AccountDevicesResponse>(Web, cancellationToken);
        var current = document?.Devices.SingleOrDefault(item => item.DeviceId == binding.DeviceId);
        // Unlike keyless enrollment, the device row must already carry a published E2E key.
        if (document?.UserId != binding.AccountId || current is null || current.IsRevoked ||
            string.IsNullOrWhiteSpace(current.E2ePublicKey))
            throw new InvalidDataException("The live device binding is unavailable.");
        // Items with the same name from different keychain services fall into one group.
        var groups = snapshot.Items.GroupBy(item => item.Name, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        // Several copies of the device keypair are allowed only if every copy holds the same
        // value.
        if (!groups.TryGetValue("device-e2e-keypair", out var deviceIdentity) ||
            deviceIdentity.Select(item => item.Value).Distinct(StringComparer.Ordinal).Count() != 1)
            throw new InvalidDataException("The existing device identity is unavailable or conflicts.");
        using var current_private = DeviceKeyPair.FromPrivateKeyBase64(deviceIdentity[0].Value);
        using var ecdh = ECDiffieHellman.Create();
        ecdh.ImportSubjectPublicKeyInfo(Convert.FromBase64String(current_private.ExportPublicKeyBase64()), out _);
        // The derived public key must equal the relay's published key as an exact base64 string,
        // and must be P-256 at 256 bits.
        if (current_private.ExportPublicKeyBase64() != current.E2ePublicKey || ecdh.KeySize != 256 ||
            ecdh.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            throw new InvalidDataException("The stored private identity does not match the authenticated device.");
        // The digest binds the partition, the snapshot, the published key, the token's digest, its
        // exact expiry in round-trip "O" format, and the settings text. Refreshing the token
        // changes it.
        var approvedDigest = MacOwnKeyActivation.Digest(JsonSerializer.Serialize(new[] {
            binding.PartitionId, snapshot.SnapshotDigest, current.E2ePublicKey, MacOwnKeyActivation.Digest(session.AccessToken),
            session.AccessTokenExpiresAtUtc.ToString("O"), MacOwnKeyActivation.Digest(settingsText) }));
        var prefix = "account-key." + MacOwnKeyActivation.Digest(binding.AccountId) + ".v";
        string Canonical(string slotName) => MacOwnKeyCustody.CanonicalAccountSlotName(slotName, binding);
        // The device keypair slot is bound by the device-ID digest; every other slot is bound by
        // the partition ID. The source digest covers every captured copy of the name, and the
        // evidence is stored as a digest.
        MacOwnKeySlot CaptureSlot(string slotName, string slotValue, string proof, string evidence) => new(
            slotValue,
            proof,
            slotName == "device-e2e-keypair" ? MacOwnKeyActivation.Digest(binding.DeviceId) : binding.PartitionId,
            GrantApprovalInput(groups[slotName]),
            MacOwnKeyActivation.Digest(evidence));
        // Alias names, and account-scoped versioned key names, are grouped by canonical slot name
        // before any proving. If one canonical name holds more than one distinct value across its
        // aliases, the whole call aborts.
        foreach (var group in groups.Where(group => Canonical(group.Key) != group.Key || (group.Key.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(group.Key[prefix.Length..], out var version) && version >= 0)).GroupBy(group => Canonical(group.Key), StringComparer.Ordinal))
        {
            if (group.SelectMany(group => group.Value).Select(item => item.Value).Distinct(StringComparer.Ordinal).Count() > 1)
                throw new InvalidDataException("Captured account-key aliases conflict.");
        }
        var slots = new Dictionary<string, MacOwnKeySlot>(StringComparer.Ordinal);
        var quarantine = new List<MacOwnKeyQuarantine>();
        // The context is built once, before the loop, so its lookup, byte and time budgets span
        // every share-link name.
        var retryProof = new RetryProofContext(profile, binding, cancellationToken);
        // Ordinal order makes processing deterministic, including which share-link names reach the
        // 8-lookup cap and which alias wins at the overwrite below.
        foreach (var (name, items) in groups.OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (name == "device-e2e-keypair") continue;
            if (name == "api-token")
            {
                // With no approved bootstrap hash nothing matches, and every api-token copy is
                // quarantined.
                var credential = items.Where(item => bootstrapValueSha256 is not null && MacOwnKeyActivation.Digest(item.Value) == bootstrapValueSha256).ToArray();
                if (bootstrapValueSha256 is not null)
                {
                    if (credential.Length == 0) throw new InvalidDataException("The current bootstrap credential source changed.");
                    // A separate client without the bearer token is used, so the request
                    // authenticates only through X-Api-Token. A successful GET of /folders proves
                    // the first matching copy.
                    using var request = new HttpRequestMessage(HttpMethod.Get, api + "/folders");
                    request.Headers.Authorization = null;
                    request.Headers.Add("X-Api-Token", credential[0].Value);
                    using var bootstrapHttp = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
                    bootstrapHttp.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
                    using var bootstrapResponse = await bootstrapHttp.SendAsync(request, cancellationToken);
                    if (!bootstrapResponse.IsSuccessStatusCode)
                        throw new InvalidDataException("The current bootstrap credential is not valid for this server.");
                    slots.Add(name, CaptureSlot(name, credential[0].Value, "verified-server-bootstrap", api));
                }
                // Every copy whose digest differs from the approved hash is quarantined. Matching
                // copies are neither quarantined nor stored twice.
                quarantine.AddRange(items.Where(item => bootstrapValueSha256 is null || MacOwnKeyActivation.Digest(item.Value) != bootstrapValueSha256).Select(item => new MacOwnKeyQuarantine(item.Service, item.Name, item.Value, item.SourceDigest)));
                continue;
            }
            // When one name holds differing values, every copy of it is quarantined without any
            // attempt at proof.
            if (items.Select(item => item.Value).Distinct(StringComparer.Ordinal).Count() != 1)
            {
                quarantine.AddRange(items.Select(item => new MacOwnKeyQuarantine(item.Service, item.Name, item.Value, item.SourceDigest)));
                continue;
            }
            var value = items[0].Value;
            // Share-link names are proved through the retry context and all other names through
            // envelope unwrapping. A null proof sends every copy to quarantine.
            var proof = name.StartsWith("sharelink-e2e-v1-", StringComparison.Ordinal)
                ? await retryProof.ProveAsync(http, api, name, value, cancellationToken)
                : await ProveContentAsync(http, api, binding, current_private, name, value, cancellationToken);
            if (proof is null)
                quarantine.AddRange(items.Select(item => new MacOwnKeyQuarantine(item.Service, item.Name, item.Value, item.SourceDigest)));
            else
            {
                var canonical = Canonical(name);
                // The source digest covers every captured group that maps to the same canonical
                // slot, not just this name.
                var slot = CaptureSlot(name, value, proof.Value.Item1, proof.Value.Item2) with
                {
                    SourceDigest = GrantApprovalInput(groups.Where(group => Canonical(group.Key) == canonical).SelectMany(group => group.Value))
                };
                // A later alias that proves a different value aborts the call. A later alias with
                // the same value replaces the earlier slot.
                if (slots.TryGetValue(canonical, out var known) && known.Value != value)
                    throw new InvalidDataException("Verified account-key aliases conflict.");
                slots[canonical] = slot;
            }
        }
        // This catches the case where no api-token items were captured at all, which the loop
        // never visits.
        if (bootstrapValueSha256 is not null && !slots.ContainsKey("api-token"))
            throw new InvalidDataException("The approved current bootstrap credential is absent from the fresh source.");
        // The files are re-read after the network work, so a session change during verification
        // aborts.
        if (ReadBounded(Path.Combine(profile, "account-session.json")) != sessionText ||
            ReadBounded(Path.Combine(profile, "launcher-settings.json")) != settingsText ||
            ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId)
            throw new InvalidDataException("The custody owner changed during verification.");
        retryProof.ValidateUnchanged(cancellationToken);
        // Generation, slot binding and partition get fresh GUIDs on each call. The device slot's
        // evidence is the digest of the published key.
        var source = new MacOwnKeyGenerationState(1, Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), binding.PartitionId,
            new() { ["device-e2e-keypair"] = CaptureSlot("device-e2e-keypair", deviceIdentity[0].Value, "preserved-device-identity", current.E2ePublicKey) },
            new() { [binding.PartitionId] = new MacOwnKeyPartition(binding, Guid.NewGuid().ToString("D"), slots, false) }, quarantine, [], [], "");
        // The evidence summary lists slots sorted by name and quarantine sorted by service and
        // then name, with value digests instead of values. The random GUIDs in source are not part
        // of it.
        var evidenceDigest = MacOwnKeyActivation.Digest(string.Concat(approvedDigest, "\n", JsonSerializer.Serialize(new
        {
            partitionId = binding.PartitionId,
            partition = slots.OrderBy(slot => slot.Key, StringComparer.Ordinal).Select(slot => new
            {
                name = slot.Key,
                valueDigest = MacOwnKeyActivation.Digest(slot.Value.Value),
                slot.Value.BindingId,
                slot.Value.SourceDigest,
                slot.Value.OwnershipProof,
                slot.Value.EvidenceDigest
            }),
            quarantine = quarantine.OrderBy(item => item.Service, StringComparer.Ordinal).ThenBy(item => item.Name, StringComparer.Ordinal)
                .Select(item => new { item.Service, item.Name, item.SourceDigest, valueDigest = MacOwnKeyActivation.Digest(item.Value) })
        })));
        cancellationToken.ThrowIfCancellationRequested();
        // Expiry checks come last, after all network work, so time spent proving is taken into
        // account.
        retryProof.ValidateValidity();
        if (session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddSeconds(20))
            throw new InvalidDataException("The approved account session expired during verification.");
        return new(source, evidenceDigest, slots.Count + 1, quarantine.Count);
    }

    /// <summary>
    /// Only account-key and folder-key names can be proved here; any other name returns null. A
    /// success returns a label with the raw envelope body as evidence.
    /// </summary>
    private static async Task<(string, string)?> ProveContentAsync(HttpClient http, string server, MacOwnKeyBinding binding, DeviceKeyPair pair, string name, string value, CancellationToken ct)
    {
        try
        {
            if (name.StartsWith("account-key.", StringComparison.Ordinal) && !name.EndsWith(".claimed-account", StringComparison.Ordinal))
            {
                var accountDigest = MacOwnKeyActivation.Digest(binding.AccountId);
                // Both the account-scoped form "account-key.<account digest>.v<N>" and the plain
                // "account-key.v<N>" are accepted. N must be a non-negative integer, or the method
                // returns null.
                var prefix = name.StartsWith("account-key." + accountDigest + ".v", StringComparison.Ordinal) ? "account-key." + accountDigest + ".v" : "account-key.v";
                if (!name.StartsWith(prefix, StringComparison.Ordinal) || !int.TryParse(name[prefix.Length..], out var version) || version < 0) return null;
                using var response = await http.GetAsync($"{server}/me/account-key-envelope?keyVersion={version}", ct);
                // 204 means no envelope exists for this version, so ownership is not proved.
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
                // Any other failing status throws HttpRequestException, which the catch below
                // rethrows, aborting the whole ValidateAsync.
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStringAsync(ct);
                using var json = JsonDocument.Parse(body);
                var root = json.RootElement;
                // A missing property throws and is caught as null; a version mismatch also gives
                // null.
                if (root.GetProperty("keyVersion").GetInt32() != version) return null;
                var sealed_ = new AccountKeyEnvelope.Sealed(root.GetProperty("ephemeralPublicKey").GetString()!, root.GetProperty("ciphertext").GetString()!, root.GetProperty("nonce").GetString()!);
                // The envelope is unwrapped with the device keypair, bound to account, version and
                // device. The result must equal the captured base64 value exactly.
                return AccountKeyEnvelope.Unwrap(sealed_, pair, binding.AccountId, version, binding.DeviceId).ToBase64() == value
                    ? ("account-key-envelope", body) : null;
            }
            if (!name.StartsWith("folder-key.", StringComparison.Ordinal)) return null;
            var folderId = name["folder-key.".Length..];
            using (var members = await http.GetAsync($"{server}/folders/{Uri.EscapeDataString(folderId)}/members", ct))
            {
                if (!members.IsSuccessStatusCode) return null;
                var membership = await members.Content.ReadFromJsonAsync<FolderMembersResponse>(Web, ct);
                // A failed member lookup returns null instead of throwing. The account must be
                // listed with a status other than pending, removed or revoked.
                if (membership is null || !membership.Members.Any(member => member.UserId == binding.AccountId && member.Status is not ("pending" or "removed" or "revoked"))) return null;
            }
            using var envelopeResponse = await http.GetAsync(server + "/me/folder-key-envelope?folderId=" + Uri.EscapeDataString(folderId), ct);
            if (envelopeResponse.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
            envelopeResponse.EnsureSuccessStatusCode();
            var text = await envelopeResponse.Content.ReadAsStringAsync(ct);
            using var envelopeDocument = JsonDocument.Parse(text);
            var element = envelopeDocument.RootElement;
            // An envelope without keyVersion is treated as version 1.
            var keyVersion = element.TryGetProperty("keyVersion", out var versionElement) ? versionElement.GetInt32() : 1;
            var sealedFolder = new FolderKeyEnvelope.Sealed(element.GetProperty("ephemeralPublicKey").GetString()!, element.GetProperty("ciphertext").GetString()!, element.GetProperty("nonce").GetString()!);
            return FolderKeyEnvelope.Unwrap(sealedFolder, pair, folderId, keyVersion, binding.DeviceId).ToBase64() == value ? ("authenticated-folder-ciphertext", text) : null;
        }
        catch (OperationCanceledException) { throw; }
        // Cancellation already represents that the user knowingly cancelled activation.
        // Reclassifying it as ordinary inconclusive proof would continue network work.
        catch (HttpRequestException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// This throws IOException when the file cannot be read through FolderSessionPathSafety or its
    /// UTF-8 size is over 1 MiB.
    /// </summary>
    private static string ReadBounded(string path)
    {
        if (!FolderSessionPathSafety.TryReadTextFile(path, out var text) || Encoding.UTF8.GetByteCount(text) > 1024 * 1024)
            throw new IOException("The current account metadata is unavailable.");
        return text;
    }
}
