namespace VellaTor.Agent
{
    internal enum BrowseAuthAction
    {
        Wait,
        RequestRefresh,
        Count,
    }

    // Latches one background-browse access-token failure per exact token string.
    // A changed token immediately requests one refresh; a repeated failure waits
    // through the grace window, then counts as observed. The number of refresh
    // requests is bounded; once exhausted, a changed token counts immediately.
    internal sealed class BrowseAuthRecovery
    {
        public const int MaxRefreshRequests = 3;
        public static readonly TimeSpan DefaultGrace = TimeSpan.FromSeconds(120);

        private readonly TimeSpan _grace;
        private string? _failingToken;
        private DateTimeOffset _failingSinceUtc;
        private int _refreshRequests;

        public BrowseAuthRecovery(TimeSpan? grace = null)
        {
            _grace = grace ?? DefaultGrace;
        }

        public BrowseAuthAction Observe(string? accessToken, DateTimeOffset nowUtc)
        {
            // Null and empty tokens count as the same token. After construction or Reset, any
            // token, even an empty one, is new.
            var token = accessToken ?? string.Empty;
            if (!string.Equals(token, _failingToken, StringComparison.Ordinal))
            {
                _failingToken = token;
                _failingSinceUtc = nowUtc;
                if (_refreshRequests >= MaxRefreshRequests)
                {
                    return BrowseAuthAction.Count;
                }

                _refreshRequests++;
                return BrowseAuthAction.RequestRefresh;
            }

            // Example with the 120s default: refresh at t0, Wait at t0+60s, Count at t0+120s, and
            // the next Count at t0+240s.
            if (nowUtc - _failingSinceUtc >= _grace)
            {
                _failingSinceUtc = nowUtc;
                return BrowseAuthAction.Count;
            }

            return BrowseAuthAction.Wait;
        }

        public void Reset()
        {
            _failingToken = null;
            // Restores the full budget of MaxRefreshRequests.
            _refreshRequests = 0;
            _failingSinceUtc = default;
        }
    }
}
