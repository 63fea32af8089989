internal partial class Program
{
    /// <summary>The relay origin that holds the folder's state (scheme, host and port of the server URL).</summary>
    internal static string StateServer(string serverUrl) => new Uri(serverUrl).GetLeftPart(UriPartial.Authority);
}
