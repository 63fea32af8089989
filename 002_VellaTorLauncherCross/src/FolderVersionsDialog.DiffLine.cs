/*
 * Builds one diff row: a Border whose "added" and "removed" classes follow the IsAdded and
 * IsRemoved flags, holding a TextBlock that shows Text and gains "caption" from IsCaption.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace VellaTor.Launcher.Cross;

public partial class FolderVersionsDialog : Window
{
    private static Control BuildDiffLine()
    {
        var line = new Border();
        line.Classes.Add("diffLine");
        // These path bindings have no source, so they resolve against the row's DataContext.
        line.BindClass("added", new Binding("IsAdded"), null);
        line.BindClass("removed", new Binding("IsRemoved"), null);

        var text = new TextBlock();
        line.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.BindClass("caption", new Binding("IsCaption"), null);

        return line;
    }
}
