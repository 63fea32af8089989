using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private string? _supportCode;

    /// <summary>Keeps the account's support code from /me/quota; a change goes to the log support reads.</summary>
    private void UpdateSupportCode(string? supportCode)
    {
        var code = string.IsNullOrWhiteSpace(supportCode) ? null : supportCode.Trim();
        if (string.Equals(code, _supportCode, StringComparison.Ordinal)) return;
        _supportCode = code;
        DiagLog.Info("ACCOUNT", code is null ? "support code cleared" : "support code " + code);
    }
}
