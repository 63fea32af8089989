using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Core.Trash;

namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>
/// One row of the version list: a concrete past version plus its open /
/// revert / restore / delete-from-history actions.
/// </summary>
public sealed class VersionRowViewModel : FolderVersionsObservable
{
	/// <summary>Key of the synthetic <c>the current file</c> row.</summary>
	public const string CurrentKey = "current";

	/// <summary>
	/// Resolves the temporary status line — the glanceable answer to “did
	/// my click work?”. String-carried so it survives a language switch:
	/// <see cref="Relocalize"/> re-evaluates it.
	/// </summary>
	public void SetStatus(Func<string>? text, bool isError)
	{
		// The factory is kept as well as its result, so Relocalize can re-run it in a new
		// language; passing null clears the line.
		_statusFactory = text;
		StatusIsError = isError;
		// A null text gives an empty string, which makes HasStatus false and hides the status
		// line.
		StatusText = text?.Invoke() ?? string.Empty;
	}

	/// <summary>
	/// Carries the visible status across a watcher-driven list rebuild.
	/// </summary>
	internal void CopyStatusFrom(VersionRowViewModel other)
		=> SetStatus(other._statusFactory, other.StatusIsError);

	private string _statusText = string.Empty;
	private bool _statusIsError;
	private Func<string>? _statusFactory;
	private bool _isBusy;
	private bool _canWrite;

	/// <summary>
	/// True while the bytes on disk differ from both neighbouring saved
	/// versions. Flipped from the host as update statuses change.
	/// </summary>
	private bool _changedOnDevice;

	/// <summary>
	/// True when the live file is outside the account's sync list.
	/// </summary>
	private bool _notInSyncList;

	/// <summary>Version title of the row.</summary>
	private string _title = string.Empty;

	/// <summary>Small state tag for the current/latest version; empty = none.</summary>
	private string _badge = string.Empty;

	/// <summary>Non-author facts; empty hides the line.</summary>
	private string _reason = string.Empty;

	/// <summary>Save date and relative time, or the current row's modified time.</summary>
	private string _times = string.Empty;

	/// <summary>Save author, rendered.</summary>
	private string _author = string.Empty;

	/// <summary>Byte size annotated with the delta to the preceding version.</summary>
	private string _size = string.Empty;

	/// <summary>Reader or former-path hint; empty hides the line.</summary>
	private string _hint = string.Empty;

	/// <summary>Caption of the delete-from-history action.</summary>
	private string _deleteCaption = string.Empty;

	/// <summary>Diff lines — empty until Compare asks for them.</summary>
	private System.Collections.Generic.IReadOnlyList<DiffLine> _diffLines
		= Array.Empty<DiffLine>();

	private string _diffSummary = string.Empty;
	private string _diffNote = string.Empty;

	public required FileHistory History { get; init; }

	/// <summary>Trash entry behind this row; <c>null</c> for the current.</summary>
	public LocalTrashItem? Item { get; init; }

	/// <summary>
	/// Facts of the live file for the current row: the account's manifest
	/// when present, else what the device measured on disk.
	/// </summary>
	public LiveVersionEntry? Live { get; init; }

	/// <summary>Byte size of the preceding version, for the size delta.</summary>
	public long? PreviousSize { get; init; }

	/// <summary>UTC modified time of the local file, for the current row.</summary>
	public DateTimeOffset? DiskModifiedUtc { get; init; }

	/// <summary>True for the synthetic “the current file” row.</summary>
	public bool IsCurrent => Item is null;

	/// <summary>Path-based stable key: trash entry id, or <see cref="CurrentKey"/>.</summary>
	public string Key => Item?.Id ?? CurrentKey;

	/// <summary>
	/// Whether this version was stored under a path the trail has since
	/// moved away from — a rename or a move. Revert is then off, and
	/// <see cref="HintText"/> names the old path.
	/// </summary>
	public bool IsFromFormerPath
		=> Item is not null
			&& !string.Equals(
				FileVersionHistoryBuilder.Normalize(Item.RelativePath),
				History.CurrentPath,
				StringComparison.Ordinal);

	/// <summary>
	/// Folder permission, pushed by the host. A reader, an observer, or a
	/// disabled member's machine sees the same history — the content is
	/// theirs to read — but every action that would write is off, with a
	/// one-line reason in the window.
	/// </summary>
	public bool CanWrite
	{
		get => _canWrite;
		set
		{
			// Nothing is raised when the value is unchanged. Only revert and restore depend on
			// CanWrite; open and delete do not.
			if (!Set(ref _canWrite, value)) return;
			Raise(nameof(CanRevert));
			Raise(nameof(CanRestore));
			// HintText switches between the reader hint and the former-path hint by CanWrite, so
			// the texts must be rebuilt.
			Relocalize();
		}
	}

	/// <summary>
	/// True while this device holds unsaved work on the file — the current
	/// version row then says “Change not saved”, with the author as
	/// “You (this device)”, instead of describing an older saved version.
	/// </summary>
	public bool ChangedOnDevice
	{
		get => _changedOnDevice;
		set
		{
			// For the current row this flag picks the title, the times and the author, so every
			// text is recomputed.
			if (Set(ref _changedOnDevice, value)) Relocalize();
		}
	}

	/// <summary>
	/// True while the file sits outside the account's sync list, so the
	/// current row says so once in its reason line.
	/// </summary>
	public bool NotInSyncList
	{
		get => _notInSyncList;
		set
		{
			// The sync-list note appears only on the current row and only when there is no unsaved
			// change, and Relocalize applies that rule.
			if (Set(ref _notInSyncList, value)) Relocalize();
		}
	}

	/// <summary>
	/// The author scope the row names: the current row inherits the
	/// manifest's scope (or the device's own unsaved work), a past row has
	/// exactly what its trash entry recorded.
	/// </summary>
	public string? EffectiveAuthorScope
		=> Item?.AuthorScope ?? (ChangedOnDevice ? "self" : Live?.AuthorScope);

	public string Title
	{
		get => _title;
		private set => Set(ref _title, value);
	}

	public string Badge
	{
		get => _badge;
		private set
		{
			// HasBadge reads the field, so it is raised after the field is written.
			Set(ref _badge, value);
			Raise(nameof(HasBadge));
		}
	}

	public bool HasBadge => _badge.Length > 0;

	public string ReasonText
	{
		get => _reason;
		private set
		{
			Set(ref _reason, value);
			Raise(nameof(HasReason));
		}
	}

	public bool HasReason => _reason.Length > 0;

	public string TimesText
	{
		get => _times;
		private set => Set(ref _times, value);
	}

	public string AuthorText
	{
		get => _author;
		private set => Set(ref _author, value);
	}

	public string SizeText
	{
		get => _size;
		private set => Set(ref _size, value);
	}

	public string HintText
	{
		get => _hint;
		private set
		{
			Set(ref _hint, value);
			Raise(nameof(HasHint));
		}
	}

	public bool HasHint => _hint.Length > 0;

	/// <summary>Button caption for the delete-from-history action.</summary>
	public string DeleteCaption
	{
		get => _deleteCaption;
		private set => Set(ref _deleteCaption, value);
	}

	/// <summary>
	/// Revert is only offered on a past version of a file that still exists.
	/// </summary>
	public bool ShowRevert => Item is not null && !History.IsDeleted;

	/// <summary>Restore is only offered on a deleted file's entries.</summary>
	public bool ShowRestore => Item is not null && History.IsDeleted;

	/// <summary>Delete-from-history only applies to a trash entry.</summary>
	public bool ShowDelete => Item is not null;

	/// <summary>
	/// True while a background sync run is active — folder listing,
	/// downloads, or delete — so actions stay disabled instead of racing it.
	/// </summary>
	public bool IsBusy
	{
		get => _isBusy;
		set
		{
			// No text depends on IsBusy, so a Relocalize is not needed; only the four action
			// states change.
			if (!Set(ref _isBusy, value)) return;
			Raise(nameof(CanRevert));
			Raise(nameof(CanRestore));
			Raise(nameof(CanOpen));
			Raise(nameof(CanDelete));
		}
	}

	/// <summary>
	/// The account is already at its storage ceiling: the row's actions are
	/// off before they are tried.
	/// </summary>
	private bool _accountLocked;

	public bool AccountLocked
	{
		get => _accountLocked;
		set
		{
			// All four action states include the lock, so each one is re-raised.
			if (!Set(ref _accountLocked, value)) return;
			Raise(nameof(CanRevert));
			Raise(nameof(CanRestore));
			Raise(nameof(CanOpen));
			Raise(nameof(CanDelete));
		}
	}

	public string StatusText
	{
		get => _statusText;
		private set
		{
			Set(ref _statusText, value);
			Raise(nameof(HasStatus));
		}
	}

	public bool HasStatus => _statusText.Length > 0;

	public bool StatusIsError
	{
		get => _statusIsError;
		private set => Set(ref _statusIsError, value);
	}

	/// <summary>
	/// A version's bytes exist somewhere: a past row has its trash entry,
	/// the current row needs the live file on disk.
	/// </summary>
	public bool CanOpen => !IsBusy && !_accountLocked && (Item is not null || History.ExistsOnDisk);

	/// <summary>Revert the current file back to this version's bytes.</summary>
	public bool CanRevert => ShowRevert && CanWrite && !IsFromFormerPath && !IsBusy && !_accountLocked;

	/// <summary>Make this deleted version live again at its old path.</summary>
	public bool CanRestore => ShowRestore && CanWrite && !IsBusy && !_accountLocked;

	/// <summary>Remove only this stored version from the account trail.</summary>
	public bool CanDelete => ShowDelete && !IsBusy && !_accountLocked;

	/// <summary>
	/// True between the first and second click of the delete-from-history
	/// button: the second click commits.
	/// </summary>
	internal bool DeleteArmed { get; set; }

	/// <summary>Per-version compare toggle; hidden where nothing can be fetched.</summary>
	public bool ShowCompare { get; init; }

	/// <summary>Revision identity this row's diff baseline names.</summary>
	internal string? CompareBaselineKey { get; init; }

	/// <summary>
	/// A click asked for this row's diff. The flag, not
	/// <see cref="IsCompareOpen"/>, decides whether a list rebuild refetches.
	/// </summary>
	internal bool CompareRequested { get; private set; }

	/// <summary>
	/// Stamps <i>this click</i>, even while the pane is closed: a download
	/// finishing after the pane went away must not re-open a diff the user
	/// just dismissed. Never reset, so an in-flight result always loses.
	/// </summary>
	internal int CompareGeneration { get; private set; }

	private bool _isCompareOpen;

	/// <summary>The diff pane is open for this row.</summary>
	public bool IsCompareOpen
	{
		get => _isCompareOpen;
		private set => Set(ref _isCompareOpen, value);
	}

	/// <summary>“Compare” or “Hide comparison” — whichever a click would do.</summary>
	private string _compareCaption = string.Empty;

	/// <summary>
	/// Closes the pane and discards the result. The comparison goes quiet
	/// until it is asked for again.
	/// </summary>
	internal void CloseCompare()
	{
		// Clearing the request makes CopyCompareFrom skip this row, so a later rebuild does not
		// refetch.
		CompareRequested = false;
		// This must come before ShowDiff, which reads _isCompareOpen to choose the "Compare"
		// caption.
		IsCompareOpen = false;
		ShowDiff(Array.Empty<DiffLine>(), null, null);
	}

	public string CompareCaption
	{
		get => _compareCaption;
		private set => Set(ref _compareCaption, value);
	}

	/// <summary>
	/// The comparison's changed lines; empty while loading, when there is
	/// nothing to compare, when the texts match, or when the file is not
	/// readable text — <see cref="DiffNoteText"/> then says why.
	/// </summary>
	public IReadOnlyList<DiffLine> DiffLines
	{
		get => _diffLines;
		private set
		{
			Set(ref _diffLines, value);
			Raise(nameof(HasDiffLines));
		}
	}

	public bool HasDiffLines => _diffLines.Count > 0;

	/// <summary>
	/// “Matches version N”, or the direction of the change; empty when
	/// there is nothing to compare.
	/// </summary>
	public string DiffSummaryText
	{
		get => _diffSummary;
		private set
		{
			Set(ref _diffSummary, value);
			Raise(nameof(HasDiffSummary));
		}
	}

	public bool HasDiffSummary => _diffSummary.Length > 0;

	/// <summary>A second, quieter line; empty hides it.</summary>
	public string DiffNoteText
	{
		get => _diffNote;
		private set
		{
			Set(ref _diffNote, value);
			Raise(nameof(HasDiffNote));
		}
	}

	public bool HasDiffNote => _diffNote.Length > 0;

	/// <summary>
	/// Opens the pane in its loading state and stamps a click. The host
	/// then fetches; a list rebuild without an answer yet finds the flag
	/// up and re-arms automatically.
	/// </summary>
	internal void OpenCompare()
	{
		// Bumped first, so a fetch started by an earlier click carries a lower number and its
		// result can be rejected.
		CompareGeneration++;
		CompareRequested = true;
		// Set before ShowDiff so the caption it resolves is "Hide comparison".
		IsCompareOpen = true;
		ShowDiff(
			Array.Empty<DiffLine>(),
			null,
			static () => Loc.T("FolderVersions_Diff_Loading"));
	}

	/// <summary>
	/// The account tree moved while this row was being fetched: the stored
	/// result is no longer the comparison it was taken for, so say so and
	/// make the next rebuild run it again — on its own, because
	/// <see cref="CompareRequested"/> is untouched.
	/// </summary>
	internal void MarkCompareStale()
		=> ShowDiff(
			Array.Empty<DiffLine>(),
			null,
			static () => Loc.T("FolderVersions_Diff_Loading"));

	/// <summary>
	/// Replaces the comparison's contents, re-resolving the labels a
	/// language switch must be able to redo.
	/// </summary>
	internal void ShowDiff(
		IReadOnlyList<DiffLine> lines,
		Func<string>? summary,
		Func<string>? note)
	{
		// The factories are stored before they run, so a later Relocalize re-invokes exactly these
		// labels.
		_diffSummaryFactory = summary;
		_diffNoteFactory = note;
		DiffLines = lines;
		DiffSummaryText = summary?.Invoke() ?? string.Empty;
		DiffNoteText = note?.Invoke() ?? string.Empty;
		// The caption follows the open state at call time, so callers set IsCompareOpen before
		// calling this.
		CompareCaption = Loc.T(_isCompareOpen
			? "FolderVersions_Action_HideCompare"
			: "FolderVersions_Action_Compare");
	}

	private Func<string>? _diffSummaryFactory;
	private Func<string>? _diffNoteFactory;

	/// <summary>
	/// Restores an open pane, its state, its resolved labels and its
	/// comparison onto a rebuilt row. The diff lines, being immutable, are
	/// shared rather than recomputed; the labels are re-invoked, because
	/// the pane may have been opened before a language switch. A row whose
	/// baseline has changed keeps its fresh closed state — and the stale
	/// diff is dropped.
	/// </summary>
	internal void CopyCompareFrom(VersionRowViewModel other)
	{
		// String != treats two null baseline keys as equal, so rows with no baseline still carry
		// their pane across.
		if (!other.CompareRequested || !ShowCompare
			|| CompareBaselineKey != other.CompareBaselineKey)
		{
			return;
		}
		CompareRequested = true;
		// The old row's generation is carried over, so a result stamped for that click is still
		// accepted on the rebuilt row.
		CompareGeneration = other.CompareGeneration;
		// Opened before ShowDiff so the caption reads "Hide comparison".
		IsCompareOpen = true;
		// The other row's list and factories are shared rather than copied. Its factories are
		// re-invoked here in the current language.
		ShowDiff(other._diffLines, other._diffSummaryFactory, other._diffNoteFactory);
	}

	/// <summary>
	/// Whether this device itself wrote the version's bytes: the author is
	/// unknown, the entry carries no server version, and it is a
	/// replacement or a displacement kept by a revert.
	/// </summary>
	internal static bool WrittenOnThisDevice(LocalTrashItem item)
		=> TrashAuthorScopes.NormalizeAuthor(item.AuthorScope) == "unknown"
			&& item.ServerVersion is null or 0
			&& item.EntryKind is "remote-replace" or "revert-displaced";

	/// <summary>
	/// Re-applies every computed string after a language switch on an
	/// already-built row. Stable keys are untouched, so nothing is
	/// rebuilt, collapsed or scrolled away.
	/// </summary>
	public void Relocalize()
	{
		if (IsCurrent)
		{
			Badge = Loc.T("FolderVersions_CurrentInFolderBadge");
			// Cleared first because only one path below sets a reason. Unsaved work on the device
			// therefore hides the sync-list note.
			ReasonText = string.Empty;
			if (ChangedOnDevice)
			{
				Title = Loc.T("FolderVersions_ChangedOnDeviceTitle");
				// With no measured disk time the times line stays empty rather than showing a
				// stale manifest time.
				TimesText = DiskModifiedUtc is { } modified
					? Loc.TF("FolderVersions_ModifiedFmt", FolderVersionsText.When(modified))
					: string.Empty;
				AuthorText = Loc.T("FolderVersions_Author_Self");
			}
			else
			{
				Title = FolderVersionsText.VersionTitle(true, Live?.Version);
				TimesText = FolderVersionsText.CurrentTimes(Live?.VersionCreatedAtUtc);
				AuthorText = FolderVersionsText.Author(
					Live?.AuthorScope, Live?.AuthorLabel,
					Live?.ActorScope, Live?.ActorLabel);
				if (NotInSyncList)
				{
					ReasonText = Loc.T("FolderVersions_NotInSyncListNote");
				}
			}
			SizeText = FolderVersionsText.Size(Live?.SizeBytes, PreviousSize);
			HintText = string.Empty;
		}
		else
		{
			// Item is non-null here because IsCurrent is false.
			var item = Item!;
			Title = FolderVersionsText.VersionTitle(false, item.ServerVersion);
			// Entries that the retention policy will not evict automatically get the protected
			// badge. Evictable ones get no badge.
			Badge = TrashRetentionPolicy.IsAutomaticallyEvictable(item.Reason)
				? string.Empty
				: Loc.T("FolderVersions_Protected");
			ReasonText = FolderVersionsText.Reason(item);
			TimesText = FolderVersionsText.SavedTimes(item);
			// Bytes this device wrote have no known author, so they are credited to the device
			// itself rather than rendered from the empty scopes.
			AuthorText = WrittenOnThisDevice(item)
				? Loc.T("FolderVersions_Author_Self")
				: FolderVersionsText.Author(
					item.AuthorScope, item.AuthorLabel, item.ActorScope,
					item.ActorLabel);
			SizeText = FolderVersionsText.Size(item.SizeBytes, PreviousSize);
			// The reader hint comes before the former-path hint. The former-path hint only appears
			// where revert is shown, that is, when the file still exists.
			HintText = !CanWrite
				? Loc.T("FolderVersions_ReaderRevertHint")
				: IsFromFormerPath && ShowRevert
					? Loc.TF(
						"FolderVersions_FormerPathRevertHintFmt",
						FileVersionHistoryBuilder.Normalize(item.RelativePath))
					: string.Empty;
		}

		// This runs for both kinds of row. ShowDelete decides whether the caption is seen.
		DeleteCaption = Loc.T("FolderVersions_Action_DeleteFromHistory");
		// If no factory is set the status text is left as is. It is already empty after
		// SetStatus(null).
		if (_statusFactory is not null) StatusText = _statusFactory();
		// Re-running ShowDiff with the current lines re-resolves the summary, the note and the
		// compare caption without refetching.
		ShowDiff(_diffLines, _diffSummaryFactory, _diffNoteFactory);
	}
}

/// <summary>
/// One row of the prune dropdown: a whole number of days, formatted by the
/// culture the <i>user</i> chose, never by the culture the process booted in.
/// </summary>
public sealed class RetentionChoice : FolderVersionsObservable
{
	public RetentionChoice(int days)
	{
		Days = days;
		// Resolved in the constructor so the label is set before the first display.
		Relocalize();
	}

	/// <summary>Whole days, and the ComboBox item itself so selection is by value, not index.</summary>
	public int Days { get; }

	private string _label = string.Empty;

	public string DisplayText
	{
		get => _label;
		private set => Set(ref _label, value);
	}

	public void Relocalize()
		=> DisplayText = Loc.TF(
			"FolderVersions_RetentionDaysOptionFmt",
			Days.ToString(CultureInfo.CurrentCulture));

	/// <summary>
	/// A ComboBox without an item template shows ToString, so this returns the localised label.
	/// </summary>
	public override string ToString() => DisplayText;
}
