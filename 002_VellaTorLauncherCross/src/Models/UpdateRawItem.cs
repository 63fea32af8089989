namespace VellaTor.Launcher.Cross.Models;

/// <summary>One row of the inbox pad list: the entry's alias and relay code, whether it is pinned and whether it is the selected row.</summary>
internal sealed record UpdateRawItem(string Alias, string RelayCode, bool Pinned, bool IsSelected);
