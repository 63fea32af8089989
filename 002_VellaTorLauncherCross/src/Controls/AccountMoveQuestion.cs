using System;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Data model for the AccountMoveSheet that's displayed when a new OAuth session is added.
/// </summary>
/// <param name="TargetEmail">A delegate that retrieves the email address of the existing account that will gather the others -- this is a delegate (e.g. the method is supposed to be an accessor) because this otherwise goes 'over the wire' (over Avalonia's cross-process pipe to the ElevateHelper)  at model-construct time, and there's no point calling this if the other questions are rejected, so don't go over the wire till after the answers to the other questions are confirmed.</param>
internal sealed record AccountMoveQuestion(Func<Task<string>> TargetEmail, string EmailBeingAdded) {}
