using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>One entry of the file manager's menu: a verb, an optional recent recipient, and its label.</summary>
internal sealed record ShellMenuEntry(string Verb, string? TargetToken, string Label);

/// <summary>
/// What the file manager's right-click menu offers: while signed out only "sign in"; signed in,
/// "create link", "send…" and "share folder", then one "send to" (and, for contacts whose
/// clipboard is available, "copy to") entry per recent recipient still available.
/// </summary>
internal sealed record ShellMenuModel(bool SignedIn, IReadOnlyList<ShellMenuEntry> Entries)
{
    public static ShellMenuModel ComposeForRefresh(
        bool? accountSession,
        bool hasVerifiedUser,
        bool signedOutDeliberately,
        bool rosterKnown,
        IReadOnlyList<string> recentTokens,
        IReadOnlyList<ManualSendTarget> ownDevices,
        IReadOnlyList<ManualSendTarget> contacts,
        bool contactClipboardAvailable)
    {
        // An unknown session (null) counts as signed in only with a verified user.
        var signedIn = !signedOutDeliberately && (accountSession ?? hasVerifiedUser) && hasVerifiedUser;
        if (!signedIn)
            return new ShellMenuModel(false, [new ShellMenuEntry("signin", null, Loc("Shell_Menu_SignIn"))]);
        var entries = new List<ShellMenuEntry>
        {
            new("link", null, Loc("Shell_Menu_Link")),
            new("send", null, Loc("Shell_Menu_Send")),
            new("folder", null, Loc("Shell_Menu_Folder")),
        };
        // Recipients are offered only from a roster known to be current, so a stale one never shows.
        if (rosterKnown)
        {
            var available = ownDevices.Concat(contacts).ToList();
            foreach (var token in recentTokens)
            {
                if (ShellTarget.Find(token, available) is not { } target) continue;
                entries.Add(new ShellMenuEntry("send", ShellTarget.Token(target), Loc("Shell_Menu_SendTo", target.DisplayName)));
                if (target.IsContact && contactClipboardAvailable)
                    entries.Add(new ShellMenuEntry("clip", ShellTarget.Token(target), Loc("Shell_Menu_ClipTo", target.DisplayName)));
            }
        }
        return new ShellMenuModel(true, entries);
    }

    private static string Loc(string key, params object?[] args) =>
        args.Length == 0 ? VellaTor.Core.Localization.Loc.T(key) : VellaTor.Core.Localization.Loc.TF(key, args);
}
