using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.State;

/// <summary>A file picked into the composer before its content is hashed.</summary>
public sealed record SendFileDraft(string SourcePath, string FileName, long SizeBytes);

/// <summary>The composer's note; notes over <see cref="MaxLength"/> characters cannot be sent.</summary>
public sealed record SendDraftNote(string Text)
{
    public const int MaxLength = TransferNoteText.MaxLength;

    public int Length => Text.Length;

    public bool IsTooLong => Text.Length > MaxLength;
}

/// <summary>The composer's file rows, with a revision that grows on every change of the list.</summary>
public sealed class SendDraftFiles
{
    public IReadOnlyList<SendFileDraftItem> Items { get; private set; } = [];

    public long Revision { get; private set; }

    public int Count => Items.Count;

    /// <summary>Bytes the recipient gets, before encryption.</summary>
    public long PlaintextTotal => Items.Sum(item => item.SizeBytes);

    /// <summary>Rows whose content fingerprint an earlier row already has.</summary>
    public int DuplicateCount
    {
        get
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            return Items.Count(item => item.Fingerprint.Length > 0 && !seen.Add(item.Fingerprint));
        }
    }

    internal void Replace(IReadOnlyList<SendFileDraftItem> items)
    {
        Items = items;
        Revision++;
    }

    /// <summary>Rows a later pick carries over (and checks again): every row the limits did not reject.</summary>
    public IReadOnlyList<SendFileDraftItem> RestorableItems =>
        Items.Where(item => item.Status != SendImportStatus.Rejected).ToArray();

    /// <summary>Rows checked again replace the rows of the same path; returns how many changed.</summary>
    public int MarkRestored(IReadOnlyList<SendFileDraftItem> restored)
    {
        var byPath = restored.GroupBy(item => item.SourcePath, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var changed = 0;
        var rows = Items.Select(item =>
        {
            if (!byPath.TryGetValue(item.SourcePath, out var again) || again == item) return item;
            changed++;
            return again;
        }).ToArray();
        if (changed > 0) Replace(rows);
        return changed;
    }

    /// <summary>
    /// Valid rows whose source <paramref name="recheck"/> finds gone or changed (it returns the
    /// Send_Reject_ key) can no longer be sent; returns how many were marked.
    /// </summary>
    public int MarkUnavailable(Func<SendFileDraftItem, string?> recheck)
    {
        var marked = 0;
        var rows = Items.Select(item =>
        {
            if (!item.IsValid || recheck(item) is not { } reason) return item;
            marked++;
            return item with { Status = SendImportStatus.FailedBeforeUpload, ErrorCode = reason };
        }).ToArray();
        if (marked > 0) Replace(rows);
        return marked;
    }

    /// <summary>Drops the rows of these source paths; false when none was there.</summary>
    public bool RemoveSource(IReadOnlySet<string> sourcePaths)
    {
        var rows = Items.Where(item => !sourcePaths.Contains(item.SourcePath)).ToArray();
        if (rows.Length == Items.Count) return false;
        Replace(rows);
        return true;
    }

    /// <summary>Puts each row's final check result in place of the row of that path.</summary>
    public SendDraftFiles ApplyTerminalResults(IReadOnlyList<(string path, SendFileDraftItem item)> results)
    {
        var byPath = results.GroupBy(result => result.path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().item, StringComparer.OrdinalIgnoreCase);
        if (byPath.Count > 0)
            Replace(Items.Select(item => byPath.GetValueOrDefault(item.SourcePath) ?? item).ToArray());
        return this;
    }
}

/// <summary>
/// What the Send screen will send: content mode, the files or clipboard bundle, the destination and
/// the note. <see cref="BuildOperation"/> turns a submittable draft into the operation it describes.
/// </summary>
public sealed class SendDraftState
{
    private IReadOnlyList<SendFileIdentity>? _finalFiles;

    public SendContentMode Mode { get; private set; } = SendContentMode.File;

    public SendDraftFiles Files { get; } = new();

    public SendClipboardIdentity? Clipboard { get; private set; }

    public SendDestination? Destination { get; private set; }

    public SendDraftNote Note { get; private set; } = new(string.Empty);

    public string NoteText => Note.Text;

    public bool HasContent => Mode == SendContentMode.File ? Files.Count > 0 : Clipboard is not null;

    /// <summary>A note rides on the content, so the note box belongs to a draft that holds some.</summary>
    public bool SupportsNote => HasContent;

    /// <summary>
    /// A destination, content for the chosen mode, a note within its limit; files must all be valid
    /// and distinct, and a share link carries exactly one file and never the clipboard.
    /// </summary>
    public bool CanSubmit => Destination is not null && !Note.IsTooLong && Mode switch
    {
        SendContentMode.File => Files.Count > 0
            && Files.Items.All(item => item.IsValid)
            && Files.DuplicateCount == 0
            && (Destination is not SendDestination.ShareLink || Files.Count == 1),
        _ => Clipboard is not null && Destination is not SendDestination.ShareLink,
    };

    public void SetFile(SendFileIdentity file)
    {
        Mode = SendContentMode.File;
        Files.Replace([Row(file)]);
        _finalFiles = [file];
    }

    public void SetFileDraft(SendFileDraft file)
    {
        Mode = SendContentMode.File;
        Files.Replace([new SendFileDraftItem { SourcePath = file.SourcePath, FileName = file.FileName, SizeBytes = file.SizeBytes }]);
        _finalFiles = null;
    }

    public void SetFiles(IEnumerable<SendFileDraftItem> files, bool append = false)
    {
        Mode = SendContentMode.File;
        Files.Replace(append ? [.. Files.Items, .. files] : files.ToArray());
        _finalFiles = null;
    }

    /// <summary>Pins the hashed identities of the current rows, in row order, for the submit that follows.</summary>
    public void FinalizeFiles(IReadOnlyList<SendFileIdentity> files)
    {
        if (files.Count != Files.Count
            || files.Where((file, i) => !string.Equals(file.SourcePath, Files.Items[i].SourcePath, StringComparison.Ordinal)).Any())
        {
            throw new ArgumentException("The finalized files do not match the draft's files.", nameof(files));
        }
        Files.Replace(files.Select((file, i) => Files.Items[i] with
        {
            FileName = file.FileName,
            SizeBytes = file.Length,
            Fingerprint = file.Hash ?? Files.Items[i].Fingerprint,
        }).ToArray());
        _finalFiles = files.ToArray();
    }

    public void SelectMode(SendContentMode mode) => Mode = mode;

    public void ClearContent()
    {
        if (Files.Count > 0) Files.Replace([]);
        _finalFiles = null;
        Clipboard = null;
    }

    public void ClearDestination() => Destination = null;

    public void SetNote(string? noteText) => Note = new SendDraftNote(noteText ?? string.Empty);

    public void SetClipboard(SendClipboardIdentity clipboard)
    {
        Mode = SendContentMode.Clipboard;
        Clipboard = clipboard;
    }

    public void SetDestination(SendDestination destination) => Destination = destination;

    /// <summary>Drops content, destination and note; the content mode stays.</summary>
    public void Clear()
    {
        ClearContent();
        Destination = null;
        Note = new SendDraftNote(string.Empty);
    }

    public SendOperation BuildOperation()
    {
        if (!CanSubmit)
        {
            throw new InvalidOperationException("The Send draft cannot be submitted.");
        }
        var note = Note.Text.Length == 0 ? null : Note.Text;
        if (Mode == SendContentMode.Clipboard)
        {
            return Destination switch
            {
                SendDestination.OwnDevice device => new SendOperation.ClipboardToOwnDevice(Clipboard!, device, note),
                SendDestination.Contact contact => new SendOperation.ClipboardToContact(Clipboard!, contact, note),
                _ => throw new InvalidOperationException("A clipboard send needs a device or contact."),
            };
        }
        var files = _finalFiles ?? Files.Items
            .Select(item => new SendFileIdentity(item.SourcePath, item.FileName, item.SizeBytes, item.Fingerprint.Length == 0 ? null : item.Fingerprint))
            .ToArray();
        return Destination switch
        {
            SendDestination.OwnDevice device => files.Count == 1
                ? new SendOperation.FileToOwnDevice(files[0], device, note)
                : new SendOperation.FilesToOwnDevice(files, device, note),
            SendDestination.Contact contact => files.Count == 1
                ? new SendOperation.FileToContact(files[0], contact, note)
                : new SendOperation.FilesToContact(files, contact, note),
            SendDestination.ShareLink link => new SendOperation.FileToLink(files[0], link, note),
            _ => throw new InvalidOperationException("Unknown destination."),
        };
    }

    private static SendFileDraftItem Row(SendFileIdentity file) => new()
    {
        SourcePath = file.SourcePath,
        FileName = file.FileName,
        SizeBytes = file.Length,
        Fingerprint = file.Hash ?? string.Empty,
    };
}
