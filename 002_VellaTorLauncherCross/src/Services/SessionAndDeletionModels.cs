namespace VellaTor.Launcher.Cross.Services;

/// <summary>The user's answer to "delete this clipboard item?": whether to delete, and whether to stop asking.</summary>
public readonly record struct ClipboardHistoryDeleteDecision(bool Confirmed, bool Remember);

/// <summary>Why the agent auth session could not be written into a folder, as the notices group it.</summary>
public sealed record AuthSessionWriteDiagnosis(AuthSessionWriteFailureCause Cause, string? Detail = null);
