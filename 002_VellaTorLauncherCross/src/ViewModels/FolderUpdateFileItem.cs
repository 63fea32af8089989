namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>One changed file shown in a folder update.</summary>
public sealed record FolderUpdateFileItem(
    string RelativePath,
    string Name,
    string Detail,
    string DetailLead = "",
    string By = "",
    string DetailTail = "")
{
    /// <summary>
    /// True for any non-empty text, including whitespace; the "" defaults read false.
    /// </summary>
    public bool HasBy
        => By.Length > 0;

    public bool HasDetailTail
        => DetailTail.Length > 0;
}
