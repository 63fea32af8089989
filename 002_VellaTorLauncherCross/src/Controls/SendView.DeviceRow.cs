/*
 * Builds one selectable device row for the send view: a check box whose content is a bordered
 * three-column grid holding a selection tick, a device tile with a presence dot, and the device
 * name with its send status. Every visual part is bound to DeviceViewModel properties through the
 * data context rather than set directly.
 */
namespace VellaTor.Launcher.Cross.Controls;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

public partial class SendView : UserControl
{
	Control BuildTargetDeviceRow()
	{
		var row = new CheckBox();
		row.Classes.Add("destinationRow");
		row.Click += TargetDeviceClicked;
		// One-way, so toggling the box never writes back to IsSelectedTarget; selection changes
		// are left to TargetDeviceClicked.
		row.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(DeviceViewModel.IsSelectedTarget), BindingMode.OneWay));
		row.Bind(AutomationProperties.NameProperty, new Binding(nameof(DeviceViewModel.DeviceName)));
		// A DeviceId of 42 gives the automation id "SendToDevice_42".
		row.Bind(AutomationProperties.AutomationIdProperty, new Binding(nameof(DeviceViewModel.DeviceId)) { StringFormat = "SendToDevice_{0}" });

		var rowBorder = new Border();
		rowBorder.Classes.Add("recipientRow");
		row.Content = rowBorder;

		// The tick and tile columns size to their content, and the text column takes the remaining
		// width.
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
			ColumnSpacing     = 10,
		};
		rowBorder.Child = grid;

		// Tick box.
		var tick = new Border();
		tick.Classes.Add("recipientTick");
		// The "on" class is added while IsSelectedTarget is true and removed when it is false, so
		// styles can switch the tick's look.
		tick.BindClass("on", new Binding(nameof(DeviceViewModel.IsSelectedTarget)), null!);
		var tickMark = new TextBlock();
		tickMark.Bind(TextBlock.TextProperty, new Binding(nameof(DeviceViewModel.SelectionGlyph)));
		tick.Child = tickMark;
		grid.Children.Add(tick);

		// Device tile with presence dot.
		var tileHost = new Panel { VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(tileHost, 1);
		grid.Children.Add(tileHost);

		var tile = new Border();
		tile.Classes.Add("recipientTile");
		tile.BindClass("online", new Binding(nameof(DeviceViewModel.IsOnline)), null!);
		tile.Bind(ToolTip.TipProperty, new Binding(nameof(DeviceViewModel.PlatformSummary)));
		tileHost.Children.Add(tile);

		// Both icons share this panel with opposite visibility bindings, so only one shows: the
		// platform icon when HasPlatformIcon is true, the monitor icon otherwise.
		var tileIcons = new Panel();
		tile.Child = tileIcons;

		var platformIcon = new PlatformIcon
		{
			Width               = 15,
			Height              = 15,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment   = VerticalAlignment.Center,
		};
		platformIcon.Bind(Visual.IsVisibleProperty, new Binding(nameof(DeviceViewModel.HasPlatformIcon)));
		platformIcon.Bind(PlatformIcon.PlatformKindProperty, new Binding(nameof(DeviceViewModel.PlatformIconKind)));
		tileIcons.Children.Add(platformIcon);

		var monitorIcon = new StrokeIcon
		{
			Width               = 15,
			Height              = 15,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment   = VerticalAlignment.Center,
		};
		monitorIcon.Bind(Visual.IsVisibleProperty, new Binding("!" + nameof(DeviceViewModel.HasPlatformIcon)));
		// The lookup runs once, when the row is built; if IconMonitor isn't found, the icon is
		// left without data.
		if (this.TryFindResource("IconMonitor", out var monitorData))
			monitorIcon.SetValue(StrokeIcon.DataProperty, monitorData);
		// A resource observable, unlike the one-time lookup above, follows later changes to
		// Fg2Brush.
		monitorIcon.Bind(TemplatedControl.ForegroundProperty, monitorIcon.GetResourceObservable("Fg2Brush"));
		tileIcons.Children.Add(monitorIcon);

		var presence = new Ellipse();
		presence.Classes.Add("tilePresence");
		presence.Bind(Shape.FillProperty, new Binding(nameof(DeviceViewModel.StatusColor)));
		tileHost.Children.Add(presence);

		// Name and details.
		var texts = new StackPanel
		{
			Spacing           = 1,
			VerticalAlignment = VerticalAlignment.Center,
		};
		Grid.SetColumn(texts, 2);
		grid.Children.Add(texts);

		var title = new TextBlock
		{
			FontSize     = 13,
			FontWeight   = FontWeight.SemiBold,
			TextWrapping = TextWrapping.Wrap,
		};
		// The title wraps to show the full name, while the detail line below is trimmed with an
		// ellipsis; both tooltips carry the full text.
		title.Bind(TextBlock.TextProperty, new Binding(nameof(DeviceViewModel.DeviceName)));
		title.Bind(ToolTip.TipProperty, new Binding(nameof(DeviceViewModel.DeviceName)));
		texts.Children.Add(title);

		var detail = new TextBlock
		{
			FontSize     = 11,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		detail.Bind(TextBlock.TextProperty, new Binding(nameof(DeviceViewModel.SendStatusText)));
		detail.Bind(ToolTip.TipProperty, new Binding(nameof(DeviceViewModel.SendStatusText)));
		detail.Classes.Add("muted");
		detail.Bind(TextBlock.FontFamilyProperty, detail.GetResourceObservable("FontSans"));
		texts.Children.Add(detail);

		return row;
	}
}
