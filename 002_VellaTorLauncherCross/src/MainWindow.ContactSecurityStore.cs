using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>The contact-clipboard key-set store, opened on first use.</summary>
    private readonly ContactSecurityStoreSlot _contactClipboardSecurityStore = new();
}
