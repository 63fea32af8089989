namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum ContactClipboardWireResultKind
{
    Success,
    TransientFailure,
    PermanentFailure,
}

/// <summary>One contact clipboard wire call: its value on success, else the extracted error.</summary>
internal sealed record ContactClipboardWireResult<T>(
    ContactClipboardWireResultKind Kind,
    T? Value,
    ContactClipboardWireError? Error)
{
    public bool Succeeded => Kind == ContactClipboardWireResultKind.Success;

    public static ContactClipboardWireResult<T> Success(T value) => new(ContactClipboardWireResultKind.Success, value, null);

    /// <summary>A retryable error is a transient failure; any other is permanent.</summary>
    public static ContactClipboardWireResult<T> Failure(ContactClipboardWireError error) =>
        new(error.Retryable ? ContactClipboardWireResultKind.TransientFailure : ContactClipboardWireResultKind.PermanentFailure,
            default, error);

    /// <summary>A retryable failure the client itself detected, with no HTTP status behind it.</summary>
    public static ContactClipboardWireResult<T> TransientFailure(ContactClipboardReadinessErrorCode code) =>
        new(ContactClipboardWireResultKind.TransientFailure, default,
            new ContactClipboardWireError(0, code switch { ContactClipboardReadinessErrorCode.HttpFailure => "http_failure", _ => code.ToString() }, true, null));
}

internal enum ContactClipboardReadinessErrorCode
{
    HttpFailure,
}
