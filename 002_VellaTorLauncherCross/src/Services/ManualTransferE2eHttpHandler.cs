using System.Text.Json;
using System.Text.Json.Nodes;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Sends own-device encrypted transfer calls for one client: each request first checks the
/// client's session is still current (and the caller's <c>check</c>, when given), and the manual
/// batch paths carry the encrypted-transfer header. Transport failures are reported, then rethrown.
/// The receiving side reads through it as plain: the incoming list's rows get the logical length,
/// hash and note their key envelopes seal, and an item's content comes back opened.
/// </summary>
internal sealed class ManualTransferE2eHttpHandler(
    ManualTransferE2eClient e2e,
    Action<Exception>? diagnostics = null,
    Action<CancellationToken>? check = null)
    : DelegatingHandler
{
    private const string BatchPrefix = "/manual-transfer-batches";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        check?.Invoke(ct);
        e2e.CheckCurrent(ct);
        if (request.RequestUri?.AbsolutePath.StartsWith(BatchPrefix, StringComparison.Ordinal) == true
            && !request.Headers.Contains("X-VellaTor-Manual-E2E"))
            request.Headers.Add("X-VellaTor-Manual-E2E", "1");
        HttpResponseMessage response;
        try { response = await base.SendAsync(request, ct); }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            diagnostics?.Invoke(ex);
            throw;
        }
        if (request.Method != HttpMethod.Get || !response.IsSuccessStatusCode) return response;
        var segments = request.RequestUri!.AbsolutePath.Trim('/').Split('/');
        if (segments is ["manual-transfers", "incoming"])
            response.Content = new StringContent(OpenIncomingRows(await response.Content.ReadAsStringAsync(ct)), System.Text.Encoding.UTF8, "application/json");
        else if (segments is ["manual-transfers", var id, "content"] && e2e.IsIncomingListed(Uri.UnescapeDataString(id)))
        {
            await using var wire = await response.Content.ReadAsStreamAsync(ct);
            var plainPath = await e2e.DecryptIncomingAsync(Uri.UnescapeDataString(id), wire, ct);
            response.Content = new StreamContent(new FileStream(plainPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
                FileOptions.Asynchronous | FileOptions.DeleteOnClose));
        }
        return response;
    }

    /// <summary>Each row with a key envelope is rewritten with what it seals; the envelope itself is not handed on.</summary>
    private string OpenIncomingRows(string json)
    {
        var root = JsonNode.Parse(json);
        var rows = root as JsonArray ?? root?["transfers"] as JsonArray;
        foreach (var row in rows?.OfType<JsonObject>() ?? [])
        {
            if (row["e2e"]?.GetValue<string>() is not { Length: > 0 } sealedText || row["id"]?.GetValue<string>() is not { } id) continue;
            ManualTransferLogical logical;
            // A row this device cannot open stays as listed: its bytes then fail verification and are not acked.
            try
            {
                logical = e2e.OpenIncomingItem(id, JsonSerializer.Deserialize<ManualTransferKeyEnvelope>(sealedText, ManualTransferE2eProtocol.Json)
                    ?? throw new InvalidDataException("Empty incoming key envelope."));
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidDataException
                                       or System.Security.Cryptography.CryptographicException or ManualTransferE2eException)
            {
                diagnostics?.Invoke(ex);
                continue;
            }
            row["sizeBytes"] = logical.Length;
            row["contentHash"] = logical.Hash;
            row["noteText"] = logical.Note;
            row.Remove("e2e");
        }
        return root?.ToJsonString() ?? json;
    }
}
