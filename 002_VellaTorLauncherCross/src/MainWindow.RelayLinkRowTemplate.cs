/*
 * Builds in code the item visuals for the main window: a bordered relay link entry with a Revoke
 * button, a three-column name, detail and meta line, and a spaced stack panel. Each builder
 * creates fresh controls per call and binds text to properties of the row's data context by path.
 * Brushes and the mono font come from resource lookups by key. The Revoke button's click goes to a
 * handler on the window, found through the root object provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross
{
   public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
   {
		private class XamlClosure_18
		{
			// Relay client entry: name, mono detail line and a Revoke button.
			public static object Build_1(IServiceProvider serviceProvider)
			{
				// Resolved first because the Revoke handler lives on the window; if the provider
				// or its root is missing, root is null and subscribing to Click throws.
				var root = RootWindow(serviceProvider);
				var row = new Border
				{
					BorderThickness = new Thickness(1, 1, 1, 1),
					CornerRadius = new CornerRadius(8, 8, 8, 8),
					Padding = new Thickness(12, 10, 12, 10),
					Margin = new Thickness(0, 0, 0, 2)
				};
				// Resource observables keep the brush in step when the resource under that key
				// changes, unlike a one-time lookup.
				row.Bind(Border.BackgroundProperty, row.GetResourceObservable("Ink3Brush"));
				row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("LineBrush"));

				// The star column gives the labels all spare width, and the auto column fits the
				// button; the labels stay in column 0 by default.
				var grid = new Grid
				{
					ColumnDefinitions = new ColumnDefinitions
					{
						new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
						new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
					},
					ColumnSpacing = 12
				};
				row.Child = grid;

				var labels = new StackPanel
				{
					Spacing = 2,
					VerticalAlignment = VerticalAlignment.Center
				};
				grid.Children.Add(labels);

				var name = new TextBlock
				{
					FontWeight = FontWeight.Medium
				};
				// Bindings resolve against the row's DataContext; nameof makes a renamed view
				// model property fail at compile time instead of silently.
				name.Bind(TextBlock.TextProperty, new Binding(nameof(ShareLinkItemViewModel.FileName)));
				labels.Children.Add(name);

				var detail = new TextBlock
				{
					FontSize = 11.5
				};
				detail.Bind(TextBlock.TextProperty, new Binding(nameof(ShareLinkItemViewModel.MetaText)));
				detail.Classes.Add("muted");
				detail.Bind(TextBlock.FontFamilyProperty, detail.GetResourceObservable("FontMono"));
				labels.Children.Add(detail);

				var revoke = new Button
				{
					VerticalAlignment = VerticalAlignment.Center
				};
				Grid.SetColumn(revoke, 1);
				// Gives each row's button a distinct automation id, e.g. Id 42 yields
				// ManageRelayRevoke_42.
				revoke.Bind(Avalonia.Automation.AutomationProperties.AutomationIdProperty, new Binding(nameof(ShareLinkItemViewModel.Id)) { StringFormat = "ManageRelayRevoke_{0}" });
				// The translation extension may hand back a binding or a plain value, so
				// SetContent handles both.
				SetContent(revoke, new TrExtension("Main_Revoke").ProvideValue(serviceProvider));
				revoke.Classes.Add("ghost");
				revoke.Classes.Add("sm");
				revoke.Click += root.OnManageRelayLinkRevokeClick;
				grid.Children.Add(revoke);

				return row;
			}

			// Three-column line: name, trimmed detail and a mono meta value.
			public static object Build_2(IServiceProvider serviceProvider)
			{
				// String paths here are unchecked, so a missing Name, Detail or Meta property
				// leaves that cell empty; the middle star column shrinks first and its text trims
				// with an ellipsis.
				var row = new Grid
				{
					ColumnDefinitions = new ColumnDefinitions
					{
						new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
						new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
						new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
					},
					ColumnSpacing = 10,
					Margin = new Thickness(0, 2, 0, 2)
				};

				var name = new TextBlock
				{
					FontSize = 12,
					FontWeight = FontWeight.Medium,
					VerticalAlignment = VerticalAlignment.Center
				};
				Grid.SetColumn(name, 0);
				name.Bind(TextBlock.TextProperty, new Binding("Name"));
				name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("Fg0Brush"));
				row.Children.Add(name);

				var detail = new TextBlock
				{
					FontSize = 11,
					VerticalAlignment = VerticalAlignment.Center,
					TextTrimming = TextTrimming.CharacterEllipsis
				};
				Grid.SetColumn(detail, 1);
				detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
				detail.Classes.Add("muted");
				row.Children.Add(detail);

				var meta = new TextBlock
				{
					FontSize = 10,
					VerticalAlignment = VerticalAlignment.Center
				};
				Grid.SetColumn(meta, 2);
				meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
				meta.Bind(TextBlock.FontFamilyProperty, meta.GetResourceObservable("FontMono"));
				meta.Classes.Add("muted");
				row.Children.Add(meta);

				return row;
			}

			public static object Build_3(IServiceProvider serviceProvider)
			{
				var panel = new StackPanel();
				// Set at template priority, not as a local value, so a local value set later takes
				// precedence.
				panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
				return panel;
			}

			private static MainWindow RootWindow(IServiceProvider serviceProvider)
			{
				// Yields null when the provider is null or offers no root provider; a root that is
				// not a MainWindow makes the cast below throw.
				var provider = serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
				return (MainWindow)provider?.RootObject;
			}

			private static void SetContent(ContentControl target, object value)
			{
				// A binding is attached so the content follows its source; any other value is
				// assigned once.
				if (value is IBinding binding)
					target.Bind(ContentControl.ContentProperty, binding);
				else
					target.Content = value;
			}
		}
	}
}
