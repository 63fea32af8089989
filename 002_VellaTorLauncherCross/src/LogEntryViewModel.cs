/*
 * Builds display rows for log lines and keeps an observable list in step with a newer tail of
 * entries, reusing row objects where it can. LogEntryViewModel infers a level from the raw text,
 * shortens the message and looks up theme brushes for that level. LogDisplayTail.Apply finds how
 * much of the displayed list's end matches the tail's start, rotates those rows to the front,
 * trims extras, then refreshes or appends the rest. Rows in the display list are copies, so
 * bindings see changes only through UpdateDisplayFrom's notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross;

internal static class LogDisplayTail
{
    /// <summary>
    /// Trace: display [A,B,C] and tail [B,C,D] give overlap 2. A moves to the end, giving [B,C,A].
    /// That row is then refreshed from D, ending as [B,C,D] with no row object created.
    /// </summary>
    internal static void Apply(
        ObservableCollection<LogEntryViewModel> display,
        IReadOnlyList<LogEntryViewModel> tail)
    {
        var overlap = FindOverlap(display, tail);
        if (overlap > 0)
        {
            // retainedCount is the number of leading rows outside the overlap. Moving each one
            // from front to back leaves the overlapping rows at the start, in tail order.
            var retainedCount = display.Count - overlap;
            for (var i = 0; i < retainedCount; i++)
                display.Move(0, display.Count - 1);
        }

        // Runs after the rotation so that the surplus rows removed are the non-overlapping ones.
        while (display.Count > tail.Count)
            display.RemoveAt(display.Count - 1);

        // Positions before overlap already match the tail. From there each existing row is
        // refreshed in place and missing positions get fresh copies, so tail objects are never
        // inserted directly.
        for (var i = overlap; i < tail.Count; i++)
        {
            if (i < display.Count)
                display[i].UpdateDisplayFrom(tail[i]);
            else
                display.Add(tail[i].CreateDisplayCopy());
        }
    }

    /// <summary>
    /// Tries the largest size first and returns the longest suffix of display equal to a prefix of
    /// tail, or 0. An empty list on either side gives 0, so the whole tail is copied in.
    /// </summary>
    private static int FindOverlap(
        ObservableCollection<LogEntryViewModel> display,
        IReadOnlyList<LogEntryViewModel> tail)
    {
        var maxOverlap = Math.Min(display.Count, tail.Count);
        for (var size = maxOverlap; size > 0; size--)
        {
            var start = display.Count - size;
            var same = Enumerable.Range(0, size)
                .All(index => display[start + index].HasSameDisplayAs(tail[index]));
            if (same)
                return size;
        }

        return 0;
    }
}

/// <summary>
/// View-model for a single log entry displayed in the Logs command view.
/// </summary>
public sealed class LogEntryViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Longer messages are cut and get an ellipsis, so a message holds at most 501 characters.
    /// </summary>
    private const int MaxMessageLength = 500;

    public DateTime Timestamp { get; private set; }
    public string Level       { get; private set; }
    public string Message     { get; private set; }
    /// <summary>Raw log line for copy-to-clipboard.</summary>
    public string RawText     { get; private set; }
    public IBrush? LevelBgBrush { get; private set; }
    public IBrush? LevelFgBrush { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public LogEntryViewModel(DateTime timestamp, string rawText,
                             string? displayText = null)
    {
        Timestamp = timestamp;
        RawText   = rawText;
        // Level comes from the raw text even when separate display text is given.
        Level     = InferLevel(rawText);
        Message   = Trim(displayText ?? rawText);
        (LevelBgBrush, LevelFgBrush) = ResolveBrushes(Level);
    }

    /// <summary>
    /// Copies the brush references as well, so a fresh copy passes HasSameDisplayAs against its
    /// source.
    /// </summary>
    private LogEntryViewModel(LogEntryViewModel source)
    {
        Timestamp = source.Timestamp;
        Level = source.Level;
        Message = source.Message;
        RawText = source.RawText;
        LevelBgBrush = source.LevelBgBrush;
        LevelFgBrush = source.LevelFgBrush;
    }

    internal LogEntryViewModel CreateDisplayCopy() => new(this);

    /// <summary>
    /// Brushes compare by reference, since both sides come from the same resource lookup.
    /// </summary>
    internal bool HasSameDisplayAs(LogEntryViewModel source) =>
        Timestamp == source.Timestamp &&
        Level == source.Level &&
        Message == source.Message &&
        RawText == source.RawText &&
        ReferenceEquals(LevelBgBrush, source.LevelBgBrush) &&
        ReferenceEquals(LevelFgBrush, source.LevelFgBrush);

    /// <summary>
    /// Changes are recorded before assignment, so only properties that really changed raise
    /// PropertyChanged, and only after every field holds the new value.
    /// </summary>
    internal void UpdateDisplayFrom(LogEntryViewModel source)
    {
        var timestampChanged = Timestamp != source.Timestamp;
        var levelChanged = Level != source.Level;
        var messageChanged = Message != source.Message;
        var rawChanged = RawText != source.RawText;
        var bgChanged = !ReferenceEquals(LevelBgBrush, source.LevelBgBrush);
        var fgChanged = !ReferenceEquals(LevelFgBrush, source.LevelFgBrush);

        Timestamp = source.Timestamp;
        Level = source.Level;
        Message = source.Message;
        RawText = source.RawText;
        LevelBgBrush = source.LevelBgBrush;
        LevelFgBrush = source.LevelFgBrush;

        if (timestampChanged) Notify(nameof(Timestamp));
        if (levelChanged) Notify(nameof(Level));
        if (messageChanged) Notify(nameof(Message));
        if (rawChanged) Notify(nameof(RawText));
        if (bgChanged) Notify(nameof(LevelBgBrush));
        if (fgChanged) Notify(nameof(LevelFgBrush));
    }

    private void Notify(string property) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    private static string Trim(string text)
    {
        text = text.Trim();
        // For example, a 600-character trimmed line keeps its first 500 characters plus "…".
        return text.Length <= MaxMessageLength ? text : text[..MaxMessageLength] + "…";
    }

    // Derive a display level from common keywords in the raw log text.
    private static string InferLevel(string text)
    {
        // Matched on the raw text as an exact ordinal prefix, before any stripping.
        if (text.StartsWith("(user) [device_added] ", StringComparison.Ordinal))
            return "DEVICE";

        // The error keyword tests use the stripped text, while the later SYNC, RELAY and DEVICE
        // tests use the raw text.
        var diagnostic = Telemetry.StripIncidentalValues(text);
        // Checked before the error keywords, so a delta recovery line that mentions failure still
        // shows as SYNC.
        if (IsRecoverableDeltaResendLine(diagnostic))
            return "SYNC";
        if (IsTerminalDownloadFailureLine(diagnostic))
            return "ERROR";
        // Any "error" or "fail" substring, even inside a longer word, and the markers "HTTP 4" and
        // "HTTP 5" all count as errors.
        if (diagnostic.StartsWith("ERR:", StringComparison.OrdinalIgnoreCase) ||
            diagnostic.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            diagnostic.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
            diagnostic.Contains("HTTP 4", StringComparison.Ordinal) ||
            diagnostic.Contains("HTTP 5", StringComparison.Ordinal))
            return "ERROR";
        if (text.Contains("[sync]", StringComparison.OrdinalIgnoreCase))
            return "SYNC";
        // Order matters: a line containing both "relay" and "device" is RELAY.
        if (text.Contains("relay", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("[sharelink]", StringComparison.OrdinalIgnoreCase))
            return "RELAY";
        if (text.Contains("device", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("peer", StringComparison.OrdinalIgnoreCase))
            return "DEVICE";
        // Lines matching nothing become AGENT, which gets the fallback brush pair.
        return "AGENT";
    }

    private static bool IsTerminalDownloadFailureLine(string text)
    {
        return text.Contains("SYNC_DOWNLOAD_POISON", StringComparison.Ordinal) ||
               text.Contains("SYNC_INCOMPATIBLE_NAME", StringComparison.Ordinal) ||
               text.Contains("SYNC_E2E_PLAINTEXT_REVISION_REFUSED", StringComparison.Ordinal) ||
               text.Contains("result=STRANDED", StringComparison.Ordinal);
    }

    /// <summary>
    /// A cleared downstream delta is a recovery contract, not a final item
    /// failure. Keep the row in the compact "ready" bucket so users are not
    /// told to troubleshoot before the next full upload repairs it.
    /// </summary>
    private static bool IsRecoverableDeltaResendLine(string text) =>
        text.Contains("[sync][DELTA]", StringComparison.OrdinalIgnoreCase) &&
        (text.Contains("[RECOVER]", StringComparison.OrdinalIgnoreCase) ||
         text.Contains("will re-send the full file", StringComparison.OrdinalIgnoreCase) ||
         text.Contains("re-sending the full file", StringComparison.OrdinalIgnoreCase));

    private static (IBrush? bg, IBrush? fg) ResolveBrushes(string level)
    {
        // Maps each level to a pair of theme resource keys. AGENT and any unknown level use the
        // default pair.
        var (bgKey, fgKey) = level switch
        {
            "SYNC" => ("TetherSurfaceBrush", "TetherBrush"),
            "RELAY" => ("SignalSurfaceBrush", "SignalBrush"),
            "DEVICE" => ("DeliveredSurfaceBrush", "DeliveredBrush"),
            "ERROR" => ("DangerSurfaceBrush", "FailedBrush"),
            _ => ("SurfaceHighlightBrush", "Fg2Brush")
        };
        return (Res(bgKey), Res(fgKey));
    }

    private static IBrush? Res(string key)
    {
        var app = Application.Current;
        if (app is null) return null;
        // TryFindResource requires the UI thread; return null from background threads
        // (e.g. test contexts).
        if (!Dispatcher.UIThread.CheckAccess()) return null;
        // Looks the key up under the app's current theme variant. A missing key or a resource that
        // is not a brush gives null.
        return app.TryFindResource(key, app.ActualThemeVariant, out var v) ? v as IBrush : null;
    }
}
