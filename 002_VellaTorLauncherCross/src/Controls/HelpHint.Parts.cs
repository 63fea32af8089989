using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Controls;

public sealed partial class HelpHint
{
	private readonly Button _readButton;

	/// <summary>
	/// Builds the round "?" chip and its card (title, summary, read button). Hovering the chip opens
	/// the card and leaving it closes after a short delay; a press or Enter/Space pins it open.
	/// Brushes come from the theme in ApplyTheme once attached.
	/// </summary>
	public HelpHint()
	{
		_glyph = new TextBlock
		{
			Text = "?",
			FontSize = 11,
			FontWeight = FontWeight.SemiBold,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		_chip = new Border
		{
			Width = 16,
			Height = 16,
			CornerRadius = new CornerRadius(8),
			BorderThickness = new Thickness(1),
			Background = Brushes.Transparent,
			Cursor = new Cursor(StandardCursorType.Hand),
			Child = _glyph,
		};
		_chip.PointerEntered += OnChipPointerEntered;
		_chip.PointerExited += OnChipPointerExited;
		_chip.PointerPressed += OnElevateDown;

		_titleText = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, IsVisible = false };
		_summaryText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
		_readButton = new Button
		{
			Content = Loc.T("Help_ReadArticle"),
			IsVisible = false,
			HorizontalAlignment = HorizontalAlignment.Left,
			Margin = new Thickness(0, 10, 0, 0),
		};
		_readButton.Click += OnDef;

		_card = new Border
		{
			MaxWidth = 320,
			Padding = new Thickness(14),
			CornerRadius = new CornerRadius(10),
			Child = new StackPanel { Children = { _titleText, _summaryText, _readButton } },
		};
		_card.PointerEntered += OnBorderToPopup;
		_card.PointerExited += OnCardPointerExited;

		_popup = new Popup
		{
			PlacementTarget = _chip,
			Placement = PopupPlacement,
			VerticalOffset = PopupVerticalOffset,
			IsLightDismissEnabled = false,
			Child = _card,
		};

		_closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
		_closeTimer.Tick += OnCloseTimerTick;
		_hiddenWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		_hiddenWatch.Tick += OnHiddenWatchTick;

		Focusable = true;
		KeyDown += OnChipKeyDown;
		Content = new Panel { Children = { _chip, _popup } };
	}
}
