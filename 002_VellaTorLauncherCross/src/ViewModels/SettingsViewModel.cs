/*
 * Exposes settings values for binding. Theme is seeded from the UI state service and display name
 * from the current settings snapshot; later settings changes refresh the display name, and theme
 * edits are written back to UI state and saved without awaiting.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// Controls tab.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly IUiStateService _uiState;

    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private bool _useRelay = true;
    [ObservableProperty] private bool _deltaSync = true;
    /// <summary>
    /// Evaluates 1_500_000_000 / 1_000_000_000 = 1.5, so the "0.#" format yields "1.5 GB".
    /// </summary>
    [ObservableProperty] private string _bufferCeiling = $"{1_500_000_000d / 1_000_000_000D:0.#} GB";
    [ObservableProperty] private bool _trashRecovery = true;
    [ObservableProperty] private bool _launchOnStartup;
    [ObservableProperty] private string _theme = "dark";

    public SettingsViewModel()
        : this(ServiceLocator.Get<ISettingsService>(), ServiceLocator.Get<IUiStateService>())
    {
    }

    public SettingsViewModel(ISettingsService settings, IUiStateService uiState)
    {
        _settings = settings;
        _uiState = uiState;

        // Writing the backing fields directly skips the generated change hooks, so seeding does
        // not trigger OnThemeChanged or a save.
        _theme = _uiState.Theme;
        _displayName = _settings.Current.DeviceName ?? string.Empty;

        // Pick up external changes.
        _settings.Changed += (_, snap) =>
        {
            DisplayName = snap.DeviceName ?? string.Empty;
        };
    }

    [RelayCommand]
    public Task ClearLocalLog()
    {
        return Task.CompletedTask;
    }

    partial void OnThemeChanged(string value)
    {
        // Skips the save when UI state already holds this theme.
        if (_uiState.Theme == value)
        {
            return;
        }
        _uiState.Theme = value;
        _ = _uiState.SaveAsync();
    }
}
