namespace VellaTor.Launcher.Cross.Controls;

public partial class DevicesView
{
    /// <summary>Shows what the last revoke did to the keys in the "Encryption keys" column.</summary>
    public void ApplyLastRevokeOutcome(KeyStatusKind kind, string text) => SetKeyRecoveryStatus(text, kind);
}
