using System.Globalization;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// The single initials function for every avatar circle —
/// transfer device cards, queue rows, member/contact roster rows, nav identity,
/// dialog headers. Display-name argument only: display names are a separate
/// concern from transfer identity, so these are pure rendering helpers and
/// never identity.
///
/// Algorithm: names starting with a bracket are skipped and leading
/// punctuation and separators are dropped from each name; two or more names
/// gives first(first) + first(last), a single name gives its first letter plus
/// the second letter when there is one, uppercased. Astral-plane letters keep
/// both UTF-16 surrogates (StringInfo), so each initial is exactly one text
/// element. Deterministic and culture-neutral.
/// </summary>
public static class DisplayInitials
{
    public const string Unknown = "?";

    public static string For(string name)
    {
        // Null counts as empty. A null separator array splits on any whitespace. Parts that clean
        // to nothing are dropped: "Ann (work) Lee" keeps Ann and Lee and gives "AL", and an empty
        // name gives "?".
        var parts = (name ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(Clean)
            .Where(part => part.Length > 0)
            .ToArray();

        if (parts.Length == 0) return Unknown;
        // Middle names are ignored: "Mary Ann Lee" gives "ML". ToUpperInvariant keeps results
        // identical in every culture.
        if (parts.Length >= 2)
            return (FirstCharacter(parts[0]) + FirstCharacter(parts[^1])).ToUpperInvariant();

        var first = parts[0];
        var head  = FirstCharacter(first);
        // Whatever follows the first text element. A one-letter name like "x" gives "X", and
        // "madonna" gives "MA".
        var tail  = first[head.Length..];
        return tail.Length == 0
            ? head.ToUpperInvariant()
            : (head + FirstCharacter(tail)).ToUpperInvariant();
    }

    // Leading punctuation and separators (for example a leading underscore)
    // are dropped; a part opening with a bracket is skipped entirely.
    private static string Clean(string part)
    {
        if (part.Length > 0)
        {
            switch (part[0])
            {
                // Only an opening bracket as the first character skips the part; closing brackets
                // do not.
                case '(' or '<' or '[' or '{' or '«':
                    return string.Empty;
            }
        }

        var start = 0;
        // Stops at a high surrogate so a surrogate pair is never split. For example, "_bob"
        // becomes "bob", and "---" becomes empty and is dropped.
        while (start < part.Length && !char.IsHighSurrogate(part[start])
               && (char.IsPunctuation(part[start]) || char.IsSeparator(part[start])))
            start++;
        return start < part.Length ? part[start..] : string.Empty;
    }

    private static string FirstCharacter(string value)
        => value.Length == 0 ? string.Empty : StringInfo.GetNextTextElement(value, 0);
}
