namespace VellaTor.Core.Transfers;

public enum TransferNoteStatus
{
    /// <summary>Non-blank and within <see cref="TransferNoteText.MaxLength"/>.</summary>
    Valid,
    Empty,
    TooLong,
}

/// <summary>A checked transfer note: <see cref="Text"/> is the trimmed note, null when blank.</summary>
public sealed record TransferNoteValidation(TransferNoteStatus Status, string? Text)
{
    /// <summary>A send may go ahead with a valid note or without one; a note over the limit blocks it.</summary>
    public bool CanSubmit => Status != TransferNoteStatus.TooLong;
}

/// <summary>The rule a note sent with files or clipboard content must pass, on the way out and on receipt.</summary>
public static class TransferNoteText
{
    public const int MaxLength = 4096;

    public static TransferNoteValidation Validate(string? note)
    {
        var text = note?.Trim();
        if (string.IsNullOrEmpty(text)) return new TransferNoteValidation(TransferNoteStatus.Empty, null);
        return text.Length > MaxLength
            ? new TransferNoteValidation(TransferNoteStatus.TooLong, null)
            : new TransferNoteValidation(TransferNoteStatus.Valid, text);
    }
}
