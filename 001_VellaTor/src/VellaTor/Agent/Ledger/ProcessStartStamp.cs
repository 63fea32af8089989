using System.Diagnostics;

namespace VellaTor.Agent;

/// <summary>A process's start time as UTC ticks, the stamp leases and censuses compare.</summary>
internal static class ProcessStartStamp
{
    internal static long UtcTicks(Process process) => process.StartTime.ToUniversalTime().Ticks;
}
