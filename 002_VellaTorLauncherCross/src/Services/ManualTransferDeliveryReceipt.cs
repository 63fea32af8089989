using System;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Where a sent manual transfer stands, as the relay's sent history reports it.</summary>
internal enum ManualTransferDeliveryStatus
{
    /// <summary>Not listed, or a status this client does not know.</summary>
    Unknown,
    Pending,
    /// <summary>The receiving device downloaded it.</summary>
    Delivered,
    /// <summary>The receiving device saved it and acknowledged.</summary>
    Received,
    FailedToSave,
    Cancelled,
    Declined,
    Withdrawn,
    Expired,
}

/// <summary>Reads transfer ids from upload answers and delivery states from the sent history (<c>GET /manual-transfers/sent</c>).</summary>
internal static class ManualTransferDeliveryReceipt
{
    /// <summary>The transfer id ("id", else "transferId") of an upload's success body; null when absent or unreadable.</summary>
    public static string? TryGetTransferId(string? successJson)
    {
        if (string.IsNullOrWhiteSpace(successJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(successJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var name in new[] { "id", "transferId" })
                if (doc.RootElement.TryGetProperty(name, out var id) && id.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(id.GetString()))
                    return id.GetString();
            return null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The status of <paramref name="transferId"/> in a sent-history array (entries {id, status}).</summary>
    public static ManualTransferDeliveryStatus FromSentHistory(string sentHistoryJson, string transferId)
    {
        try
        {
            using var doc = JsonDocument.Parse(sentHistoryJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return ManualTransferDeliveryStatus.Unknown;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || id.GetString() != transferId)
                    continue;
                var status = item.TryGetProperty("status", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                return status?.ToLowerInvariant() switch
                {
                    "pending" or "offered" or "uploaded" => ManualTransferDeliveryStatus.Pending,
                    "delivered" or "downloaded" => ManualTransferDeliveryStatus.Delivered,
                    "received" or "saved" or "acknowledged" => ManualTransferDeliveryStatus.Received,
                    "failed_to_save" or "save_failed" => ManualTransferDeliveryStatus.FailedToSave,
                    "cancelled" or "canceled" => ManualTransferDeliveryStatus.Cancelled,
                    "declined" => ManualTransferDeliveryStatus.Declined,
                    "withdrawn" or "recalled" => ManualTransferDeliveryStatus.Withdrawn,
                    "expired" => ManualTransferDeliveryStatus.Expired,
                    _ => ManualTransferDeliveryStatus.Unknown,
                };
            }
            return ManualTransferDeliveryStatus.Unknown;
        }
        catch (JsonException) { return ManualTransferDeliveryStatus.Unknown; }
    }
}
