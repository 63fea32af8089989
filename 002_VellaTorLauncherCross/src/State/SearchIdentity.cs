namespace VellaTor.Launcher.Cross.State;

// What the last applied search was for: the query and the list it filtered.
public sealed record SearchIdentity(string Query, string Scope);
