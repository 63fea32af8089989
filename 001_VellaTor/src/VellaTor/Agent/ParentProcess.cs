/*
 * Returns the parent process id via libc `getppid` on non-Windows systems. It returns null on
 * Windows, or when the native call throws, for example because `libc` cannot be loaded.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace VellaTor.Agent;

[SuppressMessage("Design", "CA1060:Move pinvokes to native methods class",
    Justification = "Preserves the established internal parent-process API; this helper imports exactly one libc function.")]
internal static class ParentProcess
{
    [DllImport("libc", EntryPoint = "getppid")]
    private static extern int GetPpid();

    public static int? CurrentParentId()
    {
        if (OperatingSystem.IsWindows()) return null;
        try { return GetPpid(); } catch { return null; }
    }
}
