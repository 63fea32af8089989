using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace VellaTor.Core.Localization;

/// <summary>A language the UI can switch to: its code ("en") and the name it gives itself.</summary>
public sealed record LanguageInfo(string Code, string NativeName)
{
    public override string ToString() => NativeName;
}

/// <summary>
/// The UI string table. Each language ships as one embedded <c>Strings.{code}.json</c>: a key maps
/// to its text, or, for counted text, to <c>{"one": ..., "other": ...}</c>. Lookups fall back to
/// English, and a key no table has comes back as the key itself so a missing string stays visible.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    private const string ResourcePrefix = "VellaTor.Core.Localization.Strings.";
    private const string FallbackCode = "en";

    public static Loc Instance { get; } = new();

    private readonly Dictionary<string, Dictionary<string, Entry>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, Entry> _current;

    private Loc()
    {
        var assembly = typeof(Loc).Assembly;
        AvailableLanguages = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n[ResourcePrefix.Length..^".json".Length])
            .Select(code => new LanguageInfo(code, NativeNameOf(code)))
            .OrderBy(l => l.Code, StringComparer.Ordinal)
            .ToArray();
        CurrentCode = Match(CultureInfo.CurrentUICulture.Name) ?? FallbackCode;
        _current = Table(CurrentCode);
    }

    /// <summary>Raised after the language changed; listeners re-read their texts.</summary>
    public event Action? CultureChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<LanguageInfo> AvailableLanguages { get; }

    /// <summary>Code of the language texts are read in.</summary>
    public string CurrentCode { get; private set; }

    /// <summary>Switches to <paramref name="code"/> (or its neutral language) when a table exists for it.</summary>
    public bool TrySetCulture(string code)
    {
        if (Match(code) is null) return false;
        SetCulture(code, true);
        return true;
    }

    /// <summary>
    /// Switches the language; a code without a table falls back to English. With
    /// <paramref name="notify"/> the UI hears of it through <see cref="CultureChanged"/>.
    /// </summary>
    public void SetCulture(string code, bool notify)
    {
        var match = Match(code) ?? FallbackCode;
        if (string.Equals(match, CurrentCode, StringComparison.Ordinal)) return;
        _current = Table(match);
        CurrentCode = match;
        if (!notify) return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCode)));
        CultureChanged?.Invoke();
    }

    /// <summary>The text for <paramref name="key"/>, or the key itself when no table has it.</summary>
    public string Get(string key) => Lookup(key) is { } entry ? entry.Other : key;

    /// <summary>The text for <paramref name="key"/> with <c>{0}</c>… filled from <paramref name="args"/>.</summary>
    public string Format(string key, params object?[] args) =>
        args.Length == 0 ? Get(key) : string.Format(Culture, Get(key), args);

    /// <summary>The singular or plural text for <paramref name="count"/>; <c>{0}</c> is the count, then <paramref name="args"/>.</summary>
    public string Plural(string key, long count, params object?[] args)
    {
        if (Lookup(key) is not { } entry) return key;
        var text = count == 1 && entry.One is not null ? entry.One : entry.Other;
        return string.Format(Culture, text, [count, .. args]);
    }

    public static string T(string key) => Instance.Get(key);

    public static string T(string key, params object?[] args) => Instance.Format(key, args);

    public static string TF(string key, params object?[] args) => Instance.Format(key, args);

    public static string F(string key, params object?[] args) => Instance.Format(key, args);

    public static string TP(string key, long count) => Instance.Plural(key, count);

    public static string TPF(string key, long count, params object?[] args) => Instance.Plural(key, count, args);

    private CultureInfo Culture => CultureInfo.GetCultureInfo(CurrentCode);

    private Entry? Lookup(string key) =>
        _current.TryGetValue(key, out var entry) || Table(FallbackCode).TryGetValue(key, out entry) ? entry : null;

    private string? Match(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var neutral = code.Split('-', '_')[0];
        return AvailableLanguages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))?.Code
            ?? AvailableLanguages.FirstOrDefault(l => string.Equals(l.Code, neutral, StringComparison.OrdinalIgnoreCase))?.Code;
    }

    private Dictionary<string, Entry> Table(string code)
    {
        lock (_tables)
        {
            if (_tables.TryGetValue(code, out var table)) return table;
            table = new Dictionary<string, Entry>(StringComparer.Ordinal);
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream(ResourcePrefix + code + ".json");
            if (stream is not null)
            {
                using var json = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
                foreach (var property in json.RootElement.EnumerateObject())
                {
                    table[property.Name] = property.Value.ValueKind == JsonValueKind.Object
                        ? new Entry(property.Value.GetProperty("one").GetString(), property.Value.GetProperty("other").GetString()!)
                        : new Entry(null, property.Value.GetString()!);
                }
            }
            return _tables[code] = table;
        }
    }

    private static string NativeNameOf(string code)
    {
        var name = CultureInfo.GetCultureInfo(code).NativeName;
        return name.Length == 0 ? code : char.ToUpper(name[0], CultureInfo.InvariantCulture) + name[1..];
    }

    /// <summary>A string, or for counted text its singular (<see cref="One"/>) and plural form.</summary>
    private sealed record Entry(string? One, string Other);
}

/// <summary><c>"Key".T()</c>: the same lookup as <see cref="Loc.T(string)"/>.</summary>
public static class LocExtensions
{
    public static string T(this string key) => Loc.Instance.Get(key);
}
