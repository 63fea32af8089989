using System.Net.Http.Headers;
using System.Text;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay and profile reads of a macOS own-key replacement: a bearer client that never follows
/// redirects, bounded reads of relay replies and profile metadata, and the rule that recovery
/// talks only to the configured relay.
/// </summary>
internal static partial class MacOwnKeyReplacement
{
    /// <summary>A relay reply or metadata file larger than this is refused.</summary>
    private const int MaximumBytes = MacOwnKeyCustodyFiles.MaximumBytes;

    /// <summary>A bearer client for the recovery calls; a redirect is never followed with the token.</summary>
    public static HttpClient RecoveryClient(string accessToken, TimeSpan timeout)
    {
        var client = ClientVersionInfo.CreateGuardedClient(new SocketsHttpHandler { AllowAutoRedirect = false });
        client.Timeout = timeout;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// <summary>The reply body as text, refused (InvalidDataException) past the size bound.</summary>
    public static async Task<string> ReadReplyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength > MaximumBytes)
            throw new InvalidDataException("The relay reply is larger than a recovery reply may be.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return Encoding.UTF8.GetString(await ReadBoundedAsync(stream, cancellationToken));
    }

    /// <summary>A profile metadata file as text, refused (InvalidDataException) past the size bound.</summary>
    public static string ReadMetadataText(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumBytes)
            throw new InvalidDataException("The profile metadata file is larger than it may be.");
        return Encoding.UTF8.GetString(ReadBoundedAsync(stream, CancellationToken.None).GetAwaiter().GetResult());
    }

    /// <summary>Throws unless the recovery relay is the configured one (same scheme, host and port).</summary>
    public static void RequireAllowedOrigin(string recoveryServerUrl, string configuredServerUrl)
    {
        if (!Uri.TryCreate(recoveryServerUrl?.Trim(), UriKind.Absolute, out var recovery)
            || !Uri.TryCreate(configuredServerUrl?.Trim(), UriKind.Absolute, out var configured)
            || !string.Equals(recovery.GetLeftPart(UriPartial.Authority), configured.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Key recovery may only talk to the configured relay.");
    }

    private static async Task<byte[]> ReadBoundedAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            if (buffer.Length + read > MaximumBytes)
                throw new InvalidDataException("The content is larger than it may be.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
