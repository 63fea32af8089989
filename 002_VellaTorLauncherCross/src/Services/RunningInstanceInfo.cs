namespace VellaTor.Launcher.Cross.Services;

/// <summary>The instance a second start found running, as its single-instance marker recorded it.</summary>
public sealed record RunningInstanceInfo(int Pid, DateTimeOffset StartedAtUtc, string Version);
