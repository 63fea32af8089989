using System.Security.Cryptography;

namespace VellaTor.Agent;

/// <summary>
/// Reads a staged upload copy one segment at a time and checks each segment's SHA-256 against the
/// hashes taken when the copy was made, so bytes changed on disk after validation never reach the
/// relay. A mismatch calls onMismatch (the copy is no longer trusted) and fails the read.
/// </summary>
internal sealed class SegmentVerifiedReadStream : Stream
{
    private readonly FileStream _inner;
    private readonly long _length;
    private readonly byte[][] _segmentHashes;
    private readonly byte[] _segment;
    private readonly Action? _onMismatch;
    private int _segmentIndex = -1;
    private int _segmentLength;
    private int _segmentOffset;
    private long _position;

    public SegmentVerifiedReadStream(FileStream inner, long length, byte[][] segmentHashes, int segmentSize, Action? onMismatch)
    {
        _inner = inner;
        _length = length;
        _segmentHashes = segmentHashes;
        _segment = new byte[segmentSize];
        _onMismatch = onMismatch;
        _inner.Position = 0;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _length;

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (buffer.IsEmpty || _position >= _length) return 0;
        if (_segmentOffset == _segmentLength) LoadNextSegment();
        var take = Math.Min(buffer.Length, _segmentLength - _segmentOffset);
        _segment.AsSpan(_segmentOffset, take).CopyTo(buffer);
        _segmentOffset += take;
        _position += take;
        return take;
    }

    private void LoadNextSegment()
    {
        _segmentIndex++;
        var expected = (int)Math.Min(_segment.Length, _length - (long)_segmentIndex * _segment.Length);
        var read = _inner.ReadAtLeast(_segment.AsSpan(0, expected), expected, throwOnEndOfStream: false);
        if (_segmentIndex >= _segmentHashes.Length || read != expected
            || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(_segment.AsSpan(0, read)), _segmentHashes[_segmentIndex]))
        {
            _onMismatch?.Invoke();
            throw new IOException("Queued upload snapshot changed after validation.");
        }
        _segmentLength = read;
        _segmentOffset = 0;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
