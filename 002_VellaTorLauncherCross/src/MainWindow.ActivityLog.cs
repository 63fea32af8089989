using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

// The activity/diagnostic log queues, the connectivity notice gate and the notices held past modals.
public partial class MainWindow
{
    private readonly PendingLogQueue _pendingLogEntries = new();
    private readonly PendingLogQueue _pendingDiagnosticLogEntries = new();
    private readonly ConnectivityNoticeGate _connectivityNoticeGate = new();
    private readonly DeferredNoticeQueue _noticeDeferredPastModals = new();

    /// <summary>Log lines waiting for the next UI flush; any thread may enqueue.</summary>
    private sealed class PendingLogQueue
    {
        private readonly ConcurrentQueue<(DateTime time, string text, string? friendly)> _items = new();
        private volatile bool _closed;

        public bool IsEmpty => _items.IsEmpty;

        public void Enqueue((DateTime time, string text, string? friendly) item)
        {
            if (!_closed) _items.Enqueue(item);
        }

        /// <summary>Takes the next line when its text fits <paramref name="budget"/>; the first line of a flush always fits.</summary>
        public bool TryDequeue(int budget, out (DateTime time, string text, string? friendly) item, out int textLength)
        {
            textLength = 0;
            item = default;
            if (!_items.TryPeek(out var next)) return false;
            int length = next.text?.Length ?? 0;
            if (length > budget && budget < 131072) return false;
            if (!_items.TryDequeue(out item)) return false;
            textLength = item.text?.Length ?? 0;
            return true;
        }

        /// <summary>Drops what is queued; with <paramref name="close"/> later lines are dropped too.</summary>
        public void Clear(bool close)
        {
            if (close) _closed = true;
            _items.Clear();
        }
    }

    private enum ConnectivityNoticeKind
    {
        Generic,
        NoInternet,
        VellaTorUnreachable,
    }

    /// <summary>
    /// One connectivity notice per outage episode: a specific probe verdict publishes at once,
    /// agent transport failures schedule one delayed generic notice.
    /// </summary>
    private sealed class ConnectivityNoticeGate
    {
        private long _episode;
        private bool _published;
        private bool _genericScheduled;
        private bool _immediateApproved;
        private readonly HashSet<ConnectivityNoticeKind> _publishedKinds = new();

        public bool IsActive { get; private set; }

        public readonly record struct Decision(bool PublishNow, bool ScheduleGeneric, long Episode);

        public Decision Observe(ConnectivityNoticeKind kind)
        {
            if (!IsActive)
            {
                IsActive = true;
                _episode++;
            }
            if (kind == ConnectivityNoticeKind.Generic)
            {
                bool schedule = !_genericScheduled && !_published;
                _genericScheduled |= schedule;
                return new Decision(false, schedule, _episode);
            }
            bool publish = _publishedKinds.Add(kind);
            if (publish)
            {
                _published = true;
                _immediateApproved = true;
            }
            return new Decision(publish, false, _episode);
        }

        /// <summary>A user-facing connectivity line publishes unless this episode already told the user.</summary>
        public bool TryPublishImmediateGeneric()
        {
            if (_immediateApproved)
            {
                _immediateApproved = false;
                return true;
            }
            if (IsActive && _published) return false;
            if (IsActive) _published = true;
            return true;
        }

        public bool TryPublishDelayedGeneric(long episode)
        {
            if (!IsActive || episode != _episode || _published) return false;
            _published = true;
            return true;
        }

        public void NoteHealthy()
        {
            IsActive = false;
            _published = false;
            _genericScheduled = false;
            _immediateApproved = false;
            _publishedKinds.Clear();
        }
    }

    /// <summary>Sorts agent log lines into connectivity failures, recoveries and the launcher's own notices.</summary>
    private static class ConnectivityLogClassifier
    {
        private static readonly string[] FailureMarkers =
        {
            "server temporarily unreachable",
            "after transport timeout",
            "Connection refused",
            "No such host is known",
            "Name or service not known",
            "Network is unreachable",
            "No route to host",
        };

        private static readonly string[] RecoveryMarkers =
        {
            "stream restored in both directions",
            "connection restored",
            "reconnected to the server",
        };

        public static bool IsFailure(string text) =>
            FailureMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));

        /// <summary>A sync step put off for the next cycle, which an outage explains.</summary>
        public static bool IsDependentSyncFailure(string text) =>
            text.StartsWith("[sync]", StringComparison.Ordinal)
            && (text.Contains("deferred", StringComparison.OrdinalIgnoreCase)
                || text.Contains("retry next cycle", StringComparison.OrdinalIgnoreCase));

        public static bool IsRecovery(string text) =>
            RecoveryMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));

        /// <summary>The launcher's own "cannot reach" lines that the gate publishes once per episode.</summary>
        public static bool IsUserFacingNotice(string text)
        {
            if (!text.StartsWith("(user) ", StringComparison.Ordinal)) return false;
            var body = text.Substring("(user) ".Length);
            return body == Loc.T("Main_CannotReachServer")
                || body == Loc.T("Main_NoInternetRetrying")
                || body == Loc.T("Main_VellaTorUnreachableRetrying");
        }
    }

    /// <summary>Notices held while a modal owns the moment, shown one at a time afterwards.</summary>
    private sealed class DeferredNoticeQueue
    {
        private readonly List<(string title, string body, Func<bool>? valid, string? key)> _items = new();

        public bool IsEmpty => _items.Count == 0;

        /// <summary>A keyed notice replaces the older one with the same key.</summary>
        public void Add(string title, string body, Func<bool>? valid, string? key)
        {
            if (key is not null) Remove(key);
            _items.Add((title, body, valid, key));
        }

        public void Remove(string key) =>
            _items.RemoveAll(n => string.Equals(n.key, key, StringComparison.Ordinal));

        /// <summary>The oldest notice still valid; stale ones are dropped on the way.</summary>
        public (string title, string body)? Drain()
        {
            while (_items.Count > 0)
            {
                var next = _items[0];
                _items.RemoveAt(0);
                if (next.valid is null || next.valid()) return (next.title, next.body);
            }
            return null;
        }
    }

    /// <summary>What a refresh failure tells the user, and the technical line for diagnostics.</summary>
    private static class UserFacingFailureText
    {
        public static string Describe(Exception ex) => ex switch
        {
            TaskCanceledException or TimeoutException => Loc.T("Main_CannotReachServer"),
            HttpRequestException { InnerException: SocketException } => Loc.T("Main_CannotReachServer"),
            HttpRequestException { StatusCode: { } status } => $"{ex.Message} ({(int)status})",
            _ => ex.Message,
        };

        public static string Technical(Exception ex) =>
            ex.InnerException is null
                ? $"{ex.GetType().Name}: {ex.Message}"
                : $"{ex.GetType().Name}: {ex.Message} <- {ex.InnerException.GetType().Name}: {ex.InnerException.Message}";
    }
}
