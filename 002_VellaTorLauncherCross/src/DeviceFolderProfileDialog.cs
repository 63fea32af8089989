using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Offers to copy the folder selection of another device of the account. Each device row applies
/// its selection through the caller's apply function; the dialog result is true once one applied.
/// </summary>
public sealed class DeviceFolderProfileDialog : Window
{
    private readonly Func<string, Task<FolderProfileApplyDialogOutcome>> _apply;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly List<Button> _buttons = [];
    private bool _busy;

    public DeviceFolderProfileDialog(
        IReadOnlyList<DeviceFolderProfile> devices,
        Func<string, Task<FolderProfileApplyDialogOutcome>> apply)
    {
        _apply = apply;
        Title = Loc.T("RestoreFolders_Title");
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var rows = new StackPanel { Spacing = 8 };
        foreach (var device in devices)
        {
            var use = new Button { Name = "RestoreFoldersUse_" + device.DeviceId, Content = Loc.T("RestoreFolders_Use"), HorizontalAlignment = HorizontalAlignment.Right };
            use.Click += async (_, _) => await ApplyAsync(device.DeviceId);
            _buttons.Add(use);
            var label = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = string.IsNullOrWhiteSpace(device.DeviceName) ? device.DeviceId : device.DeviceName, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = Loc.TF("RestoreFolders_FolderCount", device.EnabledFolderCount), Opacity = 0.7 },
                },
            };
            var row = new DockPanel();
            DockPanel.SetDock(use, Dock.Right);
            row.Children.Add(use);
            row.Children.Add(label);
            rows.Children.Add(row);
        }

        var skip = new Button { Name = "RestoreFoldersSkipButton", Content = Loc.T("RestoreFolders_Skip"), HorizontalAlignment = HorizontalAlignment.Right };
        skip.Click += (_, _) => Close(false);
        _buttons.Add(skip);
        // Escape skips, except while an apply is running.
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || _busy) return;
            e.Handled = true;
            Close(false);
        };

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = Loc.T("RestoreFolders_Intro"), TextWrapping = TextWrapping.Wrap },
                rows,
                _status,
                skip,
            },
        };
    }

    /// <summary>The Loc key for a relay refusal of the apply call.</summary>
    public static string RefusalKey(DeviceFolderProfileApplyResponse response) => response.FailureStatusCode switch
    {
        401 or 403 => "RestoreFolders_SessionExpired",
        404 => "RestoreFolders_SourceMissing",
        _ => "RestoreFolders_Refused",
    };

    /// <summary>The account session ended under the picker: close it without applying anything.</summary>
    public void DismissForEndedSession()
    {
        _busy = true;
        Close(false);
    }

    private async Task ApplyAsync(string sourceDeviceId)
    {
        // One apply at a time; the buttons stay disabled until it answers.
        if (_busy) return;
        _busy = true;
        SetButtonsEnabled(false);
        _status.Text = Loc.T("RestoreFolders_Applying");
        _status.IsVisible = true;
        FolderProfileApplyDialogOutcome outcome;
        try
        {
            outcome = await _apply(sourceDeviceId);
        }
        finally
        {
            _busy = false;
        }
        if (outcome.Closes)
        {
            Close(outcome.Applied);
            return;
        }
        _status.Text = outcome.Message;
        _status.IsVisible = !string.IsNullOrEmpty(outcome.Message);
        SetButtonsEnabled(true);
    }

    private void SetButtonsEnabled(bool enabled)
    {
        foreach (var button in _buttons) button.IsEnabled = enabled;
    }
}
