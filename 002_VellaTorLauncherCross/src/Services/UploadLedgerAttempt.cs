using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// Outcome of one upload ledger delivery attempt.
    /// </summary>
    internal readonly record struct UploadLedgerAttempt(
        bool Ready,
        UploadLedgerFailureKind Kind,
        string Error,
        string? Subject = null)
    {
        /// <summary>
        /// Ready, with no failure kind, an empty error and no subject.
        /// </summary>
        public static readonly UploadLedgerAttempt Success =
            new(true, UploadLedgerFailureKind.None, string.Empty);
    }
}
