namespace VellaTor.Launcher.Cross.Services;

/// <summary>The transfer readout panel's content: speed, progress and total lines, percent, and whether anything is moving.</summary>
public sealed record TransferSnapshot(
    string SpeedText,
    string ProgressText,
    string TotalText,
    double ProgressPercent,
    bool IsActive)
{
    /// <summary>Nothing in flight: empty lines, 0 %, panel hidden.</summary>
    public static TransferSnapshot Zero { get; } = new(string.Empty, string.Empty, string.Empty, 0, false);
}
