/*
 * Holds MainWindow's nested enums, each a closed set of named outcomes or states, and a static
 * factory that builds one row control. The row creates no data of its own. Its four text cells
 * bind by property name to a FolderFileEventViewModel taken from the inherited DataContext. Their
 * brushes and fonts come from resources looked up at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, ViewModels.IFolderUpdatesActions, ViewModels.IIncomingChangeActions
{
    /// <summary>
    /// A field or variable of this type left unassigned holds its first member, NotAvailable,
    /// because an enum's default is its zero value.
    /// </summary>
    private enum AccountLinkInviteFallbackResult
    {
        NotAvailable,
        Ready,
        HandledFailure,
    }

    private enum AccountLinkInviteReuseResult
    {
        NotReusable,
        Reused,
        HandledFailure,
    }

    /// <summary>
    /// None comes first, so an unset value of this type reads as no failure.
    /// </summary>
    public enum BootstrapSessionFailure
    {
        None,
        Superseded,
        FoldersRemain,
        MintFailed,
        AdoptFailed,
        IdentityUnconfirmed,
        ReadbackFailed,
    }

    internal enum CollaboratorCapacityRoute
    {
        Plans,
        Roster,
    }

    internal enum ContactClipboardCoordinatorMiss
    {
        None,
        Retired,
        NotReady,
        Unauthenticated,
        FailedReported,
        FailedUnreported,
    }

    /// <summary>
    /// This enum does not open with None, so its zero value is Cleared and an unassigned
    /// ContentKeyClear reads as a successful clear.
    /// </summary>
    private enum ContentKeyClear
    {
        Cleared,
        Unverified,
        PartitionNotRetired,
        Owed,
        NoSecret,
    }

    internal enum DeviceSyncBannerReason
    {
        None,
        IdentityBlocked,
        ServerUnreachable,
    }

    internal enum FolderStatusSignal
    {
        None,
        Progress,
        RootMissing,
        CloudPlaceholder,
        Failure,
        Deferred,
        DiskFull,
        NotSyncedHere,
        NoLongerShared,
    }

    internal enum IdentityReadFailure
    {
        None,
        Permanent,
        AccountGone,
        Retryable,
        Outage,
    }

    private enum LogFilter
    {
        All,
        Important,
        Errors,
    }

    private enum ManualSendOperation
    {
        None,
        File,
        ShareLink,
        Clipboard,
    }

    internal enum OnboardingFinishAction
    {
        None,
        Close,
        Release,
    }

    internal enum RelaySessionProbe
    {
        Accepted,
        Refused,
        Unreachable,
        RefreshedUnconfirmed,
        Unavailable,
    }

    internal enum RetiredFolderRebindAction
    {
        Rebind,
        DropStaleRow,
    }

    internal enum ServerCheckOutcome
    {
        Reachable,
        Unreachable,
        Unhealthy,
    }

    private enum StoppedFolderRepoint
    {
        Repointed,
        Cancelled,
        Refused,
    }

    internal enum StoppedPathPresence
    {
        Present,
        Missing,
        Unknown,
    }

    /// <summary>
    /// The default value of this type is Uploading, its first member.
    /// </summary>
    internal enum UploadPillState
    {
        Uploading,
        Done,
        Failed,
        Copying,
        WaitingForReceiver,
    }

    /// <summary>
    /// Builds a fresh grid on each call, so every row gets its own controls. Nothing here sets a
    /// DataContext, so the bindings resolve once the row sits where its inherited data is a
    /// FolderFileEventViewModel.
    /// </summary>
    private static Control BuildFolderFileEventRow()
    {
        // The type, device and time columns size to their text and the path takes what remains. In
        // a 600-pixel row with cells 80, 60 and 50 wide plus three 10-pixel gaps, the path gets
        // 380 pixels.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(0, 2),
        };

        var type = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 0,
        };
        // nameof keeps the binding path in step with a rename of the view model property, though
        // the path is still matched at runtime.
        type.Bind(TextBlock.TextProperty, new Binding(nameof(FolderFileEventViewModel.TypeText)));
        // Binding to the resource observable, rather than reading the brush once, lets the color
        // follow later changes to the resource.
        type.Bind(TextBlock.ForegroundProperty, type.GetResourceObservable("Fg0Brush"));

        var device = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 1,
        };
        device.Bind(TextBlock.TextProperty, new Binding(nameof(FolderFileEventViewModel.DeviceText)));
        device.Bind(TextBlock.ForegroundProperty, device.GetResourceObservable("TetherBrush"));

        // Only this cell trims with an ellipsis because only the star column is width-limited; the
        // Auto columns grow to fit their text.
        var path = new TextBlock
        {
            FontSize = 11,
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [Grid.ColumnProperty] = 2,
        };
        path.Bind(TextBlock.TextProperty, new Binding(nameof(FolderFileEventViewModel.RelativePath)));
        // The path and time cells share the FontMono resource, so both pick up the same monospace
        // family.
        path.Bind(TextBlock.FontFamilyProperty, path.GetResourceObservable("FontMono"));

        var time = new TextBlock
        {
            FontSize = 10,
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 3,
        };
        time.Bind(TextBlock.TextProperty, new Binding(nameof(FolderFileEventViewModel.TimeText)));
        time.Bind(TextBlock.FontFamilyProperty, time.GetResourceObservable("FontMono"));

        // Placement comes from each child's Grid.Column value, not from the order in which
        // children are added.
        grid.Children.Add(type);
        grid.Children.Add(device);
        grid.Children.Add(path);
        grid.Children.Add(time);
        return grid;
    }
}
