namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// A right-click menu action handed to the launcher, as one argument or one pipe line:
/// <c>vellator-shell:VERB?target=TOKEN&amp;path=P1&amp;path=P2</c> (values URL-escaped). Verbs:
/// link, send, clip, folder, signin; the target (a recent recipient's token) is optional.
/// </summary>
public sealed record ShellActionRequest(string Verb, string? Target, IReadOnlyList<string> Paths)
{
    public const string Scheme = "vellator-shell:";

    private static readonly HashSet<string> Verbs = new(StringComparer.Ordinal) { "link", "send", "clip", "folder", "signin" };

    /// <summary>The line is a shell action (not the activation message, not a link).</summary>
    public static bool IsPipeLine(string? line)
        => line is not null && line.StartsWith(Scheme, StringComparison.Ordinal);

    /// <summary>Reads a shell action line; false for another scheme, an unknown verb or a file verb without paths.</summary>
    public static bool TryParse(string? line, out ShellActionRequest request)
    {
        request = null!;
        if (!IsPipeLine(line)) return false;
        var body = line![Scheme.Length..];
        var query = body.IndexOf('?');
        var verb = (query < 0 ? body : body[..query]).Trim().ToLowerInvariant();
        if (!Verbs.Contains(verb)) return false;
        string? target = null;
        var paths = new List<string>();
        if (query >= 0)
        {
            foreach (var pair in body[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                var value = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                switch (pair[..eq])
                {
                    case "target" when value.Length > 0:
                        target = value;
                        break;
                    case "path" when value.Length > 0:
                        paths.Add(value);
                        break;
                }
            }
        }
        if (verb != "signin" && paths.Count == 0) return false;
        request = new ShellActionRequest(verb, target, paths);
        return true;
    }

}
