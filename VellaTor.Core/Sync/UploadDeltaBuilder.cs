using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Signature;

namespace VellaTor.Core.Sync;

/// <summary>Builds an upload delta of a new file against the relay's signature of the base it already holds.</summary>
public static class UploadDeltaBuilder
{
    /// <summary>
    /// The delta goes through the copy-aggregating writer, so runs of adjacent basis blocks become
    /// one copy command. The new file is read from its start.
    /// </summary>
    public static void Build(Stream newFile, SignatureReader signatureReader, AggregateCopyOperationsDecorator deltaWriter, CancellationToken cancellationToken)
    {
        if (newFile.CanSeek) newFile.Position = 0;
        new DeltaBuilder().BuildDelta(newFile, signatureReader, deltaWriter, cancellationToken);
    }
}
