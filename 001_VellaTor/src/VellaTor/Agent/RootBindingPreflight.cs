/*
 * Checks whether a candidate sync root can be bound for rooted inbound mutation and turns the
 * outcome into a result name and exit code. Run parses a fixed three-argument command line and
 * calls Check with the real root-identity capture and a five-second timeout. It then writes one
 * JSON line holding the protocol, the request id and the result. Check rejects bad platforms and
 * paths before running the capture through AgentStartupGate.
 */
using System.ComponentModel;
using System.Text.Json;

namespace VellaTor.Agent;

/// <summary>Shared install/repair-side classifier and fixed CLI adapter. The
/// agent child supplies the root-identity capture and reports only the
/// outcome through structured output.</summary>
internal static class RootBindingPreflight
{
    internal const int Protocol = 1;

    internal static (string Result, int ExitCode) Check(
        string root,
        Action<string> capture,
        bool supportedPlatform,
        TimeSpan timeout)
    {
        if (!supportedPlatform)
        {
            return ("Unsupported", 2);
        }

        // Relative paths, paths over 32,768 characters and paths starting with two backslashes are
        // refused before any capture runs.
        if (root.Length > 32_768 || !Path.IsPathFullyQualified(root) ||
            root.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return ("InvalidRequest", 2);
        }

        StartupStepResult<bool> result = AgentStartupGate.Run<bool>(() =>
        {
            capture(root);
            return true;
        }, timeout);
        if (result.TimedOut)
        {
            return ("Unavailable", 2);
        }

        Exception? error = result.Error;
        // Order matters: native error 4395 must match before the general Win32Exception arm, and
        // any unlisted exception falls to Unavailable.
        return error switch
        {
            null => ("Safe", 0),
            UnsafeInboundMutationPathException => ("BindingRefused", 3),
            Win32Exception { NativeErrorCode: 4395 } => ("BindingRefused", 3),
            Win32Exception => ("IoUnavailable", 4),
            IOException or UnauthorizedAccessException => ("IoUnavailable", 4),
            _ => ("Unavailable", 2),
        };
    }

    internal static int Run(string[] args, TextWriter output)
    {
        // Any other argument shape returns 2 and writes no JSON line.
        if (args.Length != 3 || !string.Equals(args[0], "--check-root", StringComparison.Ordinal) ||
            !Guid.TryParseExact(args[2], "N", out Guid request))
        {
            return 2;
        }

        string root = args[1];
        (string result, int code) = Check(
            root,
            candidateRoot => RootedInboundMutation.CaptureRootIdentity(candidateRoot),
            OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS(),
            TimeSpan.FromSeconds(5));
        output.WriteLine(JsonSerializer.Serialize(new { protocol = Protocol, request = request.ToString("N"), result }));
        return code;
    }
}
