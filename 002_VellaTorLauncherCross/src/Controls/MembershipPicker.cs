using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The side panel that grants or revokes folder membership for a list of rows (the people of a
/// folder, or the folders of a person). Each row's check box stages an invite or a removal; Save
/// raises the model's diff as one <see cref="MembershipChangeRequest"/>. Where the model allows,
/// a role choice applies to new invitations and an e-mail box hands off to the e-mail invite.
/// </summary>
public sealed class MembershipPicker : UserControl
{
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _subtitle = new() { Opacity = 0.8, TextWrapping = TextWrapping.Wrap };
    private readonly RadioButton _editor = new() { GroupName = "pickerRole" };
    private readonly RadioButton _reader = new() { GroupName = "pickerRole" };
    private readonly StackPanel _roleChoice = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
    private readonly TextBlock _section = new() { FontWeight = FontWeight.SemiBold };
    private readonly StackPanel _rows = new() { Spacing = 6 };
    private readonly TextBlock _empty = new() { Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _email = new();
    private readonly Button _emailInvite = new();
    private readonly Grid _emailRow = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
    private readonly TextBlock _note = new() { Opacity = 0.7, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _notices = new() { Spacing = 4 };
    private readonly Button _close = new();
    private readonly Button _save = new();
    private readonly Border _card;
    private IReadOnlyList<ExistingMemberNotice> _existingMemberNotices = [];
    private bool _noticesAllSatisfied;
    private bool _submitting;

    public MembershipPicker()
    {
        _close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        _save.Click += (_, _) => Save();
        _save.Classes.Add("accent");
        _emailInvite.Click += (_, _) => RequestEmailInvite();
        _email.TextChanged += (_, _) => UpdateActions();
        _editor.IsCheckedChanged += (_, _) => { if (_editor.IsChecked == true) ChooseRole(FolderRole.Editor); };
        _reader.IsCheckedChanged += (_, _) => { if (_reader.IsChecked == true) ChooseRole(FolderRole.Reader); };
        _roleChoice.Children.Add(_editor);
        _roleChoice.Children.Add(_reader);
        _emailRow.Children.Add(_email);
        Grid.SetColumn(_emailInvite, 1);
        _emailRow.Children.Add(_emailInvite);

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        header.Children.Add(new StackPanel { Spacing = 2, Children = { _title, _subtitle } });
        Grid.SetColumn(_close, 1);
        header.Children.Add(_close);
        var footer = new StackPanel { Spacing = 8, Children = { _notices, _note, _save } };
        _save.HorizontalAlignment = HorizontalAlignment.Right;
        var body = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(header);
        body.Children.Add(footer);
        body.Children.Add(new ScrollViewer
        {
            Margin = new Thickness(0, 12),
            Content = new StackPanel { Spacing = 10, Children = { _roleChoice, _emailRow, _section, _empty, _rows } },
        });
        _card = new Border { Padding = new Thickness(20), Child = body };
        _card.Bind(Border.BackgroundProperty, this.GetResourceObservable("DialogSurfaceBrush"));
        Content = _card;
        Classes.Add("membershipPicker");
        Render();
    }

    public event EventHandler? CloseRequested;
    public event EventHandler<MembershipChangeRequest>? SaveRequested;
    public event EventHandler<EmailInviteRequest>? EmailInviteRequested;

    public IMembershipPickerViewModel? Model { get; private set; }

    /// <summary>True while a row holds a staged change or an e-mail address is typed.</summary>
    public bool HasStagedWork =>
        Model?.Rows.Any(r => r.HasChange) == true || !string.IsNullOrWhiteSpace(_email.Text);

    public void Load(IMembershipPickerViewModel model)
    {
        if (Model is not null)
            foreach (var row in Model.Rows) row.PropertyChanged -= OnRowChanged;
        Model = model;
        foreach (var row in model.Rows) row.PropertyChanged += OnRowChanged;
        _email.Text = string.Empty;
        _existingMemberNotices = [];
        _submitting = false;
        Render();
    }

    public void SetSubmitting(bool submitting)
    {
        _submitting = submitting;
        UpdateActions();
    }

    public void SetCompact(bool compact)
    {
        _card.Padding = compact ? new Thickness(12) : new Thickness(20);
        Classes.Set("compact", compact);
    }

    public void FocusInitialControl()
    {
        if (_emailRow.IsVisible) _email.Focus();
        else _close.Focus();
    }

    /// <summary>Chooses the role new invitations get, as if the user had picked it.</summary>
    public void SelectRole(FolderRole role)
    {
        if (role == FolderRole.Reader) _reader.IsChecked = true;
        else _editor.IsChecked = true;
        ChooseRole(role);
    }

    /// <summary>Shows the notes for people who turned out to be members already.</summary>
    public void ShowExistingMemberNotices(IReadOnlyList<ExistingMemberNotice> notices, bool allSatisfied)
    {
        _existingMemberNotices = notices;
        _noticesAllSatisfied = allSatisfied;
        RelocalizeExistingMemberNotices();
    }

    public void RelocalizeExistingMemberNotices()
    {
        _notices.Children.Clear();
        foreach (var notice in _existingMemberNotices)
            _notices.Children.Add(new TextBlock { Text = notice.Message, TextWrapping = TextWrapping.Wrap });
        _notices.Classes.Set("allSatisfied", _noticesAllSatisfied);
        _notices.IsVisible = _existingMemberNotices.Count > 0;
    }

    private void ChooseRole(FolderRole role)
    {
        if (Model is null || Model.SelectedRole == role) return;
        Model.SelectedRole = role;
        RenderRolesNotApplied();
    }

    private void Save()
    {
        if (Model is not { } model || _submitting) return;
        var operations = model.BuildDiff();
        if (operations.Count > 0) SaveRequested?.Invoke(this, new MembershipChangeRequest(operations));
    }

    private void RequestEmailInvite()
    {
        var email = _email.Text?.Trim();
        if (Model is not { ShowEmailInvite: true } model || string.IsNullOrEmpty(email)) return;
        EmailInviteRequested?.Invoke(this, new EmailInviteRequest(model.EmailInviteFolderId, email, model.SelectedRole));
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MembershipPickerRowViewModel.HasChange)) return;
        RenderRolesNotApplied();
        UpdateActions();
    }

    private void Render()
    {
        _close.Content = Loc.T("Common_Close");
        _editor.Content = Loc.T("Role_Editor");
        _reader.Content = Loc.T("Role_Reader");
        _emailInvite.Content = Loc.T("Access_Intent_Invite");
        var model = Model;
        _rows.Children.Clear();
        if (model is null)
        {
            _title.Text = _subtitle.Text = _section.Text = _empty.Text = _note.Text = null;
            _roleChoice.IsVisible = _emailRow.IsVisible = _empty.IsVisible = _note.IsVisible = false;
            UpdateActions();
            return;
        }
        _title.Text = model.Title;
        _subtitle.Text = string.IsNullOrWhiteSpace(model.SubtitleOverride) ? Loc.T(model.SubtitleResourceKey) : model.SubtitleOverride;
        _section.Text = Loc.T(model.SectionLabelResourceKey);
        _empty.Text = Loc.T(model.EmptyResourceKey);
        _empty.IsVisible = model.Rows.Count == 0;
        _save.Content = Loc.T(model.ConfirmResourceKey);
        _roleChoice.IsVisible = model.ShowRoleChoice;
        _editor.IsChecked = model.SelectedRole != FolderRole.Reader;
        _reader.IsChecked = model.SelectedRole == FolderRole.Reader;
        _emailRow.IsVisible = model.ShowEmailInvite;
        foreach (var row in model.Rows) _rows.Children.Add(RowView(row));
        RenderRolesNotApplied();
        UpdateActions();
    }

    // The note carries the model's own note and, below it, every chosen role that will not apply.
    private void RenderRolesNotApplied()
    {
        if (Model is not { } model) return;
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(model.NoteResourceKey)) lines.Add(Loc.T(model.NoteResourceKey));
        lines.AddRange(model.RolesNotApplied().Select(n => n.Message));
        _note.Text = string.Join(Environment.NewLine, lines);
        _note.IsVisible = lines.Count > 0;
    }

    private void UpdateActions()
    {
        _save.IsEnabled = !_submitting && Model?.Rows.Any(r => r.HasChange) == true;
        _emailInvite.IsEnabled = !_submitting && !string.IsNullOrWhiteSpace(_email.Text);
        _rows.IsEnabled = !_submitting;
    }

    private static Control RowView(MembershipPickerRowViewModel row)
    {
        var toggle = new CheckBox { IsChecked = row.IsGrantIntended, IsEnabled = row.IsEditable, VerticalAlignment = VerticalAlignment.Center };
        var intent = new TextBlock { Text = row.IntentText, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        toggle.IsCheckedChanged += (_, _) => row.IsGrantIntended = toggle.IsChecked == true;
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MembershipPickerRowViewModel.IntentText)) intent.Text = row.IntentText;
            else if (e.PropertyName == nameof(MembershipPickerRowViewModel.IsGrantIntended)) toggle.IsChecked = row.IsGrantIntended;
        };
        var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock { Text = row.TargetDisplayName, TextTrimming = TextTrimming.CharacterEllipsis });
        var detail = row.HasTargetEmailLine ? row.TargetEmailLine : row.HasDetail ? row.TargetDetail : row.StateText;
        if (!string.IsNullOrWhiteSpace(detail))
            texts.Children.Add(new TextBlock { Text = detail, Opacity = 0.7, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        grid.Children.Add(toggle);
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        Grid.SetColumn(intent, 2);
        grid.Children.Add(intent);
        return grid;
    }
}
