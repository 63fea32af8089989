using System.Net.Http.Json;

namespace VellaTor.Agent.Lan;

/// <summary>
/// The legacy LAN side channel: peers on the local network that asked to hear about this folder's
/// uploads get a signed notice (<see cref="LanAuth"/> token over method, path and time) so they can
/// fetch the version without waiting for the relay's change feed. Encrypted folders never use it.
/// </summary>
internal static class LanState
{
    public const string NotifyPath = "/lan/file-changed";

    private static readonly object Gate = new();
    private static (string FolderId, string FolderRoot, HttpClient Http, Uri[] Peers)? _state;

    public static void Configure(string folderId, string folderRoot, HttpClient http, IEnumerable<Uri> peers)
    {
        lock (Gate) _state = (folderId, folderRoot, http, peers.ToArray());
    }

    public static void NotifyPeersFireAndForget(string relativePath, string contentHash, long sizeBytes)
    {
        (string FolderId, string FolderRoot, HttpClient Http, Uri[] Peers) state;
        lock (Gate)
        {
            if (_state is not { Peers.Length: > 0 } configured) return;
            state = configured;
        }
        if (LanAuth.IsRefusedForEncryptedFolder(state.FolderId, state.FolderRoot))
        {
            LanAuth.ReportEncryptedFolderRefusal(state.FolderId, "notify");
            return;
        }
        foreach (var peer in state.Peers)
        {
            _ = Task.Run(async () =>
            {
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(peer, NotifyPath))
                {
                    Content = JsonContent.Create(new { folderId = state.FolderId, path = relativePath, hash = contentHash, size = sizeBytes }),
                };
                request.Headers.Add("X-Lan-Timestamp", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
                request.Headers.Add("X-Lan-Token", LanAuth.ComputeToken(state.FolderId, "POST", NotifyPath, timestamp));
                try
                {
                    using var response = await state.Http.SendAsync(request);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    Console.WriteLine("[sync][LAN] peer notice failed: " + peer.Authority + " (" + ex.GetType().Name + ")");
                }
            });
        }
    }
}
