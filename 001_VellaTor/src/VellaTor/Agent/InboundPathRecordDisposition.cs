/*
 * Three dispositions for an inbound path record: apply, preserve, or block.
 */
namespace VellaTor.Agent;
internal enum InboundPathRecordDisposition
{
    Apply,
    PreserveRemovalOrUnknown,
    BlockIncompatibleName,
}
