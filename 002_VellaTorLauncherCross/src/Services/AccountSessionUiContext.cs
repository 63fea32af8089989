namespace VellaTor.Launcher.Cross.Services;

/// <summary>The account an account-session UI answer was read for: generation, relay, user and device.</summary>
public sealed record AccountSessionUiContext(long Generation, string ServerUrl, string? UserId, string DeviceId);
