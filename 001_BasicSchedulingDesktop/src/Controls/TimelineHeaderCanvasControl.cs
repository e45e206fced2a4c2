using System.Windows;
using System.Windows.Media;

namespace BasicScheduling.Desktop.Controls;

/// <summary>
/// The 32 pixel time scale over the board: days or weeks on top, shorter steps below, drawn with
/// the board's scale so it lines up with the board at the same horizontal offset.
/// </summary>
public sealed class TimelineHeaderCanvasControl : BoardHeaderControl
{
	/// <summary>
	/// The extra scroll bar width lets the header scroll as far as the board, whose viewport is
	/// narrower by its vertical scroll bar.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize)
	{
		return new Size(
			(Board?.ContentSize.Width ?? 0) + SystemParameters.VerticalScrollBarWidth,
			ScheduleCanvasControl.HeaderHeight);
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		drawingContext.DrawRectangle(TryFindResource("SurfaceAltBrush") as Brush ?? Brushes.WhiteSmoke, null, new Rect(RenderSize));
		if (Board?.ViewModel is null)
		{
			return;
		}

		var (left, right) = Board.GetDrawnRange();
		var half = ScheduleCanvasControl.HeaderHeight / 2;
		var gridPen = new Pen(ScheduleCanvasControl.ToBrush(Board.Palette.GridLineColor, Brushes.LightGray), 1);
		var textBrush = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.Black;
		var mutedBrush = TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray;
		var majorStep = Math.Max(1440, Board.GetTickStepMinutes(100));
		var minorStep = Board.GetTickStepMinutes(44);
		var majorWidth = majorStep * Board.PixelsPerMinute;
		foreach (var (time, x) in Board.GetTicks(majorStep, left, right))
		{
			drawingContext.DrawLine(gridPen, new Point(x, 0), new Point(x, ScheduleCanvasControl.HeaderHeight));
			var label = ScheduleCanvasControl.CreateText(this, time.ToString(majorStep >= 10080 ? "d MMM yyyy" : "ddd d MMM"), 11, textBrush, majorWidth - 8);
			drawingContext.DrawText(label, new Point(x + 4, 1));
		}

		if (minorStep < majorStep)
		{
			foreach (var (time, x) in Board.GetTicks(minorStep, left, right))
			{
				drawingContext.DrawLine(gridPen, new Point(x, half + 4), new Point(x, ScheduleCanvasControl.HeaderHeight));
				var label = ScheduleCanvasControl.CreateText(this, time.ToString(minorStep < 1440 ? "HH:mm" : "ddd d"), 10, mutedBrush, minorStep * Board.PixelsPerMinute - 6);
				drawingContext.DrawText(label, new Point(x + 3, half + 1));
			}
		}

		drawingContext.DrawLine(gridPen, new Point(0, ScheduleCanvasControl.HeaderHeight - 0.5), new Point(ActualWidth, ScheduleCanvasControl.HeaderHeight - 0.5));
	}
}
