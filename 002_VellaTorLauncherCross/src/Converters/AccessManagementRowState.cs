namespace VellaTor.Launcher.Cross.Converters;

/// <summary>
/// A contact row's access-management state. <see cref="Message"/> is the row with its editor
/// closed; the card's chips show while the row state is below it and the editor while it is not it.
/// </summary>
public enum AccessManagementRowState
{
    Message,

    /// <summary>The row's editor is open (its details and actions show).</summary>
    Editor,
}
