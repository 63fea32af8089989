namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

// Security seen on one inbound clipboard transfer, kept by transfer id.
internal sealed record ClipboardTransferSecurity(string SenderId, ContactClipboardSecurityState State);
