/*
 * Shows a small help chip that opens a popup card with a title, a summary and a read button for a
 * help link. Hovering the chip opens the card. Leaving the chip or the card starts a close timer,
 * and moving between the two cancels it. A press or Enter/Space instead pins the card open until
 * the next toggle. While the card is open, a tunnelling Escape handler on the top-level and a
 * periodic hidden-check can close it, and Close undoes both. Colours come from theme resources
 * with fixed fallbacks and are reapplied whenever the theme variant changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// One inline help chip that opens a theme-aware card with a title, a description and a link
/// to a help article.
/// </summary>
public sealed partial class HelpHint : UserControl
{
	public static readonly StyledProperty<string?> SummaryProperty = AvaloniaProperty.Register<HelpHint, string?>(nameof(Summary));
	public static readonly StyledProperty<string?> HelpTitleProperty = AvaloniaProperty.Register<HelpHint, string?>(nameof(HelpTitle));
	public static readonly StyledProperty<string?> UrlProperty = AvaloniaProperty.Register<HelpHint, string?>(nameof(Url));
	public static readonly StyledProperty<PlacementMode> PopupPlacementProperty = AvaloniaProperty.Register<HelpHint, PlacementMode>(nameof(PopupPlacement), PlacementMode.BottomEdgeAlignedLeft);
	public static readonly StyledProperty<double> PopupVerticalOffsetProperty = AvaloniaProperty.Register<HelpHint, double>(nameof(PopupVerticalOffset), 6.0);

	public string? Summary { get => GetValue(SummaryProperty); set => SetValue(SummaryProperty, value); }
	public string? HelpTitle { get => GetValue(HelpTitleProperty); set => SetValue(HelpTitleProperty, value); }
	public string? Url { get => GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
	public PlacementMode PopupPlacement { get => GetValue(PopupPlacementProperty); set => SetValue(PopupPlacementProperty, value); }
	public double PopupVerticalOffset { get => GetValue(PopupVerticalOffsetProperty); set => SetValue(PopupVerticalOffsetProperty, value); }

	private readonly Border _chip;
	private readonly TextBlock _glyph;
	private readonly Popup _popup;
	private readonly TextBlock _titleText;
	private readonly TextBlock _summaryText;
	private readonly Border _card;
	private readonly DispatcherTimer _closeTimer;
	/// <summary>
	/// True while a press or key toggle has pinned the card, so ScheduleClose starts no timer and
	/// only a toggle, Escape, the hidden-check or detaching closes it.
	/// </summary>
	private bool _pinned;
	/// <summary>
	/// The top-level that holds the Escape handler. When it is non-null the handler is registered,
	/// so ListenForEscape adds it at most once per opening and Close removes it.
	/// </summary>
	private TopLevel? _escapeHost;
	private readonly DispatcherTimer _hiddenWatch;
	/// <summary>
	/// Rest and accent brushes filled by ApplyTheme; SetHover swaps the chip border and glyph
	/// between them.
	/// </summary>
	private IBrush _restBorder = null!, _restGlyph = null!, _accent = null!;

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		ActualThemeVariantChanged += OnThemeChanged;
		ApplyTheme();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		// Closes first so the popup, the top-level key handler and both timers do not outlive the
		// control's place in the visual tree.
		Close();
		ActualThemeVariantChanged -= OnThemeChanged;
		base.OnDetachedFromVisualTree(e);
	}

	private void OnThemeChanged(object? sender, EventArgs e) => ApplyTheme();

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// The null checks skip property changes that arrive before the parts are assigned.
		if (change.Property == SummaryProperty && _summaryText is not null) _summaryText.Text = Summary;
		else if (change.Property == HelpTitleProperty) ApplyTitle();
		else if (change.Property == UrlProperty) ApplyUrl();
		else if (change.Property == PopupPlacementProperty || change.Property == PopupVerticalOffsetProperty) ApplyPlacement();
	}

	private void ApplyTitle()
	{
		if (_titleText is null) return;
		_titleText.Text = HelpTitle;
		// A blank or whitespace title hides the title line instead of leaving an empty row.
		_titleText.IsVisible = !string.IsNullOrWhiteSpace(HelpTitle);
	}
	private void ApplyUrl()
	{
		if (_readButton is null) return;
		_readButton.IsVisible = !string.IsNullOrWhiteSpace(Url);
	}
	private void ApplyPlacement()
	{
		if (_popup is null) return;
		_popup.Placement = PopupPlacement;
		_popup.VerticalOffset = PopupVerticalOffset;
	}

	private void ApplyTheme()
	{
		// Returns until the parts exist. SetHover(false) at the end repaints the chip in the rest
		// colours of the new theme.
		if (_card is null || _readButton is null) return;
		_restBorder = Brush("Line2Brush", "#26000000");
		_restGlyph = Brush("Fg2Brush", "#5A6472");
		_accent = Brush("TetherBrush", "#5A3FD9");
		_card.Background = Brush("DialogSurfaceBrush", "#FFFFFFFF");
		_card.BorderBrush = Brush("Line3Brush", "#22000000");
		_card.BoxShadow = Shadow("ShadowLg", "0 8 40 0 #24000000");
		_titleText.Foreground = Brush("Fg0Brush", "#0B0F14");
		_summaryText.Foreground = Brush("Fg1Brush", "#3A424E");
		_readButton.Background = _accent;
		_readButton.Foreground = Brush("BtnPrimaryFgBrush", "#FFFFFF");
		SetHover(false);
	}

	private void Open()
	{
		// A chip that is not effectively visible opens nothing, so a later press leaves IsOpen
		// false and the card unpinned.
		if (!IsEffectivelyVisible) return;
		CancelClose();
		SetHover(true);
		_popup.IsOpen = true;
		ListenForEscape();
	}

	private void ListenForEscape()
	{
		if (!_popup.IsOpen || _escapeHost is not null) return;
		_escapeHost = TopLevel.GetTopLevel(this);
		// Tunnel routing lets the top-level see Escape before the focused descendant. The final
		// true also delivers events that were already marked handled.
		_escapeHost?.AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel, true);
		_hiddenWatch.Start();
	}

	internal void CloseIfHidden()
	{
		// The watch timer calls this because a chip hidden by a collapsed ancestor may never get a
		// pointer-exit event to close its card.
		if (_popup.IsOpen && !IsEffectivelyVisible) Close();
	}

	private void OnWindowKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key != Key.Escape || !_popup.IsOpen) return;
		Close();
		e.Handled = true;
	}

	internal void Close()
	{
		_closeTimer.Stop();
		_pinned = false;
		_popup.IsOpen = false;
		_escapeHost?.RemoveHandler(InputElement.KeyDownEvent, OnWindowKeyDown);
		_escapeHost = null;
		_hiddenWatch.Stop();
		SetHover(false);
	}

	private void CancelClose() => _closeTimer.Stop();

	private void ScheduleClose()
	{
		_closeTimer.Stop();
		// Only an open, unpinned card gets a close timer; a pinned card ignores pointer exits.
		if (!_pinned && _popup.IsOpen) _closeTimer.Start();
	}

	private void SetHover(bool on)
	{
		_chip.BorderBrush = on ? _accent : _restBorder;
		_glyph.Foreground = on ? _accent : _restGlyph;
	}

	private static void OpenUrl(string? url)
	{
		if (string.IsNullOrWhiteSpace(url)) return;
		ExternalUrlPolicy.TryOpen(url, "help");
	}

	private IBrush Brush(string key, string fallback)
	{
		// Looks up the key for the current theme variant and parses the fallback string when the
		// key is missing or is not a brush.
		if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush) return brush;
		return SolidColorBrush.Parse(fallback);
	}

	private BoxShadows Shadow(string key, string fallback)
	{
		if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is BoxShadows shadows) return shadows;
		return BoxShadows.Parse(fallback);
	}

	private void OnBorderToPopup(object? sender, PointerEventArgs e) => CancelClose();

	private void OnCardPointerExited(object? sender, PointerEventArgs e) => ScheduleClose();

	private void OnDef(object? sender, RoutedEventArgs e)
	{
		// Blank URLs are skipped inside OpenUrl, but the card closes either way.
		OpenUrl(Url);
		Close();
	}

	private void OnCloseTimerTick(object? sender, EventArgs e) => Close();

	private void OnHiddenWatchTick(object? sender, EventArgs e) => CloseIfHidden();

	private void OnChipPointerEntered(object? sender, PointerEventArgs e) => Open();

	private void OnChipPointerExited(object? sender, PointerEventArgs e) => ScheduleClose();

	private void OnElevateDown(object? sender, PointerPressedEventArgs e)
	{
		// Press toggles the card: a pinned card closes, otherwise it opens and is pinned only if
		// Open really opened it.
		if (_pinned) { Close(); return; }
		Open(); _pinned = _popup.IsOpen;
	}

	private void OnChipKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape && _popup.IsOpen)
		{
			Close();
			e.Handled = true;
			return;
		}
		// Enter/Space toggle only when the control itself is the source, so keys aimed at children
		// such as the read button are not taken over.
		if (e.Source == this && (e.Key == Key.Enter || e.Key == Key.Space))
		{
			if (_pinned) Close();
			else { Open(); _pinned = _popup.IsOpen; }
			e.Handled = true;
		}
	}
}
