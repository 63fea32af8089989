using System.Buffers.Binary;
using System.Text;

namespace VellaTor.Agent;

internal static partial class E2eLineageBaseStore
{
    /// <summary>
    /// Keeps the wire form just uploaded as the base of the file's next encrypted delta: its frame
    /// manifest in a TBLB v2 record, and a delta signature of the wire bytes beside it. Both are
    /// written to temporaries first and then moved into place, the signature before the record.
    /// </summary>
    internal static void Commit(string folderRoot, string relativePath, VellaTor.Core.Crypto.TbeFrameManifest manifest, string wirePath)
    {
        var path = PathFor(folderRoot, manifest.FolderId, relativePath);
        SyncRootGuard.CreateDirectoryUnder(folderRoot, Path.GetDirectoryName(path)!);
        var storedPath = Encoding.UTF8.GetBytes(relativePath);
        var receipt = manifest.Serialize();
        var record = new byte[FileMagic.Length + 1 + 2 + storedPath.Length + 4 + receipt.Length];
        FileMagic.CopyTo(record);
        record[FileMagic.Length] = FileVersion;
        var offset = FileMagic.Length + 1;
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(offset), checked((ushort)storedPath.Length)); offset += 2;
        storedPath.CopyTo(record, offset); offset += storedPath.Length;
        BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(offset), receipt.Length); offset += 4;
        receipt.CopyTo(record, offset);

        DeltaSignatureWriter.Save(wirePath, path + SignatureSuffix);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, record);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            TryDeleteFile(temporary);
        }
    }

    /// <summary>
    /// The relative path a TBLB record was stored for. <paramref name="valid"/> is false when the
    /// file is not a readable record of this version (the path is then null).
    /// </summary>
    internal static string? TryReadStoredPath(string recordPath, out bool valid)
    {
        valid = false;
        try
        {
            using var stream = new FileStream(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> head = stackalloc byte[FileMagic.Length + 1 + 2];
            if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) != head.Length
                || !head[..FileMagic.Length].SequenceEqual(FileMagic) || head[FileMagic.Length] != FileVersion)
                return null;
            var pathBytes = new byte[BinaryPrimitives.ReadUInt16LittleEndian(head[(FileMagic.Length + 1)..])];
            if (stream.ReadAtLeast(pathBytes, pathBytes.Length, throwOnEndOfStream: false) != pathBytes.Length) return null;
            valid = true;
            return Encoding.UTF8.GetString(pathBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
