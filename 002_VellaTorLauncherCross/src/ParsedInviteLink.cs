/*
 * Holds an invite's id and secret, plus an optional wrap secret that defaults to null.
 */
namespace VellaTor.Launcher.Cross;

public sealed record ParsedInviteLink(string InviteId, string InviteSecret, string? WrapSecret = null);
