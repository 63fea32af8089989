namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Counts of Contact Clipboard send offers and their ciphertext bytes, split into
/// retained, in-flight and reserved.
/// </summary>
internal readonly record struct ContactClipboardSendMemorySnapshot(
    int RetainedOffers,
    int RetainedCiphertextBytes,
    int InFlightOffers,
    int InFlightCiphertextBytes,
    int ReservedOffers,
    int ReservedBytes);
