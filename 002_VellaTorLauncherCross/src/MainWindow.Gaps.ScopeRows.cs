namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
	/// <summary>A contact's standing on one folder, as the scope rows read it.</summary>
	internal enum FolderAccessStanding
	{
		// No relationship to the folder: the row stays hidden.
		None,
		NotShared,
		Member,
		Rejected
	}
}
