/*
 * Redraws a header beside a ScheduleCanvasControl whenever that board's view changes. Setting
 * Board moves the ViewChanged subscription from the old board to the new one. Each change, and the
 * switch itself, calls the subclass's MeasureOverride and OnRender again.
 */
using System.Windows;

namespace BasicScheduling.Desktop.Controls;

/// <summary>
/// A header beside the board that measures and redraws whenever the board's view changes.
/// </summary>
public abstract class BoardHeaderControl : FrameworkElement
{
	public static readonly DependencyProperty BoardProperty = DependencyProperty.Register(
		nameof(Board),
		typeof(ScheduleCanvasControl),
		typeof(BoardHeaderControl),
		new PropertyMetadata(null, (d, e) => ((BoardHeaderControl)d).OnBoardChanged(e)));

	public ScheduleCanvasControl? Board
	{
		get => (ScheduleCanvasControl?)GetValue(BoardProperty);
		set => SetValue(BoardProperty, value);
	}

	private void OnBoardChanged(DependencyPropertyChangedEventArgs e)
	{
		if (e.OldValue is ScheduleCanvasControl oldBoard)
		{
			oldBoard.ViewChanged -= Board_ViewChanged;
		}

		if (e.NewValue is ScheduleCanvasControl newBoard)
		{
			newBoard.ViewChanged += Board_ViewChanged;
		}

		// Runs once on every switch, so a header attached to a board that already has rows sizes
		// and draws itself without waiting for the board's next change.
		Board_ViewChanged(this, EventArgs.Empty);
	}

	private void Board_ViewChanged(object? sender, EventArgs e)
	{
		InvalidateMeasure();
		InvalidateVisual();
	}
}
