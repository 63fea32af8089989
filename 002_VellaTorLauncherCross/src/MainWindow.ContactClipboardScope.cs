using System.Collections.Concurrent;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>Dual-channel signals, keyed by <see cref="WithScope"/>: the value names the device that applied the offer locally.</summary>
    private readonly ConcurrentDictionary<string, string> _transferDualChannelSignals = new(StringComparer.Ordinal);

    /// <summary>True when the signal was seen by <paramref name="device"/>.</summary>
    private static bool clipboardSignalSeen(string? signal, string device) =>
        !string.IsNullOrEmpty(signal) && string.Equals(signal, device, StringComparison.Ordinal);

    /// <summary>The key bound to one relay, account, device and generation.</summary>
    private static string WithScope(string key, TransferOperationContext scope) =>
        $"{scope.Server.Trim().TrimEnd('/')}|{scope.Owner}|{scope.Device}|{scope.Generation}|{key}";

    /// <summary>The scope still names this relay, account and device, and its account generation is current.</summary>
    private bool IsCurrentTransferScope(TransferOperationContext scope, string server, string? owner, string device) =>
        scope.Owns(owner, server, device, scope.Generation) && _accountGeneration.IsCurrent(scope.Generation);

    /// <summary>Throws when the token is cancelled or the captured clipboard lifecycle is no longer current.</summary>
    private void ThrowIfContactClipboardLifecycleRetired(CancellationTokenSource lifecycle, long generation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsCurrentContactClipboardLifecycle(lifecycle, generation))
            throw new OperationCanceledException("Contact clipboard lifecycle retired.");
    }
}
