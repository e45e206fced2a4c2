using System.Windows;
using System.Windows.Media;

namespace BasicScheduling.Desktop.Controls;

/// <summary>
/// The resource names beside the board, one per row at the board's row height, below the same
/// 32 pixel header band, so it lines up with the board at the same vertical offset.
/// </summary>
public sealed class ResourceHeaderCanvasControl : BoardHeaderControl
{
	/// <summary>
	/// The extra scroll bar height lets the column scroll as far as the board, whose viewport is
	/// shorter by its horizontal scroll bar.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize)
	{
		return new Size(0, (Board?.ContentSize.Height ?? 0) + SystemParameters.HorizontalScrollBarHeight);
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		drawingContext.DrawRectangle(TryFindResource("SurfaceAltBrush") as Brush ?? Brushes.WhiteSmoke, null, new Rect(RenderSize));
		if (Board?.ViewModel is not { } viewModel)
		{
			return;
		}

		var gridPen = new Pen(ScheduleCanvasControl.ToBrush(Board.Palette.GridLineColor, Brushes.LightGray), 1);
		var textBrush = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.Black;
		var mutedBrush = TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray;
		var title = ScheduleCanvasControl.CreateText(this, "Resources", 11, mutedBrush, ActualWidth - 16);
		drawingContext.DrawText(title, new Point(8, (ScheduleCanvasControl.HeaderHeight - title.Height) / 2));
		for (var index = 0; index < viewModel.Rows.Count; index++)
		{
			var top = ScheduleCanvasControl.HeaderHeight + index * Board.RowHeight;
			drawingContext.DrawLine(gridPen, new Point(0, top), new Point(ActualWidth, top));
			var name = ScheduleCanvasControl.CreateText(this, viewModel.Rows[index].ResourceName, 12, textBrush, ActualWidth - 16);
			drawingContext.DrawText(name, new Point(8, top + (Board.RowHeight - name.Height) / 2));
		}

		var bottom = ScheduleCanvasControl.HeaderHeight + viewModel.Rows.Count * Board.RowHeight;
		drawingContext.DrawLine(gridPen, new Point(0, bottom), new Point(ActualWidth, bottom));
		drawingContext.DrawLine(gridPen, new Point(ActualWidth - 0.5, 0), new Point(ActualWidth - 0.5, ActualHeight));
	}
}
