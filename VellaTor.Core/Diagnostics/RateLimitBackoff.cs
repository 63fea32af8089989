using System.Globalization;
using System.Text.RegularExpressions;

namespace VellaTor.Core.Diagnostics;

/// <summary>How long to back off after the relay answered 429.</summary>
public static partial class RateLimitBackoff
{
    /// <summary>The positive <c>retryAfterSeconds</c> of a 429 body, or <paramref name="fallbackSeconds"/>.</summary>
    public static int ParseRetryAfterSeconds(string? body, int fallbackSeconds)
    {
        if (string.IsNullOrEmpty(body)) return fallbackSeconds;
        var match = RetryAfterSecondsRegex().Match(body);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds > 0
            ? seconds
            : fallbackSeconds;
    }

    [GeneratedRegex(@"""retryAfterSeconds""\s*:\s*(\d{1,5})")]
    private static partial Regex RetryAfterSecondsRegex();
}
