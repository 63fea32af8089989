// Stand-in for the FastRsync package (not served here), written from the agent's calls.
using FastRsync.Delta;
using FastRsync.Hash;

namespace FastRsync.Core;

/// <summary>Joins copy commands of adjacent basis ranges into one before they reach the inner writer.</summary>
public sealed class AggregateCopyOperationsDecorator(IDeltaWriter inner) : IDeltaWriter
{
    private long _copyOffset, _copyLength;

    public void WriteMetadata(IHashAlgorithm hashAlgorithm, long basisLength, byte[] basisHash) =>
        inner.WriteMetadata(hashAlgorithm, basisLength, basisHash);

    public void WriteCopyCommand(long offset, long length)
    {
        if (_copyLength > 0 && _copyOffset + _copyLength == offset) { _copyLength += length; return; }
        FlushCopy();
        (_copyOffset, _copyLength) = (offset, length);
    }

    public void WriteDataCommand(byte[] buffer, int offset, int count)
    {
        FlushCopy();
        inner.WriteDataCommand(buffer, offset, count);
    }

    public void Finish()
    {
        FlushCopy();
        inner.Finish();
    }

    private void FlushCopy()
    {
        if (_copyLength > 0) inner.WriteCopyCommand(_copyOffset, _copyLength);
        _copyLength = 0;
    }
}
