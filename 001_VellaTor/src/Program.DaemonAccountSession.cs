using VellaTor.Core;

internal partial class Program
{
    /// <summary>Masks the account e-mail in what this run shows and reports; set by the session
    /// binding at startup (null: nothing identifying is shown).</summary>
    internal static AccountEmailMasker? AccountSessionEmailMasker;
}
