/*
 * Decides at startup whether error reporting is on by reading the launcher settings JSON, falling
 * back to a sibling file with a .previous suffix when the current one is missing or cannot be
 * deserialized as settings. Only an explicit true, or an absent property, enables reporting; read
 * failures, malformed JSON and non-true values disable it.
 */
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

internal static class StartupPrivacyPreference
{
    internal static bool ReadErrorReportingEnabled()
    {
        return ReadErrorReportingEnabled(LauncherRuntimeOptions.GetVellaTorPath("launcher-settings.json"));
    }

    internal static bool ReadErrorReportingEnabled(string settingsPath)
    {
        // A missing file or folder defers to the backup with missingDefault true, so when neither
        // file exists reporting is enabled; every other read failure disables it.
        string text;
        try
        {
            text = File.ReadAllText(settingsPath);
        }
        catch (FileNotFoundException)
        {
            return ReadPreviousPreference(settingsPath, missingDefault: true);
        }
        catch (DirectoryNotFoundException)
        {
            return ReadPreviousPreference(settingsPath, missingDefault: true);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }

        // If the text parses as JSON but not as LauncherSettings, a strict true is not trusted and
        // the backup decides, with a missing backup giving false; a strict false stays false.
        var strictValue = ReadErrorReportingEnabledFromJson(text);
        return CanDeserializeSettings(text) ? strictValue : strictValue ? ReadPreviousPreference(settingsPath, false) : false;
    }

    internal static bool ReadErrorReportingEnabledFromJson(string? json)
    {
        if (json is null) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            // Every matching property is checked, so if the name appears more than once, a single
            // non-true value disables reporting; an object with no matching property returns true.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!property.Name.Equals(nameof(LauncherSettings.ErrorReportingEnabled), StringComparison.OrdinalIgnoreCase)) continue;
                // Numeric, string, null or false values disable; a missing value keeps the default.
                if (property.Value.ValueKind != JsonValueKind.True) return false;
            }
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Treat a semantically invalid current file exactly like malformed JSON: only the
    /// still-valid preceding backup may use its own strict opt-in value instead of disabling.</summary>
    private static bool CanDeserializeSettings(string? json)
    {
        try
        {
            // A literal null document deserializes to null and counts as invalid, as does empty
            // text, which the serializer rejects with JsonException.
            return JsonSerializer.Deserialize<LauncherSettings>(json ?? string.Empty, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool ReadPreviousPreference(string settingsPath, bool missingDefault)
    {
        string text;
        try
        {
            text = File.ReadAllText($"{settingsPath}.previous");
        }
        catch (FileNotFoundException)
        {
            return missingDefault;
        }
        catch (DirectoryNotFoundException)
        {
            return missingDefault;
        }
        catch
        {
            return false;
        }

        if (!CanDeserializeSettings(text))
            return false;

        return ReadErrorReportingEnabledFromJson(text);
    }
}
