namespace VellaTor.Launcher.Cross.State;

/// <summary>What the settings account badge last showed: usable identity, bound e-mail and device count.</summary>
public sealed record AccountUiState(bool IdentityUsable, bool EmailBound, string? Email, int DeviceCount);
