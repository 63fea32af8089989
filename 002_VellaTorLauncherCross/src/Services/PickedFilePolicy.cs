using System;
using System.IO;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Why the native open panel handed back something we will not upload.</summary>
/// <remarks>
/// Every picker backend runs the same post-pick check, so every platform reaches the
/// same verdict. A non-local provider URI is refused up front instead of surfacing
/// later as a confusing "selected file does not exist".
/// </remarks>
public enum PickedFileRejection
{
    /// <summary>
    /// None means accepted. MessageKey maps it to an empty string, so no rejection copy is shown
    /// for it.
    /// </summary>
    None,

    /// <summary>Non-local provider URI (cloud-storage sentinel, share endpoint, ...).</summary>
    NoLocalPath,

    AppBundle,
    Folder,
    Missing,
    Unreadable,
    TooLarge,

    /// <summary>Local upload is available, but the effective relay limit is invalid.</summary>
    RelayLimitTooSmall,
}

/// <summary>
/// Outcome of checking one picked file. Equality compares the positional fields.
/// </summary>
public readonly record struct PickedFileVerdict(
    PickedFileRejection Rejection,
    string DisplayName,
    long SizeBytes = 0,
    string? Detail = null,
    long LimitBytes = 0)
{
    public bool Accepted => Rejection == PickedFileRejection.None;

    /// <summary>
    /// Localized copy for the rejection. The rejected list and the status line both read
    /// this one string.
    /// </summary>
    public string MessageKey => Rejection switch
    {
        PickedFileRejection.NoLocalPath => "Send_Reject_NoLocalPath",
        PickedFileRejection.AppBundle => "Send_Reject_AppBundle",
        PickedFileRejection.Folder => "Send_Reject_Folder",
        PickedFileRejection.Missing => "Send_Reject_Missing",
        PickedFileRejection.Unreadable => "Send_Reject_Unreadable",
        PickedFileRejection.TooLarge => "Send_Reject_TooLarge",
        PickedFileRejection.RelayLimitTooSmall => "Send_Reject_RelayLimitTooSmall",
        _ => string.Empty,
    };

    /// <summary>Arguments for <see cref="MessageKey"/>. Sizes are already human-readable.</summary>
    public object?[] FormatArgs => Rejection switch
    {
        PickedFileRejection.TooLarge => new object?[]
        {
            DisplayName,
            RelayTransferLimits.Describe(SizeBytes),
            RelayTransferLimits.Describe(LimitBytes),
        },
        PickedFileRejection.RelayLimitTooSmall => new object?[] { DisplayName },
        // {1} carries the probe's technical reason text.
        PickedFileRejection.Unreadable => new object?[] { DisplayName, Detail ?? string.Empty },
        _ => new object?[] { DisplayName },
    };

    /// <summary>
    /// Stable Sentry fingerprint, one per rejection kind.
    /// </summary>
    public string Fingerprint => $"send-picker-rejected-{Rejection}";
}

/// <summary>
/// Classifies a picked file without going through Avalonia.
/// </summary>
/// <remarks>
/// The file-system checks are injectable so the rules are unit-testable. Receive,
/// materialize, and send resume re-check the file immediately before read.
/// </remarks>
public static class PickedFilePolicy
{
    /// <summary>
    /// A pick is capped by the same ceiling as the relay fallback's effective per-file limit.
    /// </summary>
    public static PickedFileVerdict Evaluate(
        string? localPath,
        string? displayName,
        long maxUploadBytes) =>
        Evaluate(
            localPath,
            displayName,
            Directory.Exists,
            File.Exists,
            static path => TransferFileAccess.ProbeWithin(
                path,
                TransferFileAccess.DefaultProbeTimeout),
            maxUploadBytes);

    /// <summary>
    /// This overload uses the effective relay limit for user transfers as the cap, so a pick is
    /// judged against the same ceiling the relay fallback enforces.
    /// </summary>
    public static PickedFileVerdict Evaluate(
        string? localPath,
        string? displayName) =>
        Evaluate(
            localPath,
            displayName,
            RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer());

    /// <summary>
    /// The order of checks matters. Directory comes before file existence, so a bundle or folder is
    /// never reported as Missing. The size checks come last because the length comes from the
    /// probe.
    /// </summary>
    public static PickedFileVerdict Evaluate(
        string? localPath,
        string? displayName,
        Func<string, bool> directoryExists,
        Func<string, bool> fileExists,
        Func<string, TransferFileAccess.ReadProbe> probe,
        long maxUploadBytes)
    {
        // The trimmed display name wins. Otherwise the last path segment is used, after trailing
        // separators are stripped, so "/x/Foo.app/" yields "Foo.app". If both are blank, the name
        // is empty.
        var name = string.IsNullOrWhiteSpace(displayName)
            ? (string.IsNullOrWhiteSpace(localPath) ? string.Empty : Path.GetFileName(localPath!.TrimEnd('/', '\\')))
            : displayName!.Trim();

        // A provider object without a local path can never be read; refuse it up front
        // with a clear message.
        if (string.IsNullOrWhiteSpace(localPath))
            return new PickedFileVerdict(PickedFileRejection.NoLocalPath, name);

        // The predicates and the probe all receive this trimmed path, not the raw input.
        var path = localPath!.Trim();

        if (directoryExists(path))
            return new PickedFileVerdict(IsBundle(path) ? PickedFileRejection.AppBundle : PickedFileRejection.Folder, name);

        if (!fileExists(path))
            return new PickedFileVerdict(PickedFileRejection.Missing, name);

        var probed = probe(path);
        if (!probed.Readable)
            return new PickedFileVerdict(PickedFileRejection.Unreadable, name, probed.Length, probed.Reason);

        // A zero or negative limit gets its own verdict instead of making every readable file
        // TooLarge.
        if (maxUploadBytes <= 0)
            return new PickedFileVerdict(PickedFileRejection.RelayLimitTooSmall, name, probed.Length);

        // The comparison is strict, so a file exactly at the limit passes. With a limit of 100
        // bytes, a 100-byte file is accepted and a 101-byte file is rejected.
        if (probed.Length > maxUploadBytes)
            return new PickedFileVerdict(PickedFileRejection.TooLarge, name, probed.Length, null, maxUploadBytes);

        // An accepted verdict also carries the limit, next to the probed length.
        return new PickedFileVerdict(PickedFileRejection.None, name, probed.Length, null, maxUploadBytes);
    }

    static bool IsBundle(string path)
    {
        // Trailing separators are stripped first because GetExtension of "Foo.app/" is empty.
        var extension = Path.GetExtension(path.TrimEnd('/', '\\'));
        if (string.IsNullOrEmpty(extension)) return false;

        foreach (var candidate in BundleExtensions)
        {
            // The match ignores case, so ".APP" and ".app" both count as bundles.
            if (string.Equals(extension, candidate, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Directory extensions of macOS/iOS <em>packages</em>. Such a directory is reported
    /// as a bundle rather than as a plain folder.
    /// </summary>
    static readonly string[] BundleExtensions =
    {
        ".app", ".bundle", ".framework", ".plugin", ".kext", ".xpc", ".appex",
        ".rtfd", ".photoslibrary", ".fcpbundle", ".imovielibrary", ".tvlibrary",
        ".logicx", ".band", ".pages", ".numbers", ".key", ".sparsebundle", ".xcodeproj",
    };
}
