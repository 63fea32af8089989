using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Persists small desktop UI preferences independently from native preferences.
/// </summary>
public sealed class UiStateService : IUiStateService
{
    public bool SidebarCollapsed { get; set; }
    public bool LogsExpanded { get; set; }
    public string Theme { get; set; } = "light";
    public string? TransfersSeenUtc { get; set; }

    private sealed record UiStateData(
        bool SidebarCollapsed,
        bool LogsExpanded,
        string Theme,
        string? TransfersSeenUtc = null);

    private static string StatePath => LauncherRuntimeOptions.GetVellaTorPath("ui-state.json");

    private static readonly SemaphoreSlim WriteSemaphore = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(StatePath)) return;
            var json = await File.ReadAllTextAsync(StatePath);
            var data = JsonSerializer.Deserialize<UiStateData>(json, JsonOptions);
            if (data is null) return;

            SidebarCollapsed = data.SidebarCollapsed;
            LogsExpanded = data.LogsExpanded;
            Theme = data.Theme ?? "light";
            TransfersSeenUtc = data.TransfersSeenUtc;
        }
        catch
        {
            // Defaults are acceptable if state is missing or corrupt.
        }
    }

    public async Task SaveAsync()
    {
        await WriteSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            var data = new UiStateData(SidebarCollapsed, LogsExpanded, Theme, TransfersSeenUtc);
            var json = JsonSerializer.Serialize(data, JsonOptions);
            AtomicWriteAllText(StatePath, json);
        }
        catch
        {
            // State persistence should never interrupt desktop actions.
        }
        finally
        {
            WriteSemaphore.Release();
        }
    }

    private static void AtomicWriteAllText(string path, string content)
    {
        var dir = Path.GetDirectoryName(path)!;
        var tempPath = Path.Combine(dir, Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(tempPath, content);
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tempPath); } catch { /* best-effort cleanup */ }
            throw;
        }
    }
}
