using System.Security.Cryptography;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Core;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

internal static partial class Agent
{
    /// <summary>
    /// The local-access directory of a folder on this device (state root/local-access/&lt;folder&gt;/&lt;device&gt;)
    /// with its access token file; the token is created once and kept.
    /// </summary>
    public static async Task<LocalAccessPaths> EnsureLocalAccessAsync(string? folderId, string? deviceId, CancellationToken cancellationToken)
    {
        var root = Path.Combine(CoreProductConstants.LocalData.StateRoot, "local-access", SafeName(folderId), SafeName(deviceId));
        Directory.CreateDirectory(root);
        var tokenFile = Path.Combine(root, "access-token");
        if (!File.Exists(tokenFile))
            await File.WriteAllTextAsync(tokenFile, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), cancellationToken);
        return new LocalAccessPaths(root, tokenFile);

        static string SafeName(string? value) => string.IsNullOrWhiteSpace(value) ? "default" : string.Concat(value.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
    }

    public static RemoteAccessPresentationServer CreateRemoteWebPresentationServer(string rootFolder, LocalAccessPaths paths) => new(rootFolder, paths);
}
