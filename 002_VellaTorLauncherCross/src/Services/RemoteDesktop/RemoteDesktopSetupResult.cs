namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>How a managed remote-desktop setup ended; the reason code says why when it did not succeed.</summary>
internal sealed record RemoteDesktopSetupResult(bool Succeeded, string? ReasonCode)
{
    /// <summary>Setup finished and the target can serve sessions.</summary>
    public bool IsReady => Succeeded;
}
