namespace VellaTor.Launcher.Cross;

/// <summary>Serializes publishing this device's keys with transfer preparation.</summary>
public partial class MainWindow
{
    private readonly DevicePublicationGate _devicePublicationGate = new();

    /// <summary>
    /// One holder at a time. Preparation waits a bounded time and goes on without the gate when it
    /// is not free by then; only a gate actually acquired is released.
    /// </summary>
    private sealed class DevicePublicationGate
    {
        internal static readonly TimeSpan PrepareAcquisitionTimeout = TimeSpan.FromSeconds(10);

        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>A positive <paramref name="qaWait"/> replaces <paramref name="timeout"/> (QA seam).</summary>
        internal Task<bool> TryAcquireAsync(TimeSpan timeout, TimeSpan qaWait, CancellationToken ct)
            => _gate.WaitAsync(qaWait > TimeSpan.Zero ? qaWait : timeout, ct);

        internal void Release() => _gate.Release();
    }
}
