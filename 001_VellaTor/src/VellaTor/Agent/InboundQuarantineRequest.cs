/*
 * Names a path to quarantine and whether to mark the file.
 */
namespace VellaTor.Agent;

internal sealed record InboundQuarantineRequest(string RelativePath, bool MarkFile = true);
