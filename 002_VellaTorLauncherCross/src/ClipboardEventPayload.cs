/*
 * Holds one clipboard event as an immutable record that System.Text.Json can read and write.
 */
namespace VellaTor.Launcher.Cross;

/// <summary>
/// The JsonIgnore attribute keeps the last two properties out of JSON, so they only ever hold
/// in-memory values.
/// </summary>
internal sealed record ClipboardEventPayload(
    long Id,
    string OriginPlatform,
    string OriginDeviceId,
    string Text,
    string ContentType,
    string PayloadBase64,
    bool Encrypted = false,
    string? ClientEventId = null,
    int KeyVersion = 0,
    [property: System.Text.Json.Serialization.JsonIgnore] string? DecryptedRichBundleBase64 = null,
    [property: System.Text.Json.Serialization.JsonIgnore] bool RichFormatExpected = false);
