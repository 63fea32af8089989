/*
 * Abstracts quarantine marking of inbound files: an implementation names its mechanism and sets
 * the mark on an open handle, through a caller's stream writer, or by path, where it can also
 * check and remove a mark.
 */
using Microsoft.Win32.SafeHandles;

namespace VellaTor.Agent;

internal enum InboundQuarantineMechanism
{
    None,
    DescriptorAttribute,
    ZoneIdentifierStream,
}

internal enum InboundQuarantineOutcome
{
    NotRequested,
    Marked,
    Unsupported,
    Failed,
}

internal interface IInboundQuarantinePlatform
{
    InboundQuarantineMechanism Mechanism { get; }
    void SetDescriptorAttribute(
        SafeFileHandle candidate,
        byte[] value);
    void WriteZoneIdentifier(
        Action<byte[]> writeCandidateStream,
        byte[] payload);
    bool HasPathMark(string fullPath);
    void MarkPath(
        string fullPath,
        byte[] descriptorValue,
        byte[] zonePayload);
    void RemovePelverelPathMark(string fullPath);
}
