using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The persisted read position in an owner session-signal inbox: one file per inbox under the
/// agents state directory, named by a hash of the inbox path, holding the last sequence consumed.
/// </summary>
internal partial class Program
{
    internal static string SignalCursorPath(string stateDirectory, string inboxPath)
        => Path.Combine(
            stateDirectory,
            "signal-cursor-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(inboxPath))))[..16].ToLowerInvariant());

    /// <summary>The last consumed sequence; 0 when nothing was consumed yet or the file is unreadable.</summary>
    internal static long ReadCursor(string stateDirectory, string inboxPath)
    {
        try
        {
            return long.TryParse(File.ReadAllText(SignalCursorPath(stateDirectory, inboxPath)).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var sequence)
                ? sequence
                : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
