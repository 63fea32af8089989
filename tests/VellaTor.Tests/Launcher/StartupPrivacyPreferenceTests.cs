/*
 * Saves a settings record with error reporting turned off through SettingsService, then checks
 * that StartupPrivacyPreference, reading the same file path directly, also reports it as off.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class StartupPrivacyPreferenceTests
{
    /// <summary>
    /// Error reporting is the only varied field; every other position holds a fixed value.
    /// </summary>
    private static LauncherSettings Record(bool errorReporting) => new(
        "http://127.0.0.1:5080", "", 3, "", false, "dev-1", "u-1", [], null, null, null, true, null, null,
        false, null, false, false, errorReporting, null, null, null, 0L, null, true, null, null, false, null, null, null, 0L, true);

    [Fact]
    public async Task AnOptOutSavedBySettingsServiceKeepsErrorReportingOffAtStartup()
    {
        var dir = Directory.CreateTempSubdirectory("vt-privacy-");
        try
        {
            var path = Path.Combine(dir.FullName, "launcher-settings.json");
            await new SettingsService(path).SaveRawAsync(Record(false));
            Assert.False(StartupPrivacyPreference.ReadErrorReportingEnabled(path));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}
