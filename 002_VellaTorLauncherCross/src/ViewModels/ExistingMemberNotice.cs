using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>A person an invite was sent to who turned out to hold access to the folder already.</summary>
public sealed record ExistingMemberNotice(string PersonName, string FolderName)
{
    /// <summary>Localized note led by "person (folder): "; blank parts are left out.</summary>
    public string Message
    {
        get
        {
            var who = string.Join(" ", new[] { PersonName?.Trim(), string.IsNullOrWhiteSpace(FolderName) ? null : "(" + FolderName.Trim() + ")" }
                .Where(s => !string.IsNullOrEmpty(s)));
            var text = Loc.T("Access_AlreadyMemberGuidance");
            return who.Length == 0 ? text : who + ": " + text;
        }
    }
}
