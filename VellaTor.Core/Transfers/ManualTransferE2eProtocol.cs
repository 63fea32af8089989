using System.Text.Json;

namespace VellaTor.Core.Transfers;

/// <summary>Wire and journal conventions of encrypted manual transfers.</summary>
public static class ManualTransferE2eProtocol
{
    private const int MaxIdLength = 128;

    /// <summary>JSON of relay bodies and local journals: camelCase names, case-insensitive reads.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns an operation, batch or transfer id unchanged when it is safe as a file name and URL
    /// segment (1-128 of A-Z, a-z, 0-9, '-', '_'); anything else is refused.
    /// </summary>
    public static string Id(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength
            || !id.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_'))
        {
            throw new InvalidDataException("Invalid manual transfer identifier.");
        }
        return id;
    }

    /// <summary>The admission as the X-VellaTor-Manual-Admission header: base64url of its JSON, no padding.</summary>
    public static string Header(ManualTransferAdmission admission) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(admission, Json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Lower-case hex, the form content hashes are compared in.</summary>
    public static string Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
