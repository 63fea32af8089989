/*
 * A modal picker for a folder on one of the account's server agents, fed by delegates the caller
 * passes to Configure. Until Configure runs, listing does nothing, because the browse delegate is
 * still null. Choosing an agent lists its root, and Up, Open and double-tapping a directory list
 * other paths. Each listing bumps a shared counter, so only the newest result updates the path
 * box, status and entry list. Add stores the normalized remote path, local path and name, and sets
 * Confirmed only for a non-blank path. The caller reads these properties after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Picks a folder on one of the account's server agents: the agent, the remote folder (browsed
/// through the relay), an optional local copy and an optional name.
/// </summary>
public sealed class AddServerFolderDialog : Window
{
    /// <summary>A server agent the folder can live on.</summary>
    public sealed record AgentChoice(string DeviceId, string DeviceName)
    {
        /// <summary>
        /// The agent combo box shows this text, which falls back to the device id when the name is
        /// blank.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(DeviceName) ? DeviceId : DeviceName;
    }

    private readonly ComboBox _agents = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox _remotePath = new() { Name = "AddServerFolderRemotePathTextBox" };
    private readonly ListBox _entries = new() { Height = 220 };
    private readonly TextBlock _status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBox _localPath = new();
    private readonly TextBox _displayName = new();
    private readonly Button _add = new() { Name = "AddServerFolderAddButton", IsDefault = true };
    /// <summary>
    /// These stay null until Configure, and ListAsync returns early while _browse is null.
    /// </summary>
    private Func<string, string, Task<RemoteBrowseResult>>? _browse;
    private Func<string, string, string?, Task<RemoteBrowseResult>>? _browseWithProtocol;
    private Func<string, string, string>? _normalize;
    /// <summary>
    /// This is the default token, which cannot be cancelled, until Configure replaces it.
    /// </summary>
    private CancellationToken _lifecycle;
    private const string BrowseKindList = "list";
    /// <summary>
    /// Each listing takes the next value and applies its result only if no newer listing has
    /// started since.
    /// </summary>
    private int _browseVersion;

    public AddServerFolderDialog()
    {
        Title = Loc.T("AddServerFolder_Title");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var up = new Button { Content = Loc.T("AddServerFolder_Up") };
        var open = new Button { Content = Loc.T("AddServerFolder_Open") };
        var cancel = new Button { Content = Loc.T("Common_Cancel"), IsCancel = true };
        _add.Content = Loc.T("AddServerFolder_Add");
        // The listing task is discarded, so a failed browse shows up only in the status line that
        // ListAsync sets.
        up.Click += (_, _) => _ = ListAsync(ParentOf(_remotePath.Text ?? string.Empty));
        open.Click += (_, _) => _ = ListAsync(_remotePath.Text ?? string.Empty);
        _entries.DoubleTapped += (_, _) =>
        {
            if (_entries.SelectedItem is EntryItem { Entry.IsDirectory: true } item) _ = ListAsync(item.Entry.Path);
        };
        // Switching agents starts again at that agent's root, the empty path.
        _agents.SelectionChanged += (_, _) => _ = ListAsync(string.Empty);
        _add.Click += (_, _) =>
        {
            // With no agent selected, Add is ignored and the dialog stays open.
            if (SelectedDeviceId is null) return;
            // A path that normalizes to blank leaves Confirmed false and keeps the dialog open.
            VirtualPath = Normalize(_remotePath.Text ?? string.Empty);
            LocalPath = _localPath.Text;
            DisplayName = _displayName.Text;
            Confirmed = !string.IsNullOrWhiteSpace(VirtualPath);
            if (Confirmed) Close();
        };
        cancel.Click += (_, _) => Close();
        var pathRow = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(up, Dock.Right);
        DockPanel.SetDock(open, Dock.Right);
        pathRow.Children.Add(up);
        pathRow.Children.Add(open);
        pathRow.Children.Add(_remotePath);
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = Loc.T("AddServerFolder_Agent") }, _agents,
                new TextBlock { Text = Loc.T("AddServerFolder_RemotePath") }, pathRow, _entries, _status,
                new TextBlock { Text = Loc.T("AddServerFolder_LocalPath") }, _localPath,
                new TextBlock { Text = Loc.T("AddServerFolder_DisplayName") }, _displayName,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, _add },
                },
            },
        };
    }

    public bool Confirmed { get; private set; }
    public string? SelectedDeviceId => (_agents.SelectedItem as AgentChoice)?.DeviceId;
    public string? VirtualPath { get; private set; }
    public string? LocalPath { get; private set; }
    public string? DisplayName { get; private set; }

    /// <param name="browse">Lists a remote folder of an agent.</param>
    /// <param name="browseWithProtocol">The same with the browse kind named; the dialog lists with kind "list".</param>
    /// <param name="normalize">The canonical form of a remote path for an agent.</param>
    /// <param name="onSeed">Runs once the dialog is filled, so a caller can preselect values.</param>
    /// <param name="lifecycleToken">Closes the dialog when the account or window lifecycle ends.</param>
    public void Configure(
        IReadOnlyList<AgentChoice> agents,
        Func<string, string, Task<RemoteBrowseResult>> browse,
        Func<string, string, string?, Task<RemoteBrowseResult>> browseWithProtocol,
        Func<string, string, string> normalize,
        Action<AddServerFolderDialog>? onSeed,
        CancellationToken? lifecycleToken)
    {
        _browse = browse;
        _browseWithProtocol = browseWithProtocol;
        _normalize = normalize;
        _lifecycle = lifecycleToken ?? CancellationToken.None;
        if (_lifecycle.CanBeCanceled)
        {
            // Cancellation callbacks can run on any thread, so Close is posted to the UI thread;
            // the registration is disposed when the window closes.
            var registration = _lifecycle.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(Close));
            Closed += (_, _) => registration.Dispose();
        }
        _agents.ItemsSource = agents;
        // Selecting an agent raises SelectionChanged, which starts the first listing, so the
        // delegates must already be assigned above.
        if (agents.Count > 0) _agents.SelectedIndex = 0;
        onSeed?.Invoke(this);
    }

    /// <summary>
    /// With no agent or normalizer, the path is only trimmed.
    /// </summary>
    private string Normalize(string path) =>
        SelectedDeviceId is { } device && _normalize is not null ? _normalize(device, path) : path.Trim();

    private static string ParentOf(string path)
    {
        // For example, " a/b/ " becomes "a/b", the cut falls at index 1 and the result is "a"; for
        // "/a" or "a" the cut is at most 0, which gives the empty root.
        var trimmed = path.Trim().TrimEnd('/', '\\');
        var cut = trimmed.LastIndexOfAny(['/', '\\']);
        return cut <= 0 ? string.Empty : trimmed[..cut];
    }

    /// <summary>Lists <paramref name="path"/> on the selected agent; a newer listing wins over an older one.</summary>
    private async Task ListAsync(string path)
    {
        // No listing runs without an agent, before Configure, or once the lifecycle token is
        // cancelled.
        if (SelectedDeviceId is not { } device || _browse is null || _lifecycle.IsCancellationRequested) return;
        var version = ++_browseVersion;
        var normalized = Normalize(path);
        _status.Text = Loc.T("AddServerFolder_Listing");
        RemoteBrowseResult result;
        try
        {
            // The protocol-aware delegate, called with kind "list", is preferred when present.
            result = _browseWithProtocol is not null
                ? await _browseWithProtocol(device, normalized, BrowseKindList)
                : await _browse(device, normalized);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = RemoteBrowseResult.Fail(ex.Message);
        }
        // If Open is clicked twice and the first reply arrives last, it holds version 1 against a
        // current 2 and is dropped.
        if (version != _browseVersion) return;
        _remotePath.Text = normalized;
        _status.Text = result.Ok ? string.Empty : result.Error;
        // Files are filtered out, so only directories can be picked or opened.
        _entries.ItemsSource = result.Entries.Where(e => e.IsDirectory).Select(e => new EntryItem(e)).ToList();
    }

    private sealed record EntryItem(RemoteBrowseEntry Entry)
    {
        /// <summary>
        /// The list box shows only the entry's name.
        /// </summary>
        public override string ToString() => Entry.Name;
    }
}
