using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.SyncClient.Agent.Sync;

internal sealed record E2ePolicyResponse(
    string FolderId,
    bool? E2eEnabled,
    bool? AllDevicesSupportE2e,
    bool? AllDevicesSupportKeyedContentHash = null,
    bool? AllDevicesSupportLineageFrames = null,
    int? LineageBlockingDevices = null)
{
    /// <summary>
    /// Applies the relay's policy for exactly the requested folder, and only
    /// as a complete pair. A document whose folder id or either value is
    /// missing is not an answer: callers keep using their last known policy
    /// rather than treating absent fields as "disabled".
    /// </summary>
    public bool TryGetAuthoritativePolicy(
        string expectedFolderId,
        out bool folderEnabled,
        out bool allDevicesSupported)
    {
        // Out values must be set on every path. They mean nothing when the result is false.
        folderEnabled = false;
        allDevicesSupported = false;
        // Folder ids are compared ordinally without trimming, so a reply for another folder, or
        // one differing only in case, is not applied.
        if (E2eEnabled is not { } enabled
            || AllDevicesSupportE2e is not { } supported
            || !string.Equals(FolderId, expectedFolderId, StringComparison.Ordinal))
        {
            return false;
        }

        folderEnabled = enabled;
        allDevicesSupported = supported;
        return true;
    }
}
