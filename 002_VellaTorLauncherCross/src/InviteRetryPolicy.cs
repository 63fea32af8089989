namespace VellaTor.Launcher.Cross
{
    /// <summary>
    /// Decides whether an <see cref="InviteFailureReason"/> is worth re-trying.
    /// Only ServerUnreachable / ServerTimeout /
    /// ServerBusy are transient and get retried up to N times.
    /// </summary>
    public static class InviteRetryPolicy
    {
        /// <summary>
        /// Every other reason, including None and any value added to the enum later, falls to the
        /// default arm and is never retried.
        /// </summary>
        public static bool IsTransient(InviteFailureReason reason) => reason switch
        {
            InviteFailureReason.ServerUnreachable => true,
            InviteFailureReason.ServerTimeout     => true,
            InviteFailureReason.ServerBusy        => true,
            _                                     => false,
        };
    }
}
