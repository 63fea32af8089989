using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Core.Diagnostics;

/// <summary>The user's diagnostics consent as the agent last read it.</summary>
/// <param name="Enabled">Reporting is allowed.</param>
/// <param name="Generation">Grows each time the consent read changes; reports admitted under another generation are dropped.</param>
/// <param name="IsDefinitive">The value comes from a readable settings file (or its documented default), not from a read failure.</param>
public record struct DiagnosticsConsentSnapshot(bool Enabled, long Generation, bool IsDefinitive);

/// <summary>
/// Hands the launcher's "error reporting" choice (ErrorReportingEnabled in launcher-settings.json,
/// on by default) to agent diagnostics. A missing file means the default; an unreadable or malformed
/// one means "off, not definitive" until it can be read.
/// </summary>
public static class DiagnosticsConsentHandoff
{
    /// <summary>At most this many diagnostics dispatches are in flight at once.</summary>
    public const int MaxConcurrentDispatches = 4;

    private static readonly object Gate = new();
    private static readonly SemaphoreSlim DispatchSlots = new(MaxConcurrentDispatches, MaxConcurrentDispatches);
    private static DiagnosticsConsentSnapshot _current = new(false, 0, false);
    private static (DateTime WriteTimeUtc, long Length)? _stamp;

    /// <summary>Raised after a read finds a different consent than before.</summary>
    public static event Action<DiagnosticsConsentSnapshot>? AgentConsentChanged;

    internal static string SettingsPath
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
            if (string.IsNullOrWhiteSpace(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return ProductAppDataPaths.ResolveProductDataPath(root, "launcher-settings.json");
        }
    }

    public static DiagnosticsConsentSnapshot GetAdmissionAgentConsent() => Refresh();

    /// <summary>Whether error reporting is on as the launcher starts (on when no settings were saved yet).</summary>
    public static bool LauncherStartupConsentEnabled => Refresh().Enabled;

    /// <summary>A dispatch slot under the current consent; dispose it when the dispatch ends.</summary>
    public static DispatchPermit TryAcquireAgentDispatch()
    {
        var consent = Refresh();
        var slot = consent is { Enabled: true, IsDefinitive: true } && DispatchSlots.Wait(0);
        return new DispatchPermit(slot, consent.Generation);
    }

    private static DiagnosticsConsentSnapshot Refresh()
    {
        var path = SettingsPath;
        (bool Enabled, bool Definitive) read;
        (DateTime, long)? stamp = null;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                read = (true, true);
            }
            else
            {
                stamp = (info.LastWriteTimeUtc, info.Length);
                lock (Gate)
                    if (_stamp == stamp && _current.IsDefinitive) return _current;
                read = (ReadEnabled(File.ReadAllText(path)), true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            read = (false, false);
        }

        DiagnosticsConsentSnapshot snapshot;
        bool changed;
        lock (Gate)
        {
            _stamp = stamp;
            changed = _current.Enabled != read.Enabled || _current.IsDefinitive != read.Definitive;
            if (changed) _current = new DiagnosticsConsentSnapshot(read.Enabled, _current.Generation + 1, read.Definitive);
            snapshot = _current;
        }
        if (changed) AgentConsentChanged?.Invoke(snapshot);
        return snapshot;
    }

    private static bool ReadEnabled(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException("settings root is not an object");
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Name.Equals("ErrorReportingEnabled", StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind != JsonValueKind.False;
        }
        return true;
    }

    /// <summary>Permission for one diagnostics dispatch.</summary>
    public sealed class DispatchPermit : IDisposable
    {
        private int _held;

        internal DispatchPermit(bool allowed, long generation)
        {
            Allowed = allowed;
            Generation = generation;
            _held = allowed ? 1 : 0;
        }

        public bool Allowed { get; }
        public long Generation { get; }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _held, 0) == 1) DispatchSlots.Release();
        }
    }
}
