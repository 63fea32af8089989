using Avalonia.Input;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Content the app publishes to the native clipboard with an ownership marker, so it can later
/// prove the clipboard still holds its own publication.
/// </summary>
internal interface IClipboardPublication
{
    DataFormat<byte[]> OwnershipFormat { get; }

    /// <summary>The marker bytes of this one publication.</summary>
    byte[] OwnershipToken { get; }

    /// <summary>The publisher is done with the publication; the clipboard may still hold it.</summary>
    void ReleasePublisher();

    /// <summary>Ownership could not be confirmed after publishing.</summary>
    void ReportOwnershipUnconfirmed();
}
