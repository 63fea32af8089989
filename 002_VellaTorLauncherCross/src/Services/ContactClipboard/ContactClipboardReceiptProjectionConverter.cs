/*
 * Converts the receipt projection to and from JSON with strict reading: the whole value is
 * buffered into a JsonDocument, any repeated property name is rejected, and the three required
 * fields must have the expected JSON kinds before the record is built. appliedFormat is read
 * through a helper on ContactClipboardEnvelope and is written back only when it has a value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Strictly parses the optional internal receipt projection.
/// </summary>
internal sealed class ContactClipboardReceiptProjectionConverter :
    JsonConverter<ContactClipboardReceiptProjection>
{
    public override ContactClipboardReceiptProjection Read(
        ref Utf8JsonReader reader,
        Type type,
        JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        JsonElement root = document.RootElement;
        uint? appliedFormat = ContactClipboardEnvelope.ReadAppliedFormat(root, "appliedFormat");
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Enumerating every property catches repeats that a single name lookup would not report.
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw new JsonException("Duplicate receipt field.");
            }
        }

        // appliedAtUnixMs must fit TryGetUInt64, so values such as -1 or 1.5 are rejected;
        // unrecognised extra fields are not checked here.
        if (!root.TryGetProperty("applyAttemptId", out JsonElement attempt) ||
            attempt.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("appliedAtUnixMs", out JsonElement applied) ||
            applied.ValueKind != JsonValueKind.Number ||
            !applied.TryGetUInt64(out ulong appliedAt) ||
            !root.TryGetProperty("signature", out JsonElement signature) ||
            signature.ValueKind != JsonValueKind.String)
        {
            throw new JsonException("Invalid contact receipt fields.");
        }

        return new ContactClipboardReceiptProjection(
            attempt.GetString(),
            appliedAt,
            signature.GetString(),
            appliedFormat);
    }

    public override void Write(
        Utf8JsonWriter writer,
        ContactClipboardReceiptProjection value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("applyAttemptId", value.ApplyAttemptId);
        writer.WriteNumber("appliedAtUnixMs", value.AppliedAtUnixMs);
        writer.WriteString("signature", value.Signature);
        // A null format is left out entirely rather than written as a JSON null.
        if (value.AppliedFormat is { } appliedFormat)
        {
            writer.WriteNumber("appliedFormat", appliedFormat);
        }
        writer.WriteEndObject();
    }
}
