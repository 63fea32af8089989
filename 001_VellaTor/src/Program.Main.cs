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
                Environment.ExitCode = await VellaTor.Agent.Program.RunRemoteConnectModeAsync(args);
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
}
