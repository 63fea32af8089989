using System.IO.Compression;
using System.Text.Json;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// App layer of the link send panel: the persisted <see cref="LauncherAppState"/>, the status
/// line, local share manifests and the E2E key backup.
/// </summary>
internal sealed class LauncherApp
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // Taken around every write of the state file.
    internal readonly object _stateWriteLock = new();
    private readonly object _gate = new();
    private readonly string _statePath;
    private readonly Action<string> _showStatus;
    private readonly Func<string> _relayUrl;
    private LauncherAppState _current;

    internal LauncherApp(string statePath, Action<string> showStatus, Func<string> relayUrl)
    {
        _statePath = statePath;
        _showStatus = showStatus;
        _relayUrl = relayUrl;
        _current = Load(statePath) ?? new LauncherAppState();
        if (string.IsNullOrEmpty(_current.InstallationProof)) _current.InstallationProof = Guid.NewGuid().ToString("N");
    }

    /// <summary>The relay the launcher is configured for.</summary>
    public string StateRelayUrl => (_relayUrl() ?? "").Trim().TrimEnd('/');

    /// <summary>The presence channel to the relay, while one is open.</summary>
    public RelayPresenceClient? RelayWsClient { get; set; }

    /// <summary>The message sent with files: empty while the message is switched off.</summary>
    public string CurrentSendMessage
    {
        get { lock (_gate) return _current.SendMessageEnabled ? _current.SendMessage : ""; }
    }

    public void SetStatus(string text)
    {
        AppPaths.LogDebugEvent("Status: " + text);
        _showStatus(text);
    }

    /// <summary>Applies an update to the live state; the installation proof stays as it was.</summary>
    public void UpdateStatePreservingInstallationProof(Action<LauncherAppState> update)
    {
        lock (_gate)
        {
            var proof = _current.InstallationProof;
            update(_current);
            _current.InstallationProof = proof;
        }
    }

    /// <summary>Writes the live state through a temp file, so a crash never leaves half a file.</summary>
    public void SaveState()
    {
        string text;
        lock (_gate) text = JsonSerializer.Serialize(_current, Json);
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        var temp = _statePath + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, _statePath, overwrite: true);
    }

    /// <summary>The state as persisted; the live state while nothing was saved yet.</summary>
    public LauncherAppState ReadState()
    {
        var stored = Load(_statePath);
        if (stored is not null) return stored;
        lock (_gate) return JsonSerializer.Deserialize<LauncherAppState>(JsonSerializer.Serialize(_current, Json))!;
    }

    public void SetCurrentSendMessage(bool enabled, string message, bool persist)
    {
        UpdateStatePreservingInstallationProof(s =>
        {
            s.SendMessageEnabled = enabled;
            s.SendMessage = message;
        });
        if (!persist) return;
        lock (_stateWriteLock) SaveState();
    }

    /// <summary>Outbox entries of the relay the given state's identity is bound to (all while it is unbound).</summary>
    public Task<IReadOnlyList<OutboxItem>> ListOutboxItemsAsync(LauncherAppState state)
    {
        var relay = (state.P2pRelayUrl ?? "").Trim().TrimEnd('/');
        lock (_gate)
        {
            IReadOnlyList<OutboxItem> items = _current.Outbox
                .Where(item => relay.Length == 0 || string.Equals(item.RelayUrl.TrimEnd('/'), relay, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return Task.FromResult(items);
        }
    }

    /// <summary>The local manifest a collection upload left for this relay code.</summary>
    internal static string ShareManifestPath(string relayCode) =>
        Path.Combine(SingleTransferCollection.ManifestDirectory, Path.GetFileName(relayCode.Trim()) + ".json");

    /// <summary>Deletes the code's local share manifest; false when there was none.</summary>
    public bool DeleteLocalShareManifest(string relayCode)
    {
        var path = ShareManifestPath(relayCode);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>Zips this profile's key files into a dated backup and returns the zip's path.</summary>
    public string ExportE2eKeyBackup()
    {
        var root = LauncherRuntimeOptions.GetVellaTorPath();
        var keyFiles = Directory.Exists(root)
            ? Directory.GetFiles(root).Where(f => Path.GetFileName(f).Contains("key", StringComparison.OrdinalIgnoreCase)).ToList()
            : [];
        if (keyFiles.Count == 0) throw new FileNotFoundException("No key files in " + root);
        var directory = LauncherRuntimeOptions.GetVellaTorPath("backups");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"e2e-keys-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var file in keyFiles) zip.CreateEntryFromFile(file, Path.GetFileName(file));
        return path;
    }

    internal void RecordOutbox(OutboxItem item)
    {
        UpdateStatePreservingInstallationProof(s =>
        {
            s.Outbox.RemoveAll(o => o.TransferId == item.TransferId);
            s.Outbox.Add(item);
        });
        lock (_stateWriteLock) SaveState();
    }

    internal void SetOutboxStatus(string transferId, string status)
    {
        UpdateStatePreservingInstallationProof(s =>
        {
            foreach (var item in s.Outbox.Where(o => o.TransferId == transferId)) item.Status = status;
        });
        lock (_stateWriteLock) SaveState();
    }

    internal void RemoveOutbox(Func<OutboxItem, bool> match)
    {
        UpdateStatePreservingInstallationProof(s => s.Outbox.RemoveAll(o => match(o)));
        lock (_stateWriteLock) SaveState();
    }

    private static LauncherAppState? Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<LauncherAppState>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            AppPaths.LogEvent("App state unreadable", ex);
            return null;
        }
    }
}
