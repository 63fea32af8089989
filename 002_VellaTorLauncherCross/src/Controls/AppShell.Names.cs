using Avalonia.Controls;
using Avalonia.Controls.Shapes;

namespace VellaTor.Launcher.Cross.Controls;

// The shell builds its tree in code (InitializeComponent in AppShell.Layout.cs) and registers
// these names in its scope; they are read back from it.
public partial class AppShell
{
    private Border SidebarRail => this.Get<Border>(nameof(SidebarRail));
    private Grid ContentArea => this.Get<Grid>(nameof(ContentArea));
    private Grid FooterGrid => this.Get<Grid>(nameof(FooterGrid));
    private TextBlock VersionTextBlock => this.Get<TextBlock>(nameof(VersionTextBlock));
    private Ellipse RelayHealthDot => this.Get<Ellipse>(nameof(RelayHealthDot));
    private TextBlock RelayHealthText => this.Get<TextBlock>(nameof(RelayHealthText));
    private Border RelayHealthHelpHost => this.Get<Border>(nameof(RelayHealthHelpHost));
    private HelpHint RelayHealthHelpHint => this.Get<HelpHint>(nameof(RelayHealthHelpHint));
    private Button ThemeToggleButton => this.Get<Button>(nameof(ThemeToggleButton));
    private StrokeIcon ThemeIcon => this.Get<StrokeIcon>(nameof(ThemeIcon));
    private Button CollapseToggle => this.Get<Button>(nameof(CollapseToggle));
    internal Button PublicIpFooterButton => this.Get<Button>(nameof(PublicIpFooterButton));
    internal TextBlock PublicIpFooterText => this.Get<TextBlock>(nameof(PublicIpFooterText));
    private StrokeIcon CollapseIcon => this.Get<StrokeIcon>(nameof(CollapseIcon));

    private Button NavHome => this.Get<Button>(nameof(NavHome));
    private Button NavSend => this.Get<Button>(nameof(NavSend));
    private Button NavTransfers => this.Get<Button>(nameof(NavTransfers));
    private Button NavFolders => this.Get<Button>(nameof(NavFolders));
    private Button NavPeople => this.Get<Button>(nameof(NavPeople));
    private Button NavDevices => this.Get<Button>(nameof(NavDevices));
    private Button NavSettings => this.Get<Button>(nameof(NavSettings));

    private TextBlock NavTransfersLabel => this.Get<TextBlock>(nameof(NavTransfersLabel));
    private Border NavTransfersBadge => this.Get<Border>(nameof(NavTransfersBadge));
    private TextBlock NavTransfersBadgeText => this.Get<TextBlock>(nameof(NavTransfersBadgeText));
    private Border NavTransfersBadgeCorner => this.Get<Border>(nameof(NavTransfersBadgeCorner));
    private TextBlock NavTransfersBadgeCornerText => this.Get<TextBlock>(nameof(NavTransfersBadgeCornerText));
    private TextBlock NavPeopleLabel => this.Get<TextBlock>(nameof(NavPeopleLabel));
    private Border NavPeopleBadge => this.Get<Border>(nameof(NavPeopleBadge));
    private TextBlock NavPeopleBadgeText => this.Get<TextBlock>(nameof(NavPeopleBadgeText));
    private Border NavPeopleBadgeCorner => this.Get<Border>(nameof(NavPeopleBadgeCorner));
    private TextBlock NavPeopleBadgeCornerText => this.Get<TextBlock>(nameof(NavPeopleBadgeCornerText));
    private TextBlock NavFoldersLabel => this.Get<TextBlock>(nameof(NavFoldersLabel));
    private Border NavFoldersBadge => this.Get<Border>(nameof(NavFoldersBadge));
    private TextBlock NavFoldersBadgeText => this.Get<TextBlock>(nameof(NavFoldersBadgeText));
    private Border NavFoldersBadgeCorner => this.Get<Border>(nameof(NavFoldersBadgeCorner));
    private TextBlock NavFoldersBadgeCornerText => this.Get<TextBlock>(nameof(NavFoldersBadgeCornerText));
}
