namespace VellaTor.Launcher.Cross.Services;

/// <summary>What a contact-batch preflight asks the relay to check about the sender.</summary>
internal enum SenderTrust
{
    /// <summary>No sender trust check; keys, epochs and limits only.</summary>
    None,
    /// <summary>Preparing a batch while the contact's keys are trusted on first use, not yet confirmed.</summary>
    TofuUnconfirmed,
    /// <summary>The first batch to this contact: full sender trust.</summary>
    FirstBatch,
    /// <summary>A later phase: only the sending rate is checked.</summary>
    RateOnly,
}
