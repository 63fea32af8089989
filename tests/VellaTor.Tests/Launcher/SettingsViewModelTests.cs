/*
 * Checks that SettingsService and SettingsViewModel stay in step around one JSON file in a
 * temporary directory. A raw save reaches the view model's display name at once, and a second
 * service reads the same record back from disk, nested folder lists included. Theme changes go
 * through to the UI state and are persisted. After a quiesce, later saves are refused and the
 * shown name does not change.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class SettingsViewModelTests
{
    /// <summary>
    /// In-memory IUiStateService; Saves counts SaveAsync calls so the test can check that one theme
    /// change persists exactly once.
    /// </summary>
    private sealed class UiState : IUiStateService
    {
        public bool SidebarCollapsed { get; set; }
        public bool LogsExpanded { get; set; }
        public string Theme { get; set; } = "light";
        public int Saves { get; private set; }
        public Task SaveAsync() { Saves++; return Task.CompletedTask; }
    }

    /// <summary>
    /// Positional LauncherSettings in which only the device name and folder path vary. Folder f1 is
    /// paused and has a resting-state cache entry of "not-synced-here", so the read-back checks
    /// cover nested lists as well as scalar fields.
    /// </summary>
    private static LauncherSettings Record(string deviceName, string folderPath) => new(
        "http://127.0.0.1:5080", "", 3, "*.tmp", true, "dev-1", "u-1",
        [new FolderEntry(folderPath, "f1", "Docs", Paused: true)], deviceName, null, null, true, null, null,
        false, "a@example.com", false, false, true, null, null, null, 0L,
        [new FolderRestingStateCacheEntry("f1", "not-synced-here")], true, null, null, false, null, null, null, 0L, true);

    [Fact]
    public async Task SavedDeviceNameReachesTheViewAndTheFileReadsBackTheSame()
    {
        var dir = Directory.CreateTempSubdirectory("vt-settings-");
        try
        {
            var path = Path.Combine(dir.FullName, "launcher-settings.json");
            var settings = new SettingsService(path);
            var ui = new UiState();
            var vm = new SettingsViewModel(settings, ui);
            // Before anything is saved, the view model reads an empty display name rather than
            // null.
            Assert.Equal(string.Empty, vm.DisplayName);

            var record = Record("Laptop", Path.Combine(dir.FullName, "Docs"));
            // The view model sees the save without a reload: DisplayName changes, and Raw holds
            // the very instance passed in.
            await settings.SaveRawAsync(record);
            Assert.Equal("Laptop", vm.DisplayName);
            Assert.Same(record, settings.Raw);

            // A fresh service on the same path proves the values came from the file and not from
            // memory.
            var reloaded = new SettingsService(path);
            await reloaded.LoadAsync();
            Assert.Equal("Laptop", reloaded.Current.DeviceName);
            Assert.True(reloaded.Raw!.Folders![0].Paused);
            Assert.Equal("not-synced-here", reloaded.Raw.FolderRestingStates![0].State);

            // Setting Theme on the view model writes it to the UI state and triggers one
            // SaveAsync.
            vm.Theme = "dark";
            Assert.Equal("dark", ui.Theme);
            Assert.Equal(1, ui.Saves);

            // Once QuiesceForCustodyAsync reports true, TrySaveRawAsync returns false and the
            // earlier "Laptop" record stays in effect.
            Assert.True(await settings.QuiesceForCustodyAsync(CancellationToken.None));
            Assert.False(await settings.TrySaveRawAsync(Record("Other", "x")));
            Assert.Equal("Laptop", vm.DisplayName);
        }
        finally
        {
            // Recursive delete removes the settings file together with the directory.
            dir.Delete(recursive: true);
        }
    }
}
