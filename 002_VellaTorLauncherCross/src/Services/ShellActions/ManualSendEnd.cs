namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// The split tells callers whether the send may have gone out: Unconfirmed ended after the commit,
/// NotStarted before it.
/// </summary>
internal enum ManualSendEnd
{
    /// <summary>
    /// A terminal event arrived within the bounded wait.
    /// </summary>
    Settled = 0,

    /// <summary>
    /// The wait expired or the tray ended after the send committed.
    /// </summary>
    Unconfirmed,

    /// <summary>
    /// The wait expired or the tray ended before the bounded request start committed.
    /// </summary>
    NotStarted,
}
