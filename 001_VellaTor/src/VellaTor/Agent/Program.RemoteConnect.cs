using System.Globalization;
using VellaTor.Agent.RemoteAccess;

namespace VellaTor.Agent;

/// <summary>
/// The <c>remote-connect "&lt;apiBase&gt;" &lt;targetDeviceId&gt; [remotePort] [localPort]</c> mode: a loopback listener
/// whose connections are tunnelled through the relay to a port (22 unless given) on another device of the account.
/// The local port is 0 (the system picks one) unless given; the chosen one is printed as <c>LISTENING</c>.
/// </summary>
internal partial class Program
{
    internal const string RemoteConnectCommand = "remote-connect";

    private const int DefaultRemoteConnectPort = 22;

    /// <summary>Exit codes: 0 stopped, 1 no session or no listener, 64 usage, 78 authorization lost.</summary>
    internal static async Task<int> RunRemoteConnectModeAsync(string[] args,
        Func<string?, CancellationToken, Task<RemoteSessionRenewal>> ensureFreshSession, CancellationToken cancellationToken)
    {
        if (args.Length < 3
            || string.IsNullOrWhiteSpace(args[2])
            || !TryReadPort(args, 3, DefaultRemoteConnectPort, out var remotePort)
            || !TryReadPort(args, 4, 0, out var localPort))
        {
            Console.Error.WriteLine($"usage: {RemoteConnectCommand} \"<apiBase>\" <targetDeviceId> [remotePort] [localPort]");
            return 64;
        }

        return await RemoteConnectRunner.RunAsync(args[1], args[2].Trim(), remotePort, localPort, cancellationToken, ensureFreshSession);
    }

    private static bool TryReadPort(string[] args, int index, int fallback, out int port)
    {
        port = fallback;
        return args.Length <= index
            || (int.TryParse(args[index], NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is >= 0 and <= 65535);
    }
}
