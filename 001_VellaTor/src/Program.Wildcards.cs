using System.Text.RegularExpressions;

internal partial class Program
{
    /// <summary>'*' matches any run of characters (also across '/'), '?' one character; letter case
    /// is ignored.</summary>
    internal static bool MatchesWildcard(string text, string pattern)
        => Regex.IsMatch(text,
            "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
}
