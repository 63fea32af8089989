using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Transfers;

/// <summary>
/// A stable digest of what a send does (content, destination, note), so a resumed or retried send
/// can prove it is the same one. Source paths and display names are not part of it.
/// </summary>
public static class SendOperationFingerprint
{
    /// <summary>64 lower-case hex characters; equal operations give equal fingerprints.</summary>
    public static string Compute(SendOperation operation)
    {
        var lines = new List<string> { "vellator-send-operation-v1", operation.GetType().Name };
        switch (operation)
        {
            case SendOperation.FileToOwnDevice o: AddDevice(lines, o.Destination); AddFiles(lines, [o.File]); break;
            case SendOperation.FilesToOwnDevice o: AddDevice(lines, o.Destination); AddFiles(lines, o.Files); break;
            case SendOperation.FileToContact o: AddContact(lines, o.Destination); AddFiles(lines, [o.File]); break;
            case SendOperation.FilesToContact o: AddContact(lines, o.Destination); AddFiles(lines, o.Files); break;
            case SendOperation.FileToLink o: AddLink(lines, o.Destination.Options); AddFiles(lines, [o.File]); break;
            case SendOperation.ClipboardToOwnDevice o: AddDevice(lines, o.Destination); AddClipboard(lines, o.Clipboard); break;
            case SendOperation.ClipboardToContact o: AddContact(lines, o.Destination); AddClipboard(lines, o.Clipboard); break;
            default: throw new ArgumentException("Unknown send operation.", nameof(operation));
        }
        lines.Add(operation.Note is null ? "note:none" : "note:" + Escape(operation.Note));
        return Digest(lines);
    }

    /// <summary>A share-link send, bound to the account, device and lookup route it is recovered under.</summary>
    public static string ComputeShareLink(SendOperation.FileToLink operation, string accountId, string deviceId,
        SendShareLinkLookupRoute route)
        => Digest(["vellator-share-link-operation-v1", Escape(accountId), Escape(deviceId), route.ToString(), Compute(operation)]);

    private static void AddDevice(List<string> lines, SendDestination.OwnDevice destination)
        => lines.Add("device:" + Escape(destination.DeviceId));

    private static void AddContact(List<string> lines, SendDestination.Contact destination)
        => lines.Add("contact:" + Escape(destination.ContactId));

    private static void AddLink(List<string> lines, SendShareLinkOptions options)
        => lines.Add($"link:{options.ExpiresInHours}:{options.MaxDownloads}:"
            + Escape(options.RecipientEmail?.Trim().ToLowerInvariant() ?? string.Empty));

    private static void AddFiles(List<string> lines, IReadOnlyList<SendFileIdentity> files)
    {
        lines.Add("files:" + files.Count);
        foreach (var file in files)
            lines.Add($"file:{Escape(file.FileName)}:{file.Length}:{file.Hash?.ToLowerInvariant() ?? "-"}");
    }

    private static void AddClipboard(List<string> lines, SendClipboardIdentity clipboard)
        => lines.Add($"clipboard:{clipboard.Version}:{clipboard.BundleSha256.ToLowerInvariant()}");

    // Base64 keeps separators inside user text from merging two fields.
    private static string Escape(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    private static string Digest(IEnumerable<string> lines)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', lines)))).ToLowerInvariant();
}
