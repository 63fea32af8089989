/*
 * Share links pass only when every row exists, has a non-blank id and a non-negative size; an
 * empty list passes.
 */
namespace VellaTor.Launcher.Cross.Services;

internal static partial class TransferSourcePayloadValidator
{
    internal static bool IsValidShareLinks(IEnumerable<ShareLinkSummary?> links)
        => links.All(link => link is not null && !string.IsNullOrWhiteSpace(link.Id) && link.SizeBytes >= 0);
}
