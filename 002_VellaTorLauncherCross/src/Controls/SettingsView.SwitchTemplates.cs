/*
 * Handles the share-presence checkbox by passing the requested value to an async handler and then
 * resetting the box to the last value that saved. It also builds, in code, a control template for
 * a switch (a padded root border holding a track and a knob) and a data template that shows an
 * item's Text. While the save runs, two flags and a disabled checkbox keep a second toggle out.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace VellaTor.Launcher.Cross.Controls;

public partial class SettingsView : UserControl
{
    private async void OnSharePresenceToggled(object? sender, RoutedEventArgs e)
    {
        // Setting IsChecked below raises this handler again, and the suppress flag ignores that
        // call. The busy flag drops toggles while a save is still pending.
        if (_suppressSharePresenceToggle || _sharePresenceBusy)
            return;

        var desired = SharePresenceCheckBox.IsChecked == true;
        // The box already matches the saved value, for example when the user clicks it back before
        // anything changed, so there is nothing to save.
        if (desired == _loadedSharePresenceEnabled)
            return;

        _sharePresenceBusy = true;
        SharePresenceCheckBox.IsEnabled = false;
        SharePresenceSaveErrorText.IsVisible = false;

        var saved = false;
        try
        {
            // With no handler attached, saved stays false, so the box reverts and the error text
            // shows.
            if (SharePresenceChangeRequested is { } handler)
                saved = await handler(desired).ConfigureAwait(true);
        }
        catch
        {
            // A handler that throws counts as a failed save.
            saved = false;
        }
        finally
        {
            _sharePresenceBusy = false;
            if (saved)
                _loadedSharePresenceEnabled = desired;
            // The inner finally clears the flag even if setting IsChecked throws, so later toggles
            // are not ignored for good.
            _suppressSharePresenceToggle = true;
            try
            {
                // Example: loaded is false and the user checks the box, so desired is true; if the
                // handler returns false, the box is set back to false and the error text appears.
                SharePresenceCheckBox.IsChecked = _loadedSharePresenceEnabled;
            }
            finally
            {
                _suppressSharePresenceToggle = false;
            }
            SharePresenceCheckBox.IsEnabled = true;
            SharePresenceSaveErrorText.IsVisible = !saved;
        }
    }

    private static class SwitchTemplates
    {
        /// <summary>
        /// The templated control is ignored, and each use builds a new tree whose parts are
        /// registered in that use's name scope.
        /// </summary>
        internal static readonly IControlTemplate Switch =
            new FuncControlTemplate((_, scope) => BuildSwitch(scope));

        internal static readonly IDataTemplate ItemText =
            new FuncDataTemplate<object>((_, _) => BuildItemText());

        private static Control BuildSwitch(INameScope scope)
        {
            // Template priority lets styles and local values override these settings.
            var root = new Border();
            root.SetValue(
                Border.BackgroundProperty,
                new ImmutableSolidColorBrush(16777215u),
                BindingPriority.Template
            );
            root.SetValue(
                Decorator.PaddingProperty,
                new Thickness(0d, 4d, 0d, 4d),
                BindingPriority.Template
            );

            var track = new Border();
            root.Child = track;
            track.Name = "SwitchTrack";
            scope.Register("SwitchTrack", track);
            track.SetValue(Layoutable.WidthProperty, 34d, BindingPriority.Template);
            track.SetValue(Layoutable.HeightProperty, 20d, BindingPriority.Template);
            track.SetValue(
                Border.CornerRadiusProperty,
                new CornerRadius(10d, 10d, 10d, 10d),
                BindingPriority.Template
            );
            // Binding to the resource observable lets the track's background follow later changes
            // to the resource.
            track.Bind(
                Border.BackgroundProperty,
                track.GetResourceObservable("Ink5Brush"),
                BindingPriority.Template
            );
            track.SetValue(
                Layoutable.VerticalAlignmentProperty,
                VerticalAlignment.Center,
                BindingPriority.Template
            );

            var knob = new Ellipse();
            track.Child = knob;
            knob.Name = "SwitchKnob";
            scope.Register("SwitchKnob", knob);
            knob.SetValue(Layoutable.WidthProperty, 16d, BindingPriority.Template);
            knob.SetValue(Layoutable.HeightProperty, 16d, BindingPriority.Template);
            knob.SetValue(
                Shape.FillProperty,
                new ImmutableSolidColorBrush(uint.MaxValue),
                BindingPriority.Template
            );
            knob.SetValue(
                Layoutable.HorizontalAlignmentProperty,
                HorizontalAlignment.Left,
                BindingPriority.Template
            );
            knob.SetValue(
                Layoutable.VerticalAlignmentProperty,
                VerticalAlignment.Center,
                BindingPriority.Template
            );
            // The knob is 16 high, centred in a 20-high track, which leaves 2 above and below;
            // with a margin of 2 on each side it sits 2 from the track's left edge.
            knob.SetValue(
                Layoutable.MarginProperty,
                new Thickness(2d, 0d, 2d, 0d),
                BindingPriority.Template
            );

            return root;
        }

        private static Control BuildItemText()
        {
            var text = new TextBlock();
            // The binding resolves against the TextBlock's DataContext, which the template host
            // sets to the item.
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            return text;
        }
    }
}
