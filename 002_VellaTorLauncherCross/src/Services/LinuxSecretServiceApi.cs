namespace VellaTor.Launcher.Cross.Services;

/// <summary>The freedesktop Secret Service (keyring), items addressed by their attributes.</summary>
internal interface ILinuxSecretServiceApi
{
    SecureStoreRead<string> Read(IReadOnlyDictionary<string, string> attributes);

    /// <summary>The "account" attribute of every item this application stored.</summary>
    SecureStoreRead<IReadOnlyList<string>> Enumerate();

    /// <summary>False when the keyring refused, or when <paramref name="storeIfNotExists"/> and an item already exists.</summary>
    bool Write(IReadOnlyDictionary<string, string> attributes, string label, string value, bool storeIfNotExists);

    bool Clear(IReadOnlyDictionary<string, string> attributes);
}

/// <summary>
/// The keyring through libsecret's <c>secret-tool</c>. The secret travels on stdin, never on the
/// command line. A lookup exiting 1 with nothing on stderr is "no such item"; any other failure,
/// a missing tool included, reads Unavailable.
/// </summary>
internal sealed class NativeLinuxSecretServiceApi : ILinuxSecretServiceApi
{
    private const string Tool = "secret-tool";

    private static string[] Args(string verb, IReadOnlyDictionary<string, string> attributes, params string[] head) =>
        new[] { verb }.Concat(head).Concat(attributes.SelectMany(pair => new[] { pair.Key, pair.Value })).ToArray();

    private static bool NothingFound(ProcessResult result) =>
        result.ExitCode == 1 && string.IsNullOrWhiteSpace(result.Stderr) && string.IsNullOrEmpty(result.Stdout);

    public SecureStoreRead<string> Read(IReadOnlyDictionary<string, string> attributes)
    {
        var result = SecureProcess.Run(Tool, Args("lookup", attributes), null);
        if (result.ExitCode == 0)
            return string.IsNullOrEmpty(result.Stdout)
                ? SecureStoreRead<string>.NotFound()
                : SecureStoreRead<string>.Found(result.Stdout);
        return NothingFound(result) ? SecureStoreRead<string>.NotFound() : SecureStoreRead<string>.Unavailable();
    }

    public SecureStoreRead<IReadOnlyList<string>> Enumerate()
    {
        var result = SecureProcess.Run(Tool, new[] { "search", "--all", "application", "VellaTor" }, null);
        if (NothingFound(result))
            return SecureStoreRead<IReadOnlyList<string>>.Found(Array.Empty<string>());
        if (result.ExitCode != 0)
            return SecureStoreRead<IReadOnlyList<string>>.Unavailable();
        // Each item prints "attribute.account = NAME" among its other lines; secret values go to
        // nothing but this parse.
        const string prefix = "attribute.account = ";
        return SecureStoreRead<IReadOnlyList<string>>.Found((result.Stdout + "\n" + result.Stderr)
            .Split('\n')
            .Where(line => line.StartsWith(prefix, StringComparison.Ordinal))
            .Select(line => line[prefix.Length..].TrimEnd('\r'))
            .Distinct(StringComparer.Ordinal)
            .ToArray());
    }

    public bool Write(IReadOnlyDictionary<string, string> attributes, string label, string value, bool storeIfNotExists)
    {
        // secret-tool always replaces, so "only if absent" is a lookup first; the caller holds the
        // slot's mutex and re-reads afterwards.
        if (storeIfNotExists && Read(attributes).State != SecureStoreState.NotFound)
            return false;
        return SecureProcess.Run(Tool, Args("store", attributes, "--label=" + label), value).ExitCode == 0;
    }

    public bool Clear(IReadOnlyDictionary<string, string> attributes) =>
        SecureProcess.Run(Tool, Args("clear", attributes), null).ExitCode == 0;
}
