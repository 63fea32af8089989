namespace VellaTor.Launcher.Cross;

// Where the dismissed incoming-change notices are remembered.
public partial class MainWindow
{
    private const string IncomingChangeDismissalsFileName = "incoming-change-dismissals.json";

    /// <summary>Test seam: a dismissals file outside the profile (null: the profile's own file).</summary>
    internal static string? IncomingChangeDismissalsPathOverride { get; set; }
}
