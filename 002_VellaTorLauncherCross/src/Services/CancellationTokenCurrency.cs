namespace VellaTor.Launcher.Cross.Services;

internal static class CancellationTokenCurrency
{
    extension(CancellationToken token)
    {
        /// <summary>A lifetime token (an account's, a session's) stays current until it is cancelled.</summary>
        internal bool IsCurrent => !token.IsCancellationRequested;
    }
}
