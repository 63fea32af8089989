/*
 * Renders folder members as a horizontal row of small bordered avatars, each showing an item's
 * Value as text with its Key as tooltip.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace VellaTor.Launcher.Cross.Controls;

public partial class FolderMembersView : UserControl
{
    private static readonly FuncTemplate<Panel?> MemberAvatarsPanelTemplate =
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Both template arguments are ignored; the bindings resolve Key and Value against each item
    /// set as data context.
    /// </summary>
    private static readonly FuncDataTemplate<object> MemberAvatarTemplate =
        new((_, _) => BuildMemberAvatar());

    private static Control BuildMemberAvatar()
    {
        var avatar = new Border();
        avatar.Classes.Add("miniAvatar");
        avatar.Bind(ToolTip.TipProperty, new Binding("Key"));

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Value"));
        avatar.Child = label;

        return avatar;
    }
}
