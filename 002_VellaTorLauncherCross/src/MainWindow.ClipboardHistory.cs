using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private readonly ClipboardHistoryObservation _clipboardHistoryObservation = new();

    /// <summary>
    /// When this device first saw each clipboard history event, so a row can time out on how long
    /// it has been watched here as well as on its relay age.
    /// </summary>
    private sealed class ClipboardHistoryObservation
    {
        private const int MaxRemembered = 2048;
        private readonly ConcurrentDictionary<long, DateTimeOffset> _firstSeen = new();

        /// <summary>Notes the page's ids and answers how long each has been observed.</summary>
        internal Func<long, TimeSpan> Observe(IEnumerable<long> eventIds)
        {
            var now = DateTimeOffset.UtcNow;
            var ids = eventIds.ToHashSet();
            // Ids that left the history are forgotten once the record grows past its bound.
            if (_firstSeen.Count > MaxRemembered)
                foreach (var stale in _firstSeen.Keys.Where(id => !ids.Contains(id)).ToList())
                    _firstSeen.TryRemove(stale, out _);
            foreach (var id in ids) _firstSeen.TryAdd(id, now);
            return id => _firstSeen.TryGetValue(id, out var seen) ? now - seen : TimeSpan.Zero;
        }
    }
}
