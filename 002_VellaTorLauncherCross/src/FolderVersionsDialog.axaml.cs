using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.FolderVersions;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

/// <summary>Folder history: a per-folder browser of file versions. Closing it disposes its
/// screen model.</summary>
public partial class FolderVersionsDialog : Window
{
    /// <summary>
    /// Stays null when the dialog is built with the parameterless constructor, which is why the
    /// handlers test it before use.
    /// </summary>
    private readonly FolderVersionsViewModel _vm;
    // How the retention dropdown closed decides whether its choice is kept: Escape, or a
    // keyboard movement on the open list that no accepting key or click followed, discards
    // the choice; every other close commits it.
    private bool _retentionDismissed;
    private bool _retentionArrowed;
    private bool _retentionAccepted;

    public FolderVersionsDialog() => InitializeComponent();

    public FolderVersionsDialog(FolderVersionsContext context) : this()
    {
        // The screen model's callbacks are posted to the UI thread, so it may raise them from any
        // thread.
        _vm = new FolderVersionsViewModel(context, action => Dispatcher.UIThread.Post(action));
        DataContext = _vm;
        Title = Loc.T("FolderVersions_WindowTitle");
        CloseButton.Click += (_, _) => Close();
        EscapeDismiss.Bind(this, CloseButton);
        Loc.Instance.CultureChanged += OnCultureChanged;
        // Unsubscribing lets the shared Loc instance drop its reference to this window. Disposal
        // happens only here, once the window is closed.
        Closed += (_, _) =>
        {
            Loc.Instance.CultureChanged -= OnCultureChanged;
            _vm.Dispose();
        };
        RetentionSelector.DropDownClosed += RetentionDropDownClosed;
        // Handled in the tunnelling phase, so a key is seen before the selector acts on it
        // and closes the open list.
        RetentionSelector.AddHandler(InputElement.KeyDownEvent, RetentionKeyDown, RoutingStrategies.Tunnel);
        // A wheel over the CLOSED selector must not scroll it and commit an entry opened for
        // review only; over the open list it still browses. Handled in the tunnelling
        // phase so the inner ScrollViewer never sees the event.
        RetentionSelector.AddHandler(InputElement.PointerWheelChangedEvent, RetentionWheel, RoutingStrategies.Tunnel);
        // Tunnelling and bubbling, also for handled events, and never handled here: a press on
        // an entry of the open list marks the choice as accepted.
        RetentionSelector.AddHandler(InputElement.PointerPressedEvent, RetentionPointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        // Every open re-arms Escape: a decision made for one open must never leak into the next.
        RetentionSelector.DropDownOpened += (_, _) => _retentionDismissed = false;
        _vm.Start();
        // The initial load uses the screen model's own close check. With no row, a failure is
        // recorded but not shown.
        _ = RunGuardedAsync(null, "load", () => _vm.IsClosed, () => _vm.LoadAsync(true));
    }

    /// <summary>The screen model behind this dialog.</summary>
    internal FolderVersionsViewModel ViewModel => _vm;

    /// <summary>
    /// The culture change may be raised off the UI thread, so both the title and the screen model
    /// are updated through a post.
    /// </summary>
    private void OnCultureChanged() => Dispatcher.UIThread.Post(() =>
    {
        Title = Loc.T("FolderVersions_WindowTitle");
        _vm?.Relocalize();
    });

    private void FilterChanged(object? sender, RoutedEventArgs e)
    {
        // Unchecking a radio button raises this event too. Reacting only to the checked one sets
        // the filter once per switch.
        if (_vm == null || sender is not RadioButton radio || radio.IsChecked != true) return;
        // A radio button with an unlisted name falls back to All.
        _vm.Filter = radio.Name switch
        {
            "FilterWithHistory" => FolderVersionsFilter.WithHistory,
            "FilterChangedByContacts" => FolderVersionsFilter.ChangedByContacts,
            "FilterDeleted" => FolderVersionsFilter.Deleted,
            _ => FolderVersionsFilter.All,
        };
    }

    private void RetentionPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a press on an entry of the open list counts. The press that opens the closed
        // selector must not mark the later close as accepted.
        if (RetentionSelector.IsDropDownOpen && e.Source is Avalonia.Visual v && v.FindAncestorOfType<ComboBoxItem>(true) != null)
        {
            _retentionAccepted = true;
        }
    }

    /// <summary>How a key behaves while the retention dropdown is open.</summary>
    internal enum RetentionKeyEffect
    {
        /// <summary>A modifier or lock key: it leaves the verdict untouched.</summary>
        None,
        /// <summary>Escape: the list closes without a choice.</summary>
        Dismiss,
        /// <summary>Enter or Space: the highlighted entry is chosen.</summary>
        Accept,
        /// <summary>Any other key moves the highlight; unless a choice follows, the close
        /// discards it.</summary>
        MovesSelection,
    }

    /// <summary>
    /// Modifier and lock keys must not count as movement. Otherwise pressing Shift alone on the
    /// open list would make the close discard the choice.
    /// </summary>
    internal static RetentionKeyEffect ClassifyOpenRetentionKey(Key key) => key switch
    {
        Key.Escape => RetentionKeyEffect.Dismiss,
        Key.Enter or Key.Space => RetentionKeyEffect.Accept,
        Key.None or Key.CapsLock or Key.LWin or Key.RWin or
        Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or
        Key.LeftAlt or Key.RightAlt => RetentionKeyEffect.None,
        _ => RetentionKeyEffect.MovesSelection,
    };

    private void RetentionKeyDown(object? sender, KeyEventArgs e)
    {
        if (RetentionSelector.IsDropDownOpen)
        {
            switch (ClassifyOpenRetentionKey(e.Key))
            {
                case RetentionKeyEffect.Dismiss: _retentionDismissed = true; break;
                case RetentionKeyEffect.Accept: _retentionAccepted = true; break;
                case RetentionKeyEffect.MovesSelection: _retentionArrowed = true; break;
            }
        }

        // On a CLOSED selector the navigation keys would change the committed entry without
        // opening the list; they are swallowed unless Alt is held.
        if (!RetentionSelector.IsDropDownOpen && e.Key is
                Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Up or Key.Down &&
            (e.KeyModifiers & KeyModifiers.Alt) == 0)
        {
            // Marking the key handled in the tunnelling phase keeps the selector from moving its
            // committed entry.
            e.Handled = true;
        }
    }

    private void RetentionWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!RetentionSelector.IsDropDownOpen)
        {
            e.Handled = true;
        }
    }

    /// <summary>Every close path funnels here: a dismissed list, or one moved by keyboard
    /// without an accepting key or click, discards the draft; any other close commits it.</summary>
    private async void RetentionDropDownClosed(object? sender, EventArgs e)
    {
        // Escape always discards. Keyboard movement discards only when no Enter, Space or click on
        // an entry came after it. For example, Down then Enter commits, while Down then a click
        // outside the list discards.
        var discard = _retentionDismissed || _retentionArrowed && !_retentionAccepted;
        // All three flags are cleared on every close. Movement and acceptance are reset only here,
        // so the next open starts with no verdict.
        _retentionDismissed = _retentionArrowed = _retentionAccepted = false;

        if (discard)
        {
            _vm?.DiscardRetentionDropDown();
            return;
        }

        // Commit failures have no row to show on, so they reach telemetry only.
        await RunGuardedAsync(null, "retention", () => _vm?.CommitRetentionChoice() ?? Task.CompletedTask);
    }

    private async void RetentionConfirmClicked(object? sender, RoutedEventArgs e) =>
        await RunGuardedAsync(null, "retention", () => _vm?.ConfirmRetentionShortening() ?? Task.CompletedTask);

    private void RetentionCancelClicked(object? sender, RoutedEventArgs e) =>
        _vm?.CancelRetentionShortening();

    private static VersionRowViewModel? RowOf(object? sender) =>
        (sender as Control)?.DataContext as VersionRowViewModel;

    /// <summary>Runs an action button's work with failure feedback: failures such as a deleted
    /// local file or an unreadable temp copy would otherwise escape as unobserved task
    /// exceptions and leave the row doing nothing. Writes the row's feedback label directly so
    /// a failure is visible even on a row that has no feedback of its own.</summary>
    private Task RunGuardedAsync(VersionRowViewModel? row, string action, Func<Task> work) =>
        RunGuardedAsync(row, action, () => _vm == null || _vm.IsClosed, work);

    /// <summary>RunGuardedAsync with the close check injected so tests can model both sides
    /// of the guard around the failure path.</summary>
    internal static async Task RunGuardedAsync(VersionRowViewModel? row, string action, Func<bool> closing,
        Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // A failure arriving after the window has closed must not write the disposed row.
            if (!closing()) row?.SetStatus(() => string.Format(Loc.T("Common.ErrorFormat"), ex.Message), true);
            // Telemetry is recorded even when the window has already closed.
            VellaTor.Core.Diagnostics.Telemetry.CaptureError("FolderVersionsDialog." + action, ex);
        }
    }

    private async void RevertClicked(object? sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        await RunGuardedAsync(row, "revert", async () =>
        {
            // A sender without a row as its data context does nothing.
            if (_vm != null && row != null) await _vm.RevertAsync(row);
        });
    }

    private async void CompareClicked(object? sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        await RunGuardedAsync(row, "compare", async () =>
        {
            if (_vm != null && row != null) await _vm.ToggleCompareAsync(row);
        });
    }

    private async void RestoreClicked(object? sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        await RunGuardedAsync(row, "restore", async () =>
        {
            if (_vm != null && row != null) await _vm.RestoreAsync(row);
        });
    }

    private async void DeleteClicked(object? sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        await RunGuardedAsync(row, "delete", async () =>
        {
            if (_vm != null && row != null) await _vm.DeleteFromHistoryAsync(row);
        });
    }

    private async void RetryClicked(object? sender, RoutedEventArgs e) =>
        await RunGuardedAsync(null, "reload", async () =>
        {
            if (_vm != null) await _vm.RetryAsync();
        });

    private async void OpenClicked(object? sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        await RunGuardedAsync(row, "open", async () =>
        {
            // The check sits inside the guarded work so that even a missing row or screen model
            // takes the same exception path.
            if (_vm == null || row == null) return;
            var path = await _vm.ExportToTempAsync(row);
            // A null path ends here without feedback. Only a failed launch writes the row's error.
            if (path != null && !FolderOpener.TryOpenFile(path))
            {
                row.SetStatus(() => Loc.T("FolderVersions_Error_OpenFailed"), true);
            }
        });
    }

    private async void SaveAsClicked(object? sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        await RunGuardedAsync(row, "save-as", async () =>
        {
            if (_vm == null || row == null) return;
            // A QA run queues the save path instead of raising the native picker.
            if (QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.File, out var qaTarget))
            {
                await _vm.SaveCopyAsync(row, qaTarget);
                return;
            }
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new()
            {
                SuggestedFileName = row.History.Name,
                Title = Loc.T("FolderVersions_Action_SaveAs"),
            });
            // A null file means the picker was dismissed, which is not treated as a failure.
            if (file == null) return; // cancelled
            var target = file.TryGetLocalPath();
            // A picked location with no local file-system path cannot be written, so it is
            // reported on the row as a failed save.
            if (string.IsNullOrWhiteSpace(target))
            {
                row.SetStatus(() => Loc.T("FolderVersions_Error_SaveFailed"), true);
                return;
            }
            await _vm.SaveCopyAsync(row, target);
        });
    }
}
