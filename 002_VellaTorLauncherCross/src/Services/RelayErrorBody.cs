using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Reads the code a relay error body names.</summary>
internal static class RelayErrorBody
{
    /// <summary>The first of <paramref name="names"/> the body holds as a string; null when the body is not a JSON object or names none.</summary>
    internal static string? ReadString(string? body, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return ReadString(doc.RootElement, names);
        }
        catch (JsonException)
        {
            // A body that is not JSON carries no code or state.
        }
        return null;
    }

    /// <summary>The first of <paramref name="names"/> the element holds as a string; null when it is not an object or names none.</summary>
    internal static string? ReadString(JsonElement root, params string[] names)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString();
        }
        return null;
    }
}
