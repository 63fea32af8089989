/*
 * Bundles one attention row's pill, corner and label controls with its two string keys, private to
 * AppShell.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;

namespace VellaTor.Launcher.Cross.Controls;

public partial class AppShell : UserControl
{
    /// <summary>
    /// Callers may omit ItemsKey and get the default key; equality compares all seven members by
    /// value.
    /// </summary>
    private sealed record AttentionRow(
        Border Pill,
        TextBlock PillText,
        Border Corner,
        TextBlock CornerText,
        TextBlock Label,
        string LabelKey,
        string ItemsKey = "Shell_NavAttentionItems");
}
