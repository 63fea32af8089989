using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Mandat encapsulant un enregistrement programmé de fan-out : le plan, un bundle clipboard
/// capturé au mandat, et le drapeau <see cref="RichWasDiscarded"/>, qui indique si la capture
/// clipboard a écarté du contenu riche.
/// </summary>
internal sealed record SendFanOutRequest(
    SendFanOutPlan Plan,
    ClipboardBundle Clipboard,
    bool RichWasDiscarded);
