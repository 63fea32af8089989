using VellaTor.Agent;

internal partial class Program
{
    /// <summary>
    /// Runs the mode the first argument names (folder-browse, remote-connect), a one-shot folder
    /// command when one is given, else the folder daemon. Main returns no value, so the exit code
    /// travels through Environment.ExitCode.
    /// </summary>
    private static async Task ProgramMainAsync(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "folder-browse":
                Environment.ExitCode = args.Length > 1
                    ? await VellaTor.Agent.Program.RunFolderBrowseModeAsync(args[1])
                    : 64;
                return;
            case "remote-connect":
                Environment.ExitCode = await RunRemoteConnectAsync(args);
                return;
        }
        if (LiveVersionsManifestExport.IsExportInvocation(args))
        {
            Environment.ExitCode = LiveVersionsManifestExport.Run(args, Console.Out);
            return;
        }
        try
        {
            Environment.ExitCode = await RunDaemonAsync(args);
        }
        catch (ArgumentException ex) when (ex.ParamName == "--server")
        {
            // A usage error (sysexits 64), reported before the daemon touches anything.
            Console.Error.WriteLine("[sync] " + ex.Message);
            Environment.ExitCode = 64;
        }
    }

    /// <summary>
    /// remote-connect in its ConnectSession: Ctrl+C and SIGTERM stop the listener, and a probe the relay
    /// refuses renews the session file the mode reads, so a revoked or unrenewable session stops it (78).
    /// </summary>
    private static async Task<int> RunRemoteConnectAsync(string[] args)
    {
        using var refreshHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var connectCts = new CancellationTokenSource();
        var session = new ConnectSession
        {
            connectCts = connectCts,
            connectRefreshHttp = refreshHttp,
            connectRefreshGate = new SemaphoreSlim(1, 1),
            connectRenewBackoff = new RemoteConnectRenewalBackoff(),
            connectServerUrl = args.Length > 1 ? args[1].Trim().TrimEnd('/') : string.Empty,
            connectLauncherPid = ResolveRemoteConnectLauncherPid(args),
        };
        Console.CancelKeyPress += session.OnCancelKeyPress;
        using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, session.OnPosixSignal);
        return await VellaTor.Agent.Program.RunRemoteConnectModeAsync(args, session.RenewAsync, connectCts.Token);
    }
}
