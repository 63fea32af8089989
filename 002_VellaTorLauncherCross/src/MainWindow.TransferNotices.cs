using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>One transfers notice per key per window, so a stuck pass does not report every tick.</summary>
    private static class TransferNoticeGate
    {
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
        private static readonly ConcurrentDictionary<string, DateTimeOffset> LastEntered = new(StringComparer.Ordinal);

        internal static bool TryEnter(string key)
        {
            var now = DateTimeOffset.UtcNow;
            while (true)
            {
                if (!LastEntered.TryGetValue(key, out var last))
                {
                    if (LastEntered.TryAdd(key, now)) return true;
                    continue;
                }
                if (now - last < Window) return false;
                if (LastEntered.TryUpdate(key, now, last)) return true;
            }
        }
    }

    // An account bootstrap pass goes on only while its account is current, the window open and
    // the folder-key lifecycle not ended.
    private static bool IsCurrentAccountBootstrap(bool accountCurrent, bool closing, bool lifecycleEnded)
        => accountCurrent && !closing && !lifecycleEnded;
}
