/*
 * Lists the conflict copies found under each requested folder root and lets the user reveal one in
 * the file manager. The main constructor scans only roots that the caller's predicate reports as
 * current and that pass the library's path check, builds one display row per conflict, then binds
 * the rows and shows an empty state when none were found. The folder button rechecks the row's
 * root and file before calling the reveal delegate, and shows an error text when any step fails.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using ConflictLib = VellaTor.Core.Conflicts;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

public partial class ConflictReviewDialog : Window
{
    public sealed class Row
    {
        public required ConflictLib.ConflictCopy Conflict { get; init; }
        public string FolderRoot { get; init; } = string.Empty;
        public string Headline { get; init; } = string.Empty;
        public string LocalVersion { get; init; } = string.Empty;
        public string IncomingVersion { get; init; } = string.Empty;
        public string Location { get; init; } = string.Empty;
    }

    private readonly List<Row> _rows = [];
    private readonly List<string> _requestedRoots = [];
    private readonly Func<string, bool> _isCurrentRoot;
    private readonly Func<string, bool> _reveal;

    public int RemainingCount => _rows.Count;
    /// <summary>
    /// True only if at least one root was requested and every requested root, including any skipped
    /// during scanning, is still current and passes the path check; with no roots it is false.
    /// </summary>
    internal bool HasCurrentContext =>
        _requestedRoots.Count > 0 &&
        _requestedRoots.TrueForAll(root =>
            IsCurrentRoot(root) && ConflictLib.ConflictReview.IsSafeLocalPath(root, root));

    /// <summary>
    /// Treats no root as current; the main constructor chains here so InitializeComponent runs
    /// before the named controls are used.
    /// </summary>
    public ConflictReviewDialog()
    {
        _isCurrentRoot = _ => false;
        _reveal = FolderOpener.TryRevealInFolder;
        InitializeComponent();
    }

    public ConflictReviewDialog(IReadOnlyList<(string Name, string Root)> folders,
        Func<string, bool> isCurrentRoot,
        Func<string, bool>? reveal = null) : this()
    {
        _isCurrentRoot = isCurrentRoot;
        _reveal = reveal ?? FolderOpener.TryRevealInFolder;
        foreach (var folder in folders)
        {
            // Recorded before filtering, so HasCurrentContext also judges roots that were skipped.
            _requestedRoots.Add(folder.Root);
            if (!IsCurrentRoot(folder.Root) ||
                !ConflictLib.ConflictReview.IsSafeLocalPath(folder.Root, folder.Root)) continue;
            foreach (var conflict in ConflictLib.ConflictReview.Scan(folder.Root))
            {
                var saved = conflict.SavedAtUtc is { } savedAtUtc
                    ? LauncherHelpers.FormatLocalDateTime(savedAtUtc)
                    : Loc.T("ConflictReview_UnknownTime");
                _rows.Add(new Row
                {
                    Conflict = conflict,
                    FolderRoot = Path.GetFullPath(folder.Root),
                    Headline = conflict.RelativePath,
                    LocalVersion = Loc.T("ConflictReview_Provenance"),
                    IncomingVersion = Loc.TF("ConflictReview_SavedCopy", folder.Name, saved,
                        conflict.ConflictSizeBytes < 0
                            ? "?"
                            : conflict.ConflictSizeBytes.ToString("N0",
                                System.Globalization.CultureInfo.CurrentCulture)),
                    Location = conflict.ConflictCopyPath,
                });
            }
        }
        TitleText.Text = Loc.TF("ConflictReview_Title", _rows.Count.ToString("N0"));
        ConflictItems.ItemsSource = _rows;
        EmptyState.IsVisible = _rows.Count == 0;
        CloseButton.Click += (_, _) => Close();
        EscapeDismiss.Bind(this, CloseButton);
    }

    private bool IsCurrentRoot(string root)
    {
        // A predicate that throws counts as not current instead of escaping into the caller.
        try { return _isCurrentRoot(root); }
        catch { return false; }
    }

    private void OpenFolderClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not Row row) return;
        if (!_rows.Contains(row)) return;
        // The checks short-circuit in order, so reveal runs only for a current root and a file
        // that passes IsSafeRevealPath; any false result, including reveal returning false, shows
        // the same error.
        if (!IsCurrentRoot(row.FolderRoot) ||
            !IsSafeRevealPath(row.FolderRoot, row.Conflict.ConflictCopyPath) ||
            !_reveal(row.Conflict.ConflictCopyPath))
        {
            ErrorText.Text = Loc.T("ConflictReview_OpenFolderError");
            ErrorText.IsVisible = true;
        }
    }

    /// <summary>
    /// The path must pass the library check against the root, carry a conflict-file name, and exist
    /// when checked.
    /// </summary>
    internal static bool IsSafeRevealPath(string root, string path) =>
        ConflictLib.ConflictReview.IsSafeLocalPath(root, path) &&
        ConflictLib.ConflictReview.IsConflictFileName(Path.GetFileName(path)) &&
        File.Exists(path);
}
