using System.Collections.Generic;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Диагностический журнал запуска и работы лаунчера: %AppData%\VellaTor\launcher-diag.log.
/// Пишется инлайн (кросс-платформенно), без вспомогательного процесса. Все методы нулеустойчивы
/// по исключениям: ошибка журнала не должна ронять приложение.
/// </summary>
public static class DiagLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Resolved on every access: a non-blank VELLATOR_APPDATA_DIR replaces the ApplicationData
    /// folder, so the log can be redirected while running.
    /// </summary>
    private static string LogPath
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
            var baseDir = string.IsNullOrWhiteSpace(root)
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : root;
            return ProductAppDataPaths.ResolveProductDataPath(baseDir, "launcher-diag.log");
        }
    }
    public static void Step(string category, string step)
    {
        var message = "[" + category + "] " + step;
        Write(message);
        Telemetry.AddBreadcrumb(message, "diag");
    }
    public static void Ok(string category, string step)
    {
        var message = $"[{category}] {step} result=ok";
        Write(message);
        Telemetry.AddBreadcrumb(message, "diag");
    }
    public static void Warn(string category, string reason)
    {
        var message = "[" + category + "] result=warn reason=" + reason;
        Write(message);
        Telemetry.AddBreadcrumb(message, "diag", Sentry.BreadcrumbLevel.Warning);
    }
    /// <summary>
    /// Recoverable user-visible degradation. Unlike a breadcrumb, this may create a Sentry event.
    /// </summary>
    public static void Notice(string category, string reason, params string[] fingerprint)
    {
        var message = "[" + category + "] result=notice reason=" + reason;
        Write(message);
        Telemetry.CaptureNotice(message, category, fingerprint);
    }
    public static void Fail(string category, string step, string reason, Exception? ex = null)
    {
        // Only the exception type and message go into the telemetry text; the full exception with
        // its stack trace is written to the local file alone.
        var exSuffix = ex is null ? string.Empty : " ex=" + ex.GetType().Name + ": " + ex.Message;
        var message = $"[{category}] {step} result=FAIL reason={reason}{exSuffix}";
        Write(ex is null ? message : $"{message}{Environment.NewLine}{ex}");
        Telemetry.CaptureError(message, ex);
    }
    /// <summary>A plain progress line with a breadcrumb, no result attached.</summary>
    public static void Info(string category, string message)
    {
        var line = "[" + category + "] " + message;
        Write(line);
        Telemetry.AddBreadcrumb(line, "diag");
    }

    /// <summary>Detail for the local file only: no breadcrumb, no telemetry.</summary>
    public static void Trace(string category, string message) => Write("[" + category + "] trace " + message);

    /// <summary>
    /// Records an exception the caller swallows to keep running. A cancellation is the expected
    /// end of an operation and only traced; anything else is a warning with its type and message.
    /// </summary>
    public static void IfSwallowedAlive(string category, Exception ex, string context)
    {
        if (ex is OperationCanceledException)
        {
            Trace(category, context + " cancelled");
            return;
        }
        Warn(category, context + " ex=" + ex.GetType().Name + ": " + ex.Message);
    }

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // Local time to the millisecond plus the process id, so lines from several launcher
            // processes sharing one file can be told apart.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  pid={Environment.ProcessId}  {message}{Environment.NewLine}";
            // Gate serializes appends within this process only.
            lock (Gate)
                BoundedLogWriter.Append(LogPath, line);
        }
        catch
        {
            // намеренно: диагностика — no-op при неисправности диска/прав
        }
    }
}

/// <summary>
/// Reports a fingerprint once while it stays open; a different fingerprint replaces it and reports,
/// so A, B, A reports three times. Clear allows the same one again.
/// </summary>
internal sealed class DiagNoticeEpisode
{
    private readonly object _gate = new();
    private string? _openFingerprint;
    public bool ShouldReport(string fingerprint)
    {
        lock (_gate)
        {
            if (string.Equals(_openFingerprint, fingerprint, StringComparison.Ordinal))
                return false;
            _openFingerprint = fingerprint;
            return true;
        }
    }
    public void Clear()
    {
        lock (_gate)
            _openFingerprint = null;
    }
    public bool IsOpen
    {
        get { lock (_gate) return _openFingerprint is not null; }
    }
}
internal sealed class DiagNoticeSet
{
    private readonly object _gate = new();
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    public void CaptureOnce(string fingerprint, Action capture)
    {
        lock (_gate)
        {
            if (_reported.Contains(fingerprint))
                return;
            // capture runs under the lock and the fingerprint is recorded only after it returns,
            // so a throwing capture is retried on the next call.
            capture();
            _reported.Add(fingerprint);
        }
    }
    public void Clear()
    {
        lock (_gate)
            _reported.Clear();
    }
}
internal sealed class StateChangeNotice
{
    private readonly object _gate = new();
    private string? _last;
    /// <summary>
    /// Reports only on a change from the last state; the first call after construction or Reset
    /// always reports.
    /// </summary>
    public bool ShouldReport(string state)
    {
        lock (_gate)
        {
            if (string.Equals(_last, state, StringComparison.Ordinal))
                return false;
            _last = state;
            return true;
        }
    }
    public void Reset()
    {
        lock (_gate)
            _last = null;
    }
}
