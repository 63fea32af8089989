namespace VellaTor.Core.Relay;

/// <summary>
/// A connection check against one relay: <see cref="ConnectAsync"/> asks the relay's readiness
/// route and <see cref="IsConnected"/> reports the last answer.
/// </summary>
public sealed class RelayClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private volatile bool _connected;

    public RelayClient(Uri baseUrl, HttpClient? http = null)
    {
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        BaseUrl = baseUrl;
    }

    public Uri BaseUrl { get; }

    /// <summary>True once the relay last answered its readiness route with success.</summary>
    public bool IsConnected => _connected;

    /// <summary>GET /health/ready; a failure or non-success answer marks the client disconnected.</summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.GetAsync(new Uri(BaseUrl, "/health/ready"), cancellationToken);
            _connected = response.IsSuccessStatusCode;
        }
        catch (HttpRequestException) { _connected = false; }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { _connected = false; }
        return _connected;
    }

    public void Dispose()
    {
        _connected = false;
        if (_ownsHttp) _http.Dispose();
    }
}
