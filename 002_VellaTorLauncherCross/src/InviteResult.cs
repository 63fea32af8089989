namespace VellaTor.Launcher.Cross
{
    /// <summary>
    /// Generic typed result so callers don't have to null-check.
    /// No raw exception dialog reaches the user: the caller maps the
    /// <see cref="FailureReason"/> to a designer-authored displayContents
    /// alias.
    /// </summary>
    public sealed class InviteResult<T>
    {
        private InviteResult(T? value, bool ok, InviteFailureReason reason, string? errorMessage, string? reasonCode = null)
        {
            Value = value;
            IsSuccess = ok;
            FailureReason = reason;
            ErrorMessage = errorMessage;
            ReasonCode = reasonCode;
        }

        public string? ReasonCode { get; }
        public T? Value { get; }
        public bool IsSuccess { get; }
        public InviteFailureReason FailureReason { get; }
        public string? ErrorMessage { get; }

        /// <summary>
        /// Success always pairs with reason None and a null message and code, so IsSuccess alone
        /// decides which fields mean anything.
        /// </summary>
        public static InviteResult<T> Ok(T value)
            => new(value, true, InviteFailureReason.None, null);

        public static InviteResult<T> Fail(InviteFailureReason reason, string? message = null)
            => new(default, false, reason, message, null);

        /// <summary>
        /// Only factory that sets ReasonCode; unlike the other Fail overload, the message is
        /// required here.
        /// </summary>
        public static InviteResult<T> Fail(InviteFailureReason reason, string message, string reasonCode)
            => new(default, false, reason, message, reasonCode);
    }
}
