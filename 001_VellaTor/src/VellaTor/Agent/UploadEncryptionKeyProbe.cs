/*
 * Exposes a replaceable folder-key reader, which defaults to FolderKeyHandoff.TryReadConfigured.
 */
using VellaTor.Core.Crypto;

namespace VellaTor.Agent;

internal static class UploadEncryptionKeyProbe
{
    internal static Func<string, FolderKey?> Read { get; set; } = FolderKeyHandoff.TryReadConfigured;
}
