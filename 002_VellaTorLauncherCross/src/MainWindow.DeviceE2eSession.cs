using System.Threading;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The session a device-E2E maintenance pass runs under: relay, token, publication binding and
// lifecycle token, captured together with the account generation when the pass begins.
public partial class MainWindow
{
    private string serverUrl = string.Empty;
    private string accessToken = string.Empty;
    private CancellationToken cancellationToken = new(canceled: true);
    private DeviceE2ePublicationBinding publicationBinding = DeviceE2ePublicationBinding.Create(-1, null, null);

    /// <summary>
    /// The pass may go on while the window is open, its lifecycle token is live and the account
    /// generation its binding was captured under still holds. Before any capture the token is
    /// cancelled, so nothing runs.
    /// </summary>
    private bool IsCurrentSessionOperation() =>
        !_isClosing
        && !cancellationToken.IsCancellationRequested
        && _accountGeneration.IsCurrent(publicationBinding.Generation);
}
