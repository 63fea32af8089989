/*
 * Keeps an ordered list of dismissed identifiers, loaded once from a JSON file in the constructor
 * and rewritten to that file after each new addition. Lookups use ordinal comparison, and the list
 * keeps at most MaxIds entries by dropping the oldest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Persistent, bounded list of dismissed incoming-change identifiers, stored
/// as JSON.
/// </summary>
internal sealed class IncomingChangeDismissals
{
    public const int MaxIds = 200;
    private readonly string _path;
    private readonly List<string> _ids = new();

    public IncomingChangeDismissals(string path)
    {
        _path = path;
        try
        {
            if (File.Exists(path))
            {
                var persisted = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
                if (persisted != null)
                    _ids.AddRange(persisted.Where(static id => !string.IsNullOrWhiteSpace(id)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A file that cannot be read or parsed leaves the list empty instead of failing
            // construction.
            _ids.Clear();
        }
    }

    public bool Contains(string id) => _ids.Contains(id, StringComparer.Ordinal);

    public void Add(string id)
    {
        // Duplicates return early, so the file is not rewritten.
        if (Contains(id))
            return;

        _ids.Add(id);
        // Trimming removes from the front, e.g. a 201st id drops the oldest one.
        if (_ids.Count > MaxIds)
            _ids.RemoveRange(0, _ids.Count - MaxIds);

        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Writing a temp file first means a failed write leaves the previous file untouched.
            var tempPath = _path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(_ids));
            File.Move(tempPath, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Save failures are reported and swallowed; the id stays dismissed in memory for this
            // instance only.
            Telemetry.CaptureNotice(
                "incoming-change dismissal not saved: " + ex.GetType().Name,
                "incoming_change_banner",
                new[] { "incoming-change-dismissal-save" });
        }
    }
}
