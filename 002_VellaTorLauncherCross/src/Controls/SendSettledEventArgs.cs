using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Bilan d'une opération de la barre Envoyer une fois entièrement achevée.
/// </summary>
/// <param name="Sent">Vrai si l'envoi a abouti.</param>
/// <param name="Message">Détail textuel du bilan.</param>
/// <param name="Target">Représentant du bilan.</param>
/// <param name="Kind">Type de l'opération émettrice.</param>
internal sealed record SendSettledEventArgs(
    bool Sent,
    string Message,
    ManualSendTarget Target,
    ManualSendOperationKind Kind);
