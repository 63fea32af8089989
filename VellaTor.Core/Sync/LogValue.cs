using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>
/// Makes a value (path, message, server body) safe to embed in one log line: line breaks and other
/// control characters are escaped so a value can never start a forged line of its own.
/// </summary>
public static class LogValue
{
    public static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        StringBuilder? sb = null;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            string? replacement = c switch
            {
                '\\' => "\\\\",
                '\r' => "\\r",
                '\n' => "\\n",
                '\t' => "\\t",
                _ when char.IsControl(c) || c is '\u2028' or '\u2029' => $"\\u{(int)c:x4}",
                _ => null,
            };
            if (replacement is null)
            {
                sb?.Append(c);
                continue;
            }
            sb ??= new StringBuilder(value, 0, i, value.Length + 16);
            sb.Append(replacement);
        }
        return sb?.ToString() ?? value;
    }
}
