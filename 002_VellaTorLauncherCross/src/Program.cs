using System.Security.Cryptography;
using System.Text;
using Avalonia;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services.ShellActions;

namespace VellaTor.Launcher.Cross;

internal static class Program
{
    // EX_USAGE, for a command line the launcher cannot run with.
    private const int UsageError = 64;

    [STAThread]
    public static int Main(string[] args)
    {
        var options = LauncherCommandLine.Parse(args);
        if (options.HasError)
        {
            StartupAlert.Show(options.Error!);
            return UsageError;
        }
        LauncherCommandLine.Apply(options);

        // A link (sign-in, invite) or a shell action handed over by the OS comes as a bare
        // argument; it goes to the running instance when there is one.
        var shellAction = args.FirstOrDefault(ShellActionRequest.IsPipeLine);
        var link = shellAction == null ? args.FirstOrDefault(IsAppLink) : null;

        var mutexName = MutexNameFor(options, args);
        var guard = SingleInstanceGuard.TryAcquire(mutexName);
        if (guard == null)
        {
            var forward = shellAction ?? link;
            var delivered = forward != null
                ? SingleInstanceGuard.TryForwardUrl(forward, mutexName)
                : SingleInstanceGuard.TryRequestActivation(mutexName);
            if (!delivered) Console.Error.WriteLine("Pelverel is already running.");
            return 0;
        }

        // The upload ledger is checked before any folder agent starts; while it holds uploads the
        // agents wait (AgentProcessFactory.UploadBudgetReady) and the window says why.
        TryInitializeUploadBudget(out _, out _);

        App.InstanceGuard = guard;
        App.PendingInviteUrl = link;
        if (shellAction != null) App.QueueStartShellAction(shellAction);

        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex) when (StartupFailureExit.TryHandle(
            ex, StartupAlert.Show, () => DiagLog.Step("STARTUP", "incomplete install; expected exit"), out var exitCode))
        {
            return exitCode;
        }
        finally
        {
            guard.Dispose();
        }
    }

    /// <summary>Used by the app itself and by the XAML previewer.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Checks the upload ledger now (off the UI thread) and reports what holds uploads, if
    /// anything; true when uploads may run.
    /// </summary>
    internal static bool TryInitializeUploadBudget(out Services.UploadLedgerFailureKind kind, out string? subject)
    {
        Services.UploadLedgerStartup.RetryNow().GetAwaiter().GetResult();
        kind = Services.UploadLedgerStartup.HeldKind;
        subject = Services.UploadLedgerStartup.HeldSubject;
        return kind == Services.UploadLedgerFailureKind.None;
    }

    private static bool IsAppLink(string arg)
        => arg.StartsWith("pelverel://", StringComparison.OrdinalIgnoreCase)
           || arg.StartsWith("vellator://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One instance per user; with <c>--multi-instance</c> (which requires <c>--profile</c>)
    /// one instance per profile directory.
    /// </summary>
    private static string MutexNameFor(LauncherCommandLineOptions options, string[] args)
    {
        var multiInstance = args.Any(a => string.Equals(a, LauncherCommandLine.MultiInstanceFlag, StringComparison.OrdinalIgnoreCase));
        if (!multiInstance || options.ProfileDirectory == null) return SingleInstanceGuard.DefaultMutexName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(options.ProfileDirectory));
        return SingleInstanceGuard.DefaultMutexName + "." + Convert.ToHexString(hash, 0, 8);
    }
}
