using System.Text;

namespace VellaTor.Launcher.Cross.Diagnostics;

internal static class BoundedLogWriter
{
    /// <summary>
    /// With the defaults, an append that would pass 5 MiB rewrites the file as at most the last 2
    /// MiB of complete lines plus the new text. E.g. 4.9 MiB on disk plus 200 KiB incoming: 2 MiB
    /// kept, about 2.2 MiB after.
    /// </summary>
    internal const int DefaultMaxBytes = 5 * 1024 * 1024;
    internal const int DefaultRetainedBytes = 2 * 1024 * 1024;

    private static readonly object Gate = new();
    private static readonly UTF8Encoding Utf8 = new(false);

    internal static void Append(string path, string text) =>
        Append(path, text, DefaultMaxBytes, DefaultRetainedBytes);

    internal static void Append(string path, string text, int maxBytes, int retainedBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(retainedBytes);

        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Text longer than maxBytes keeps only its end, so one append never leaves the file
            // above maxBytes.
            var incoming = EncodeTail(text, maxBytes);
            var currentSize = File.Exists(path) ? new FileInfo(path).Length : 0;
            if (currentSize + incoming.Length <= maxBytes)
            {
                AppendBytes(path, incoming);
                return;
            }

            // When the incoming text fills the whole budget, nothing of the old log is kept.
            var previousBudget = Math.Min(retainedBytes, maxBytes - incoming.Length);
            var previous = ReadCompleteLineTail(path, previousBudget);
            Compact(path, previous, incoming);
        }
    }

    private static byte[] EncodeTail(string text, int byteBudget)
    {
        if (Utf8.GetByteCount(text) <= byteBudget)
            return Utf8.GetBytes(text);

        var start = text.Length;
        var selectedBytes = 0;
        while (start > 0)
        {
            // Walks back one character at a time and never splits a surrogate pair, so the kept
            // end encodes as valid UTF-8.
            var elementLength = start >= 2 && char.IsSurrogatePair(text[start - 2], text[start - 1]) ? 2 : 1;
            var candidateStart = start - elementLength;
            var elementBytes = Utf8.GetByteCount(text.AsSpan(candidateStart, elementLength));
            if (selectedBytes + elementBytes > byteBudget)
                break;
            selectedBytes += elementBytes;
            start = candidateStart;
        }
        return Utf8.GetBytes(text[start..]);
    }

    private static byte[] ReadCompleteLineTail(string path, int byteBudget)
    {
        if (byteBudget <= 0 || !File.Exists(path))
            return [];

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var bytesToRead = (int)Math.Min(stream.Length, byteBudget);
        if (bytesToRead == 0)
            return [];

        var readOffset = stream.Length - bytesToRead;
        stream.Position = readOffset;
        var bytes = new byte[bytesToRead];
        stream.ReadExactly(bytes);

        // Prepending after an arbitrary byte offset could glue the preserved tail onto a diagnostic
        // record or begin with a continuation sequence from an older encoding.
        if (readOffset == 0)
            return bytes;
        // Drops the partial first line; with no line feed, or only one at the very end, nothing is
        // kept.
        var firstLineFeed = Array.IndexOf(bytes, (byte)'\n');
        if (firstLineFeed < 0 || firstLineFeed == bytes.Length - 1)
            return [];
        return bytes[(firstLineFeed + 1)..];
    }

    private static void AppendBytes(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(bytes);
    }

    private static void Compact(string path, byte[] previous, byte[] incoming)
    {
        // Process id and guid keep concurrent compactions from sharing a file; the finished file
        // replaces the log in one move.
        var compactPath = path + ".compact-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var output = new FileStream(compactPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                output.Write(previous);
                output.Write(incoming);
                // Flushed through to disk before it replaces the log.
                output.Flush(true);
            }
            File.Move(compactPath, path, overwrite: true);
        }
        finally
        {
            // A failed write or move leaves no temporary file behind.
            if (File.Exists(compactPath))
                File.Delete(compactPath);
        }
    }
}
