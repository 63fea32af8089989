using System.Text.Json;

namespace VellaTor.Agent;

internal static class RelayDeleteReceipt
{
    public static bool WasIgnored(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var property in root.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var value = property.Value.GetString();
                // The name match ignores case but the value match does not, so
                // "Legacy_Delete_Ignored" does not count. Either marker on its own is enough.
                if (property.Name.Equals("status", StringComparison.OrdinalIgnoreCase)
                    && value == "legacy_delete_ignored")
                {
                    return true;
                }

                if (property.Name.Equals("disposition", StringComparison.OrdinalIgnoreCase)
                    && value == "source_preserved")
                {
                    return true;
                }
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }
}
