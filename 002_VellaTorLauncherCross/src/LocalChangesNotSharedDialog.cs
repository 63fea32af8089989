using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Explains why a folder's local changes are not shared, opens the folder to review them, and
/// (for a reader) asks the owner for edit access.
/// </summary>
public sealed class LocalChangesNotSharedDialog : Window
{
    private readonly string _localPath;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly Button _requestAccess = new() { IsVisible = false };
    private Func<CancellationToken, Task<AccessRequestMutationStatus>>? _request;
    private readonly CancellationTokenSource _closing = new();

    public LocalChangesNotSharedDialog(string localPath, string folderLabel, bool readOnly)
    {
        _localPath = localPath;
        Title = Loc.T("FolderDiagnosis_Headline_LocalChanges");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var open = new Button { Content = Loc.T("LocalChangesDialog_OpenFolder") };
        var close = new Button { Content = Loc.T("Main_Close"), IsCancel = true, IsDefault = true };
        open.Click += (_, _) => FolderOpener.TryOpen(_localPath);
        close.Click += (_, _) => Close();
        _requestAccess.Click += async (_, _) => await RequestAccessAsync();
        Closed += (_, _) =>
        {
            _closing.Cancel();
            _closing.Dispose();
        };
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = Loc.T(readOnly
                        ? "FolderDiagnosis_Why_LocalChangesNotShared_Reader"
                        : "FolderDiagnosis_Why_LocalChangesNotShared"),
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock { Text = Loc.T("LocalChangesDialog_Body", folderLabel), TextWrapping = TextWrapping.Wrap, Opacity = 0.8 },
                _status,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { _requestAccess, open, close },
                },
            },
        };
    }

    /// <summary>
    /// Offers "ask for edit access" when a request callback is given; an earlier request shows as
    /// already sent.
    /// </summary>
    public void ConfigureContributorAccessRequest(
        string? ownerLabel,
        bool alreadyRequested,
        Func<CancellationToken, Task<AccessRequestMutationStatus>>? request)
    {
        _request = request;
        _requestAccess.Content = string.IsNullOrWhiteSpace(ownerLabel)
            ? Loc.T("LocalChangesDialog_RequestAccessOwnerUnknown")
            : Loc.T("LocalChangesDialog_RequestAccess", ownerLabel);
        _requestAccess.IsVisible = request is not null && !alreadyRequested;
        if (alreadyRequested) ShowStatus(Loc.T("LocalChangesDialog_RequestSent"));
    }

    private async Task RequestAccessAsync()
    {
        if (_request is null) return;
        _requestAccess.IsEnabled = false;
        try
        {
            var status = await _request(_closing.Token);
            if (status is AccessRequestMutationStatus.Succeeded or AccessRequestMutationStatus.DuplicateMutationNoOp)
            {
                _requestAccess.IsVisible = false;
                ShowStatus(Loc.T("LocalChangesDialog_RequestSent"));
            }
            else
            {
                _requestAccess.IsEnabled = true;
                ShowStatus(Loc.T("LocalChangesDialog_RequestRefused"));
            }
        }
        catch (OperationCanceledException)
        {
            // The dialog closed while the request ran.
        }
        catch (Exception)
        {
            // A failed request (network, relay) can be asked again.
            _requestAccess.IsEnabled = true;
            ShowStatus(Loc.T("LocalChangesDialog_RequestRefused"));
        }
    }

    private void ShowStatus(string text)
    {
        _status.Text = text;
        _status.IsVisible = true;
    }
}
