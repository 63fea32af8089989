/*
 * Checks that a device with no published end-to-end key may enroll one, builds its first custody
 * state, and re-checks a live binding against an earlier approval.
 * VerifyKeylessDeviceEnrollmentAsync matches the profile's session, settings and owner files to
 * the binding. It then has the relay confirm either a bare device row or an account with no key
 * history, re-reads the files to catch changes, and returns an approval digest tied to the
 * candidate public key. BuildKeylessDeviceState folds that approval into a one-generation state
 * holding only the device keypair slot and an empty partition. VerifyLiveBindingAsync reruns
 * ValidateAsync and compares its approval digest.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

internal static partial class MacOwnKeyOwnership
{
    /// <summary>
    /// Any failure inside ValidateAsync surfaces as an exception, not as false. False means only
    /// that the inventory was built but its ApprovalSha256 differs from the expected value.
    /// </summary>
    internal static async Task<bool> VerifyLiveBindingAsync(
        MacOwnKeyBinding binding,
        MacOwnKeyCapturedSnapshot snapshot,
        string profile,
        string? bootstrapValueSha256,
        string expectedApproval,
        CancellationToken cancellationToken)
    {
        var inventory = await ValidateAsync(binding, snapshot, profile, bootstrapValueSha256, cancellationToken);
        return inventory.ApprovalSha256 == expectedApproval;
    }

    internal static MacOwnKeyGenerationState BuildKeylessDeviceState(
        MacOwnKeyBinding binding,
        string privateDeviceKey,
        string approvalSha256,
        bool unresolvedLegacyContent = true)
    {
        // The check runs before the private key is parsed. The DeviceKeyPair created next is
        // disposed when the method returns.
        if (!binding.IsValid || string.IsNullOrWhiteSpace(approvalSha256))
            throw new InvalidDataException("Keyless device enrollment input is invalid.");
        using var pair = DeviceKeyPair.FromPrivateKeyBase64(privateDeviceKey);
        _ = pair.ExportPublicKeyBase64();
        // These are three fresh random GUIDs in hyphenated "D" form. Because the generation ID
        // goes into both the proof and the evidence, two calls with the same key and approval
        // still give different digests.
        var generationId = Guid.NewGuid().ToString("D");
        var slotBindingId = Guid.NewGuid().ToString("D");
        var partitionId = Guid.NewGuid().ToString("D");
        // The device-ID digest takes the same position that CaptureSlot in ValidateAsync gives the
        // device keypair slot, so both paths bind that slot the same way.
        var slotValueDigest = MacOwnKeyActivation.Digest(binding.DeviceId);
        // Serializing the parts as a JSON string array fixes their order and escaping, so one
        // field's text cannot shift into the next. The private key enters only as its digest.
        var slotProof = MacOwnKeyActivation.Digest(JsonSerializer.Serialize(new[]
        {
            "current-generation", generationId, "device-e2e-keypair",
            MacOwnKeyActivation.Digest(privateDeviceKey)
        }));
        // The evidence chains generation, slot binding, value digest, proof and approval, so a
        // change to any of them changes the evidence.
        var slotEvidence = MacOwnKeyActivation.Digest(JsonSerializer.Serialize(new[]
        {
            "created-in-verified-generation", generationId, slotBindingId, slotValueDigest,
            "device-e2e-keypair", slotProof, approvalSha256
        }));
        var slot = new MacOwnKeySlot(privateDeviceKey, "created-in-verified-generation",
            slotValueDigest, slotProof, slotEvidence);
        // The partition gets its own GUID but starts with no slots. It is flagged with
        // unresolvedLegacyContent, which defaults to true; ValidateAsync builds its partition with
        // false.
        var partition = new MacOwnKeyPartition(
            binding,
            partitionId,
            new Dictionary<string, MacOwnKeySlot>(StringComparer.Ordinal),
            unresolvedLegacyContent);
        // The state is generation 1. It holds the device keypair under "device-e2e-keypair" and
        // the partition keyed by binding.PartitionId, with the three lists and the final string
        // empty.
        return new MacOwnKeyGenerationState(
            1,
            generationId,
            slotBindingId,
            binding.PartitionId,
            new Dictionary<string, MacOwnKeySlot>(StringComparer.Ordinal) { ["device-e2e-keypair"] = slot },
            new Dictionary<string, MacOwnKeyPartition>(StringComparer.Ordinal) { [binding.PartitionId] = partition },
            [],
            [],
            [],
            string.Empty);
    }

    /// <summary>
    /// The method returns an approval digest and throws InvalidDataException when any binding check
    /// fails. A supplied handler replaces the default SocketsHttpHandler, which does not follow
    /// redirects. keychainOverride is used only by the local legacy-key check.
    /// </summary>
    internal static async Task<string> VerifyKeylessDeviceEnrollmentAsync(
        MacOwnKeyBinding binding,
        string privateDeviceKey,
        string profile,
        CancellationToken cancellationToken,
        HttpMessageHandler? handler = null,
        bool requireEmptyFreshAccount = false,
        IMacGenericPasswordApi? keychainOverride = null)
    {
        // The raw texts are kept so that they can be compared exactly after the network calls and
        // digested into the result.
        var sessionText = ReadBounded(Path.Combine(profile, "account-session.json"));
        var settingsText = ReadBounded(Path.Combine(profile, "launcher-settings.json"));
        var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(sessionText, Web);
        var settings = JsonSerializer.Deserialize<LauncherSettings>(settingsText, Web);
        // The token must stay valid for more than 20 seconds from now. For example, a token
        // expiring 15 seconds from now is rejected. The settings URL is trimmed of whitespace and
        // trailing slashes before the exact comparison.
        if (!binding.IsValid || session is null || settings is null || session.OwnerUserId != binding.AccountId ||
            session.DeviceId != binding.DeviceId || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddSeconds(20) ||
            string.IsNullOrWhiteSpace(session.AccessToken) || !binding.AllowsRequestOrigin(session.ServerUrl) ||
            settings.UserId != binding.AccountId || settings.DeviceId != binding.DeviceId ||
            settings.ServerUrl?.Trim().TrimEnd('/') != binding.ServerUrl || settings.SignedOutDeliberately ||
            ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId)
        {
            throw new InvalidDataException("The keyless enrollment account/session binding is not verified.");
        }
        // The public key is derived from the candidate private key and imported again as
        // SubjectPublicKeyInfo, so that its size and curve can be checked. Only 256-bit NIST P-256
        // keys pass.
        using var pair = DeviceKeyPair.FromPrivateKeyBase64(privateDeviceKey);
        var publicKey = pair.ExportPublicKeyBase64();
        using var key = ECDiffieHellman.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        var curve = key.ExportParameters(false).Curve.Oid.Value;
        if (key.KeySize != 256 || curve != ECCurve.NamedCurves.nistP256.Oid.Value)
            throw new InvalidDataException("The candidate device identity is invalid.");
        // With the default handler a 3xx reply is not followed, so in the device-row branch it
        // fails EnsureSuccessStatusCode. Each request has a 20-second timeout.
        using var http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        http.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
        // Fresh-account mode swaps the device-row check for two others: no legacy keys may exist
        // locally, and the relay must confirm the account is empty.
        if (requireEmptyFreshAccount)
        {
            if (!HasZeroLocalLegacyKeys(profile, keychainOverride, cancellationToken) ||
                !await RelayConfirmsEmptyFreshAccountAsync(http, binding, cancellationToken))
                throw new InvalidDataException("The account or local profile already has existing key history.");
        }
        else using (var response = await http.GetAsync(RelayEndpointResolver.ResolveApiBaseUrl(binding.ServerUrl) + "/me/devices", cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            var document = await response.Content.ReadFromJsonAsync<AccountDevicesResponse>(Web, cancellationToken);
            // SingleOrDefault throws if the device ID appears twice. The row must exist, must not
            // be revoked, and must have a blank E2ePublicKey, which is the opposite of what
            // ValidateAsync requires.
            var device = document?.Devices.SingleOrDefault(item => item.DeviceId == binding.DeviceId);
            if (document?.UserId != binding.AccountId || device is null || device.IsRevoked || !string.IsNullOrWhiteSpace(device.E2ePublicKey))
                throw new InvalidDataException("This device row already has a published identity or is unavailable.");
        }
        // The files are re-read after the awaits, so a sign-in, sign-out or token refresh during
        // verification aborts enrollment instead of approving stale context.
        if (ReadBounded(Path.Combine(profile, "account-session.json")) != sessionText ||
            ReadBounded(Path.Combine(profile, "launcher-settings.json")) != settingsText ||
            ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId)
        {
            throw new InvalidDataException("The keyless enrollment context changed during verification.");
        }
        // The purpose string makes fresh-account approvals differ from device-enrollment
        // approvals. Rewriting either profile file changes its digest, and so changes the
        // approval.
        var purpose = requireEmptyFreshAccount ? "keyless-fresh-account-v1" : "keyless-device-enrollment-v1";
        return MacOwnKeyActivation.Digest(JsonSerializer.Serialize(new[] { purpose, binding.PartitionId, publicKey, MacOwnKeyActivation.Digest(sessionText), MacOwnKeyActivation.Digest(settingsText) }));
    }

    /// <summary>
    /// Source digests are sorted ordinally before serializing, so the result does not depend on
    /// capture order. Duplicates are kept, and empty input digests "[]".
    /// </summary>
    internal static string GrantApprovalInput(IEnumerable<MacOwnKeyCapturedItem> sources) =>
        MacOwnKeyActivation.Digest(JsonSerializer.Serialize(sources.Select(item => item.SourceDigest).Order(StringComparer.Ordinal).ToArray()));
}
