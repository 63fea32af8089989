namespace VellaTor.Core.Crypto;

/// <summary>
/// The receipt a recipient signs once an offer reached its clipboard: the apply attempt, when it
/// landed, the signature over them, and the clipboard format actually applied when it reported one.
/// </summary>
public sealed record ContactClipboardReceiptProjection(
    string? ApplyAttemptId,
    ulong AppliedAtUnixMs,
    string? Signature,
    uint? AppliedFormat);
