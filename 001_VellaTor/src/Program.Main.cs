using VellaTor.Agent;

internal partial class Program
{
    /// <summary>
    /// Runs a one-shot folder command when one is given, else the folder daemon. Main returns no
    /// value, so the exit code travels through Environment.ExitCode.
    /// </summary>
    private static async Task ProgramMainAsync(string[] args)
    {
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
