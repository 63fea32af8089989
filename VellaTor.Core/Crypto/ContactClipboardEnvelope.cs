using System.Text.Json;

namespace VellaTor.Core.Crypto;

/// <summary>Strict readers for fields of contact-clipboard envelopes and receipts.</summary>
public static class ContactClipboardEnvelope
{
    /// <summary>
    /// The optional applied clipboard format: null when the field is absent; otherwise it must be
    /// a whole number in uint range, and anything else (null, text, negative, fraction) throws
    /// <see cref="JsonException"/>.
    /// </summary>
    public static uint? ReadAppliedFormat(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetUInt32(out var format))
            throw new JsonException($"Invalid {name}.");
        return format;
    }
}
