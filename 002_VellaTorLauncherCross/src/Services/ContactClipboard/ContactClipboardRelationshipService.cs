namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>The window's contact-clipboard relationship state holder; the window keeps one per account.</summary>
internal sealed class ContactClipboardRelationshipService;
