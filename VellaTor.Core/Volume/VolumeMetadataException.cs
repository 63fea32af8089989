namespace VellaTor.Core.Volume;

/// <summary>Volume metadata could not be used. <see cref="PublicReason"/> is a stable code callers branch on.</summary>
public sealed class VolumeMetadataException(string publicReason, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public static class PublicReasons
    {
        /// <summary>The local configuration holding the volume metadata exists but cannot be read.</summary>
        public const string LocalUnreadable = "local_unreadable";
    }

    public string PublicReason { get; } = publicReason;
}
