using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The launcher settings as views read and save them.</summary>
public interface ISettingsService
{
    /// <summary>The stored record, or null before anything was loaded or saved.</summary>
    LauncherSettings? Raw { get; }

    /// <summary>The stored record, or empty settings when there is none.</summary>
    LauncherSettings Current { get; }

    /// <summary>Raised after every save with the saved record.</summary>
    event EventHandler<LauncherSettings>? Changed;

    Task SaveRawAsync(LauncherSettings settings);
}

/// <summary>Lets a caller wait until every settings write in flight has reached the disk.</summary>
public interface ISettingsWriteBarrier
{
    Task DrainWritesAsync();
}

/// <summary>
/// Reads and writes launcher-settings.json. Writes are serialized and atomic (temp file, then
/// replace); <see cref="Raw"/> is the very record last saved, so a read-back compares equal.
/// While key custody moves (<see cref="QuiesceForCustodyAsync"/>) no further write is accepted.
/// </summary>
public sealed class SettingsService(string path) : ISettingsService, ISettingsWriteBarrier
{
    private static readonly LauncherSettings Empty = new(
        string.Empty, string.Empty, 3, string.Empty, false, null, null, null, null, null, null, false, null, null,
        false, null, false, false, true, null, null, null, 0L, null, true, null, null, false, null, null, null, 0L, true);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private volatile LauncherSettings? _raw;
    private volatile bool _quiesced;

    public string Path { get; } = path;

    public LauncherSettings? Raw => _raw;

    public LauncherSettings Current => _raw ?? Empty;

    public event EventHandler<LauncherSettings>? Changed;

    /// <summary>
    /// Reads the file; a missing or unreadable file leaves <see cref="Raw"/> null. It never resumes on
    /// the caller's context, so the window's start may wait for it on the UI thread.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(Path)) return;
            await using var stream = File.OpenRead(Path);
            _raw = await JsonSerializer.DeserializeAsync<LauncherSettings>(stream, Json).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _raw = null;
        }
    }

    public async Task SaveRawAsync(LauncherSettings settings)
    {
        if (!await TrySaveRawAsync(settings))
            throw new InvalidOperationException("Launcher settings are not writable now (custody move in progress or disk refused).");
    }

    /// <summary>Saves the record; false when writes are quiesced or the file could not be written.</summary>
    public async Task<bool> TrySaveRawAsync(LauncherSettings settings)
    {
        await _writeGate.WaitAsync();
        try
        {
            if (_quiesced) return false;
            if (!WriteLocked(settings)) return false;
        }
        finally
        {
            _writeGate.Release();
        }
        Changed?.Invoke(this, settings);
        return true;
    }

    /// <summary>
    /// Saves the record only while a stored folder is still bound at
    /// <paramref name="expectedBindingPath"/>, checked under the write gate; false on a mismatch,
    /// while writes are quiesced, or when the file could not be written.
    /// </summary>
    public bool SaveResolvedFolderFilesPathIfMatching(LauncherSettings settings, string expectedBindingPath)
    {
        _writeGate.Wait();
        try
        {
            if (_quiesced) return false;
            var expected = TrimPath(expectedBindingPath);
            var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (expected.Length == 0
                || !(_raw?.Folders ?? []).Any(folder => string.Equals(TrimPath(folder.LocalPath), expected, comparison)))
                return false;
            if (!WriteLocked(settings)) return false;
        }
        finally
        {
            _writeGate.Release();
        }
        Changed?.Invoke(this, settings);
        return true;
    }

    /// <summary>Writes the file through a temp file and keeps the record; the caller holds the write gate.</summary>
    private bool WriteLocked(LauncherSettings settings)
    {
        var temp = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
            File.Move(temp, Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
        _raw = settings;
        return true;
    }

    private static string TrimPath(string? path)
        => (path ?? string.Empty).Trim().TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

    public async Task DrainWritesAsync()
    {
        await _writeGate.WaitAsync();
        _writeGate.Release();
    }

    /// <summary>Waits for the write in flight, then refuses every later write. False when cancelled first.</summary>
    public async Task<bool> QuiesceForCustodyAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _writeGate.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        _quiesced = true;
        _writeGate.Release();
        return true;
    }
}
