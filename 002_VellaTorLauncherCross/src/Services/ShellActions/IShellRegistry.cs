using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>Seam over the Windows registry.</summary>
internal interface IShellRegistry
{
    /// <summary>
    /// The nullable return leaves a missing value for the caller to handle.
    /// </summary>
    string? GetValue(string subKey, string name);

    void SetValue(string subKey, string name, string value);

    /// <summary>
    /// Acts on a whole subkey rather than on one named value, unlike SetValue.
    /// </summary>
    void DeleteTree(string subKey);
}

internal enum ShellSendAdmission
{
    Admitted = 0,
    ComposerBusy,
    TargetGone,
}

internal enum ShellSendVerdict
{
    Sent = 0,

    NotSent,

    Unconfirmed,

    /// <summary>
    /// The composer was already busy at admission.
    /// </summary>
    Busy,

    NoResult,
}
