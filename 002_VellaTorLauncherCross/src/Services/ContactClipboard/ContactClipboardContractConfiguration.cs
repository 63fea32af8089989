using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// What a contact clipboard coordinator is built from: the relay API base it talks to and the local
/// contact key store that opens and verifies what contacts send.
/// </summary>
internal sealed record ContactClipboardContractConfiguration(string SyncEndpoint, ContactSecurityStore VerificationKeys);
