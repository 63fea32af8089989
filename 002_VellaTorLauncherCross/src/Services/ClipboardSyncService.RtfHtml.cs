/*
 * Turns an RTF clipboard flavour into a small HTML fragment so a copy can carry basic formatting.
 * ReadRtfDerivedHtmlAsync goes through the platform's RTF format names in order, reads an item's
 * raw value as Latin-1 bytes or as a string, and hands it to ConvertRtfToHtml. The converter makes
 * a single forward scan over the text. It keeps a stack of group states, drops everything inside
 * skipped destinations, and writes HTML tags only when visible text is emitted.
 */
using System.Net;
using System.Text;
using Avalonia.Input;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    // Destinations that hold tables, metadata or pictures, never visible text.
    private static readonly HashSet<string> RtfSkippedDestinations = new(StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "footer", "headerl", "headerr",
        "footerl", "footerr", "themedata", "colorschememapping", "latentstyles", "datastore", "xmlnstbl",
        "listtable", "listoverridetable", "rsidtbl", "generator", "fldinst", "object", "filetbl", "revtbl",
    };

    /// <summary>
    /// HTML made from the first advertised RTF flavour: the first item that gives bytes or a string
    /// decides. Null when no RTF flavour is advertised or none of it can be read or converted; the
    /// copy then goes on without formatting.
    /// </summary>
    private static async Task<string?> ReadRtfDerivedHtmlAsync(IAsyncDataTransfer data, ClipboardNativePlatform platform)
    {
        // Names are tried in the order RtfFormatsFor gives them, and only the first one the
        // transfer advertises (exact, case-sensitive identifier) is ever read.
        foreach (var name in RtfFormatsFor(platform))
        {
            var format = data.Formats.FirstOrDefault(f => string.Equals(f.Identifier, name, StringComparison.Ordinal));
            if (format is null)
                continue;
            foreach (var item in data.Items)
            {
                var raw = await item.TryGetRawAsync(format);
                // Bytes are read as Latin-1, one char per byte, so 7-bit RTF text and its \'hh
                // escapes pass through unchanged; any other raw type gives null and the next item
                // is tried.
                var rtf = raw switch
                {
                    byte[] bytes => Encoding.Latin1.GetString(bytes),
                    string text => text,
                    _ => null,
                };
                if (rtf is not null)
                    return ConvertRtfToHtml(rtf);
            }
            // Once an advertised format has been found, later names are not tried, even when no
            // item yielded data for it.
            return null;
        }
        return null;
    }

    /// <summary>
    /// Keeps the text with bold, italic and underline, breaks at \par and \line; tables, fonts,
    /// pictures and ignorable destinations are dropped. Null when the text is not RTF.
    /// </summary>
    internal static string? ConvertRtfToHtml(string rtf)
    {
        // Only the leading "{\rtf" is checked; any other text returns null and the caller goes on
        // without formatting.
        if (!rtf.StartsWith("{\\rtf", StringComparison.Ordinal))
            return null;
        var html = new StringBuilder();
        var stack = new Stack<(bool Bold, bool Italic, bool Underline, bool Skip, int Uc)>();
        var state = (Bold: false, Italic: false, Underline: false, Skip: false, Uc: 1);
        // The formatting whose tags are open in the output; it lags state until text is emitted,
        // so toggles with no text between them write no tags.
        var shown = (Bold: false, Italic: false, Underline: false);
        var skipChars = 0;

        void Emit(string text)
        {
            if (state.Skip)
                return;
            if (skipChars > 0)
            {
                skipChars--;
                return;
            }
            // Open tags are closed innermost first and reopened in the order b, i, u so they stay
            // nested; going from bold to bold-italic writes </b><b><i>.
            if (shown != (state.Bold, state.Italic, state.Underline))
            {
                if (shown.Underline) html.Append("</u>");
                if (shown.Italic) html.Append("</i>");
                if (shown.Bold) html.Append("</b>");
                shown = (state.Bold, state.Italic, state.Underline);
                if (shown.Bold) html.Append("<b>");
                if (shown.Italic) html.Append("<i>");
                if (shown.Underline) html.Append("<u>");
            }
            html.Append(text);
        }

        for (var i = 0; i < rtf.Length; i++)
        {
            var c = rtf[i];
            if (c == '{')
            {
                stack.Push(state);
                continue;
            }
            if (c == '}')
            {
                if (stack.Count > 0) state = stack.Pop();
                continue;
            }
            // Raw line breaks in RTF are not text; output breaks come only from \par and \line.
            if (c is '\r' or '\n')
                continue;
            // A plain character, or a backslash that is the last character, is written as
            // HTML-encoded text.
            if (c != '\\' || i + 1 >= rtf.Length)
            {
                Emit(WebUtility.HtmlEncode(c.ToString()));
                continue;
            }

            var next = rtf[++i];
            if (next is '\\' or '{' or '}')
            {
                Emit(WebUtility.HtmlEncode(next.ToString()));
                continue;
            }
            if (next == '\'')
            {
                // \'hh is one byte in hex, decoded as Latin-1 (\'e9 gives é); the two hex
                // characters are stepped over even when they do not parse.
                if (i + 2 < rtf.Length && byte.TryParse(rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out var code))
                    Emit(WebUtility.HtmlEncode(Encoding.Latin1.GetString([code])));
                i += 2;
                continue;
            }
            if (next == '*')
            {
                // Marks the current group ignorable; the flag ends when that group's '}' restores
                // the saved state.
                state.Skip = true;
                continue;
            }
            if (next == '~')
            {
                Emit("&nbsp;");
                continue;
            }
            // Any other control symbol is dropped.
            if (!char.IsAsciiLetter(next))
                continue;

            var start = i;
            while (i + 1 < rtf.Length && char.IsAsciiLetter(rtf[i + 1])) i++;
            var word = rtf[start..(i + 1)];
            var paramStart = i + 1;
            // An optional minus and digits form the parameter: "\b0" gives word b and 0, while a
            // bare "\b" gives no parameter, which b, i and ul treat as on.
            if (i + 1 < rtf.Length && (rtf[i + 1] == '-' || char.IsAsciiDigit(rtf[i + 1]))) i++;
            while (i + 1 < rtf.Length && char.IsAsciiDigit(rtf[i + 1])) i++;
            int? param = int.TryParse(rtf.AsSpan(paramStart, i + 1 - paramStart), out var value) ? value : null;
            // One space ends a control word and is part of it.
            if (i + 1 < rtf.Length && rtf[i + 1] == ' ') i++;

            // The rest of the current group is dropped, including any nested groups, because they
            // inherit Skip.
            if (RtfSkippedDestinations.Contains(word))
            {
                state.Skip = true;
                continue;
            }
            switch (word)
            {
                case "b": state.Bold = param != 0; break;
                case "i": state.Italic = param != 0; break;
                case "ul": state.Underline = param != 0; break;
                case "ulnone": state.Underline = false; break;
                case "plain": state.Bold = state.Italic = state.Underline = false; break;
                case "par" or "line": Emit("<br>"); break;
                case "tab": Emit("\t"); break;
                // Negative counts clamp to 0; with no parameter the count is 1.
                case "uc": state.Uc = Math.Max(0, param ?? 1); break;
                case "u" when param is { } unicode:
                    Emit(WebUtility.HtmlEncode(((char)(unicode < 0 ? unicode + 65536 : unicode)).ToString()));
                    // The fallback characters after \u stand for the same character.
                    skipChars = state.Skip ? 0 : state.Uc;
                    break;
                case "emdash": Emit("\u2014"); break;
                case "endash": Emit("\u2013"); break;
                case "bullet": Emit("\u2022"); break;
                case "lquote": Emit("\u2018"); break;
                case "rquote": Emit("\u2019"); break;
                case "ldblquote": Emit("\u201C"); break;
                case "rdblquote": Emit("\u201D"); break;
            }
        }
        if (shown.Underline) html.Append("</u>");
        if (shown.Italic) html.Append("</i>");
        if (shown.Bold) html.Append("</b>");
        // Null when nothing was emitted, for example when all content sat in skipped groups.
        return html.Length == 0 ? null : html.ToString();
    }
}
