using System.Runtime.InteropServices;

namespace VellaTor.Core.Paths;

/// <summary>
/// macOS file providers (iCloud Drive and others) leave "dataless" placeholders whose content is
/// fetched on first read. Reading such a file can block for a long time, so callers check first.
/// </summary>
public static partial class MacFileMaterialization
{
    private const uint SfDataless = 0x40000000;
    // struct stat (64-bit inode layout) on macOS: st_flags sits at byte 116 of 144.
    private const int StatSize = 144;
    private const int StFlagsOffset = 116;

    public static bool IsDataless(string path)
    {
        if (!OperatingSystem.IsMacOS() || string.IsNullOrEmpty(path)) return false;
        Span<byte> buffer = stackalloc byte[StatSize];
        if (lstat(path, ref MemoryMarshal.GetReference(buffer)) != 0) return false;
        return (BitConverter.ToUInt32(buffer[StFlagsOffset..]) & SfDataless) != 0;
    }

    [LibraryImport("libc", EntryPoint = "lstat", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int lstat(string path, ref byte buffer);
}
