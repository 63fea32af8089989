using System.Text.Json;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>A send target as the shell menu names it: "device:{id}" or "contact:{userId}".</summary>
internal static class ShellTarget
{
    internal static string Token(ManualSendTarget target)
        => (target.IsContact ? "contact:" : "device:") + target.Id;

    /// <summary>The available target the token names, or null when none does.</summary>
    internal static ManualSendTarget? Find(string token, IEnumerable<ManualSendTarget> available)
    {
        foreach (var target in available)
        {
            if (target.IsSet && string.Equals(Token(target), token, StringComparison.OrdinalIgnoreCase))
                return target;
        }
        return null;
    }
}

/// <summary>The shell menu's recent recipients per account, most recent first, kept in one small JSON file.</summary>
internal sealed class ShellRecents(string path)
{
    private const int MaxPerAccount = 5;
    private readonly object _gate = new();

    public IReadOnlyList<string> Load(string? userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return [];
        lock (_gate) return Read().TryGetValue(userId, out var tokens) ? tokens : [];
    }

    /// <summary>Moves <paramref name="token"/> to the front for the account; false when it could not be saved.</summary>
    public bool Record(string? userId, string token)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(token)) return false;
        lock (_gate)
        {
            var all = Read();
            var tokens = all.TryGetValue(userId, out var existing) ? existing : [];
            all[userId] = new[] { token }
                .Concat(tokens.Where(t => !string.Equals(t, token, StringComparison.OrdinalIgnoreCase)))
                .Take(MaxPerAccount)
                .ToList();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(all));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private Dictionary<string, List<string>> Read()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(path)) ?? new(StringComparer.Ordinal)
                : new(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(StringComparer.Ordinal);
        }
    }
}
