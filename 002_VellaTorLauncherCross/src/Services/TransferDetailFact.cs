namespace VellaTor.Launcher.Cross.Services;

/// <summary>One labelled line of a transfer's detail panel; selectable values (paths, links) can be copied.</summary>
public sealed record TransferDetailFact(string Label, string Value, bool IsSelectable = false);
