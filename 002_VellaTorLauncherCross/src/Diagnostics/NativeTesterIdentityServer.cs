namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>Input checks for the native tester identity endpoints.</summary>
internal static class NativeTesterIdentityServer
{
    /// <summary>
    /// A transfer id is 1-128 ASCII letters, digits, '-' or '_'; anything else is never sent to
    /// the relay as a query value.
    /// </summary>
    internal static bool IsValidTransferId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 128 &&
        id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
}
