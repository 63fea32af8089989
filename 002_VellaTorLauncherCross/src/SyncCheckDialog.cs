using Avalonia.Controls;
using Avalonia.Layout;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The "Check sync status" dialog: the newest check the service holds, one line per folder, with a
/// retry that asks the folder's agent for a fresh pass where the check did not find it in sync.
/// Closing hands the shown check back as the final outcome.
/// </summary>
internal sealed class SyncCheckDialog : Window
{
    public SyncCheckDialog(SyncCheckService service, Action<string> requestResync)
    {
        Title = Loc.T("Settings_CheckSyncStatus");
        Width = 480;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var (outcome, expiresAtUtc) = service.Latest;
        outcome ??= service.CheckThisDevice();
        var list = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(20) };
        if (outcome is null || outcome.Folders.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = Loc.T("SyncCheck_Row_Checking"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        }
        else
        {
            if (!outcome.Complete)
                list.Children.Add(new TextBlock { Text = Loc.T("SyncCheck_Incomplete_Body"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            foreach (var folder in outcome.Folders)
            {
                var row = SyncCheckPresentation.FolderRow(outcome, folder);
                var line = new DockPanel();
                if (row.State != FolderSyncState.InSync && row.State != FolderSyncState.NoDevices)
                {
                    var retry = new Button { Content = Loc.T("Main_Retry"), Margin = new Avalonia.Thickness(8, 0, 0, 0) };
                    var folderId = folder.FolderId;
                    retry.Click += (_, _) => { requestResync(folderId); retry.IsEnabled = false; };
                    DockPanel.SetDock(retry, Dock.Right);
                    line.Children.Add(retry);
                }
                line.Children.Add(new TextBlock
                {
                    Text = folder.DisplayName + " · " + row.StatusText,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                list.Children.Add(line);
            }
        }
        var close = new Button { Name = "SyncCheckCloseButton", Content = Loc.T("Main_Close"), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        list.Children.Add(close);
        Content = new ScrollViewer { Content = list, MaxHeight = 640 };
        Closed += (_, _) =>
        {
            FinalOutcome = outcome;
            FinalExpiresAtUtc = expiresAtUtc;
        };
    }

    /// <summary>The check the dialog showed, once it closed; null when there was none.</summary>
    public SyncCheckOutcome? FinalOutcome { get; private set; }

    public DateTimeOffset? FinalExpiresAtUtc { get; private set; }
}
