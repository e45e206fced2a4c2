/*
 * Draws the schedule board and turns mouse input into selection, drag and drop events for the
 * surrounding view. It reads Rows, Bars, the palette and the dependency preview sets from the
 * MainWindowViewModel in its DataContext. Changes to that view model, its collections or its
 * palette all go through RefreshBoard. RefreshBoard remeasures, redraws and raises ViewChanged so
 * the header controls follow. A drag runs from press to release: the press records _pressedBar,
 * moves past the system drag distance set _isDragging, and the release raises TaskDragCompleted
 * and then TaskDropped. The headers reuse the static helpers, the tick maths and GetDrawnRange, so
 * their ticks line up with the board's grid.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BasicScheduling.Application;
using BasicScheduling.Application.ViewModels;
using BasicScheduling.Domain;

namespace BasicScheduling.Desktop.Controls;

/// <summary>
/// Draws the board from the view model's Rows and Bars: a 32 pixel band under the timeline header,
/// then one row per resource. X is the minutes since VisibleStart times the zoom level's base pixels
/// per minute times HorizontalZoomScale, in content coordinates of the surrounding ScrollViewer.
/// </summary>
public sealed class ScheduleCanvasControl : FrameworkElement
{
	internal const double HeaderHeight = 32;
	private const double BottomPadding = 8;
	private const double BarInset = 4;
	/// <summary>
	/// Candidate tick spacings in ascending order, from five minutes up to one week (10080 = 7 ×
	/// 1440); GetTickStepMinutes relies on that order to return the smallest fitting step.
	/// </summary>
	private static readonly int[] TickStepsMinutes = [5, 15, 30, 60, 120, 180, 360, 720, 1440, 10080];
	private static readonly TimelinePalette DefaultPalette = new();
	/// <summary>
	/// Translucent white laid over the setup part of a bar, so the bar's own colour shows through
	/// lighter.
	/// </summary>
	private static readonly Brush SetupOverlayBrush = Freeze(new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)));
	private static readonly Brush BarTextBrush = Freeze(new SolidColorBrush(Color.FromRgb(31, 41, 51)));
	private static readonly Brush CapableRowBrush = Freeze(new SolidColorBrush(Color.FromArgb(40, 46, 139, 87)));
	private static readonly Pen UpstreamPen = Freeze(new Pen(Brushes.RoyalBlue, 3));
	private static readonly Pen DownstreamPen = Freeze(new Pen(Brushes.SeaGreen, 3));
	/// <summary>
	/// The board's own multi-selection, compared case-insensitively like every other task id test
	/// here; when empty, IsSelected falls back to the view model's BoardSelectedTaskId.
	/// </summary>
	private readonly HashSet<string> _selectedTaskIds = new(StringComparer.OrdinalIgnoreCase);
	private double _rowHeight = 44;
	private double _horizontalZoomScale = 1;
	private MainWindowViewModel? _viewModel;
	private TimelinePalette? _palette;
	/// <summary>
	/// Set by a press on a bar and cleared by ResetDrag; a non-null value is what lets OnMouseMove
	/// start a drag.
	/// </summary>
	private ScheduleBarModel? _pressedBar;
	/// <summary>
	/// Where the press happened, measured against the system minimum drag distances before a move
	/// counts as a drag.
	/// </summary>
	private Point _pressPoint;
	/// <summary>
	/// Becomes true only once the pointer has left the drag threshold, so a plain click never
	/// raises drag events.
	/// </summary>
	private bool _isDragging;
	/// <summary>
	/// The last content point given to UpdateDragPreview; OnRender places the translucent preview
	/// bar there.
	/// </summary>
	private Point? _dragPoint;

	public ScheduleCanvasControl()
	{
		AllowDrop = true;
		// Whatever object becomes the DataContext is attached; anything that is not a
		// MainWindowViewModel detaches the board and leaves it blank.
		DataContextChanged += (_, e) => AttachViewModel(e.NewValue as MainWindowViewModel);
	}

	/// <summary>
	/// Raised right before TaskSelected with the same task id, on each press that selects a bar.
	/// </summary>
	public event EventHandler<string>? BoardTaskSelected;

	public event EventHandler<string>? TaskSelected;

	public event EventHandler<string>? TaskContextMenuRequested;

	public event EventHandler<ScheduleTaskDropEventArgs>? TaskDropped;

	public event EventHandler<ScheduleTaskDragCompletedEventArgs>? TaskDragCompleted;

	/// <summary>
	/// Raised after a press on empty space has already cleared the board's selection.
	/// </summary>
	public event EventHandler? EmptyBoardClicked;

	/// <summary>
	/// Raised with true on every pointer move during a drag, and with false once the drag ends by
	/// release or by lost capture.
	/// </summary>
	public event EventHandler<ScheduleDragViewportEventArgs>? DragViewportChanged;

	/// <summary>
	/// Carries the path of the first dropped .xlsx file.
	/// </summary>
	public event EventHandler<string>? WorkbookDropped;

	/// <summary>
	/// Raised when rows, scale or colours change, so the headers redraw with the board.
	/// </summary>
	internal event EventHandler? ViewChanged;

	/// <summary>
	/// Any assignment remeasures and notifies the headers, since ContentSize height and every row
	/// position depend on it.
	/// </summary>
	public double RowHeight
	{
		get => _rowHeight;
		set
		{
			_rowHeight = value;
			RefreshBoard();
		}
	}

	public double HorizontalZoomScale
	{
		get => _horizontalZoomScale;
		set
		{
			_horizontalZoomScale = value;
			RefreshBoard();
		}
	}

	/// <summary>
	/// Without a view model the start and end are both default, so ContentSize is zero wide.
	/// </summary>
	public DateTimeOffset VisibleStart => _viewModel?.VisibleStart ?? default;

	public DateTimeOffset VisibleEnd => _viewModel?.VisibleEnd ?? default;

	public TimelineZoomLevel ZoomLevel => _viewModel?.ZoomLevel ?? TimelineZoomLevel.Daily;

	internal MainWindowViewModel? ViewModel => _viewModel;

	internal TimelinePalette Palette => _viewModel?.TimelinePalette ?? DefaultPalette;

	/// <summary>
	/// The same base pixels per minute as the view's zoom limits (ScheduleBoardView.GetMinimumHorizontalZoom).
	/// </summary>
	internal double PixelsPerMinute => HorizontalZoomScale * (ZoomLevel switch
	{
		TimelineZoomLevel.Hourly => 8.0,
		TimelineZoomLevel.Daily => 1.2,
		TimelineZoomLevel.Weekly => 0.2,
		_ => 1.2
	});

	/// <summary>
	/// Example: Daily zoom at scale 1 over seven days gives 10080 × 1.2 = 12096 pixels wide; ten
	/// rows of 44 give 32 + 440 + 8 = 480 high. A range with its end before its start is clamped to
	/// zero width.
	/// </summary>
	internal Size ContentSize => new(
		Math.Max(0, (VisibleEnd - VisibleStart).TotalMinutes) * PixelsPerMinute,
		HeaderHeight + RowCount * RowHeight + BottomPadding);

	private int RowCount => _viewModel?.Rows.Count ?? 0;

	/// <summary>
	/// An empty sequence without a view model, so the hit tests and drawing loops need no null
	/// checks.
	/// </summary>
	private IEnumerable<ScheduleBarModel> Bars => (IEnumerable<ScheduleBarModel>?)_viewModel?.Bars ?? [];

	/// <summary>
	/// The inverse of GetXForTime. At Daily zoom and scale 1, x = 120 maps to VisibleStart plus 100
	/// minutes, and that time maps back to 120.
	/// </summary>
	public DateTimeOffset GetTimeAtX(double x) => VisibleStart.AddMinutes(x / PixelsPerMinute);

	public double GetXForTime(DateTimeOffset time) => (time - VisibleStart).TotalMinutes * PixelsPerMinute;

	/// <summary>
	/// Returns the first bar with this id whose resource has a row; a bar whose resource is not in
	/// Rows is never found.
	/// </summary>
	public bool TryGetTaskRect(string taskId, out Rect rect)
	{
		var rows = GetRowIndexes();
		foreach (var bar in Bars)
		{
			if (string.Equals(bar.TaskId, taskId, StringComparison.OrdinalIgnoreCase) &&
			    rows.TryGetValue(bar.ResourceId, out var rowIndex))
			{
				rect = GetBarRect(bar, rowIndex);
				return true;
			}
		}

		rect = Rect.Empty;
		return false;
	}

	/// <summary>
	/// OnRender shows the preview only while a drag is active, so a point stored outside a drag is
	/// not drawn.
	/// </summary>
	public void UpdateDragPreview(Point contentPoint)
	{
		_dragPoint = contentPoint;
		InvalidateVisual();
	}

	/// <summary>
	/// Only the scrolled-in part, with one viewport to either side, is drawn; the view invalidates the
	/// board on every scroll.
	/// </summary>
	internal (double Left, double Right) GetDrawnRange()
	{
		// The board's full width caps the right edge of the range.
		var width = ContentSize.Width;
		DependencyObject? parent = this;
		while (parent is not null and not ScrollViewer)
		{
			parent = VisualTreeHelper.GetParent(parent);
		}

		// Example: offset 2000 and viewport 800 give the range 1200 to 3600, clipped to the
		// content width. Without a ScrollViewer ancestor, or before it has a viewport width, the
		// whole width is drawn.
		return parent is ScrollViewer { ViewportWidth: > 0 } viewer
			? (Math.Max(0, viewer.HorizontalOffset - viewer.ViewportWidth), Math.Min(width, viewer.HorizontalOffset + 2 * viewer.ViewportWidth))
			: (0, width);
	}

	/// <summary>
	/// The smallest tick step at least minimumPixels wide; past a week, whole weeks.
	/// </summary>
	internal int GetTickStepMinutes(double minimumPixels)
	{
		foreach (var step in TickStepsMinutes)
		{
			// Example at Daily zoom and scale 1 with 48 pixels: 5, 15 and 30 minutes give 6, 18
			// and 36 pixels, so 60 minutes (72 pixels) is chosen.
			if (step * PixelsPerMinute >= minimumPixels)
			{
				return step;
			}
		}

		// When even a week is too narrow, the step grows by whole weeks. At 0.005 pixels per
		// minute a week is 50.4 pixels, so 100 pixels needs ceiling(1.98) = 2 weeks, which is
		// 20160 minutes.
		return 10080 * (int)Math.Ceiling(minimumPixels / (10080 * PixelsPerMinute));
	}

	internal IEnumerable<(DateTimeOffset Time, double X)> GetTicks(int stepMinutes, double left, double right)
	{
		// Midnight of VisibleStart's date in its own offset. For week steps it backs up to Monday:
		// a Wednesday start gives (3 + 6) % 7 = 2 days back, and a Sunday start gives 6.
		var midnight = new DateTimeOffset(VisibleStart.Date, VisibleStart.Offset);
		// Ticks fall on whole steps from midnight, and week steps on Mondays.
		var time = stepMinutes >= 10080
			? midnight.AddDays(-(((int)VisibleStart.DayOfWeek + 6) % 7))
			: midnight;
		var first = GetTimeAtX(left);
		if (first > time)
		{
			// Jumps whole steps to the last tick at or before the left edge, so the first tick can
			// sit just left of the drawn range. Example: a 60 minute step from midnight with the
			// left edge at 09:40 gives floor(580 / 60) = 9, so the first tick is 09:00.
			time = time.AddMinutes(Math.Floor((first - time).TotalMinutes / stepMinutes) * stepMinutes);
		}

		// A tick exactly at the right edge is still yielded; the loop stops at the first tick past
		// it.
		for (; GetXForTime(time) <= right; time = time.AddMinutes(stepMinutes))
		{
			yield return (time, GetXForTime(time));
		}
	}

	internal static Brush ToBrush(string? color, Brush fallback)
	{
		try
		{
			// Colour names and hex strings go through ColorConverter. A blank value, or one that
			// fails to parse with a FormatException, yields the fallback. Each call makes a new
			// frozen brush.
			return string.IsNullOrWhiteSpace(color)
				? fallback
				: Freeze(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)));
		}
		catch (FormatException)
		{
			return fallback;
		}
	}

	internal static FormattedText CreateText(Visual visual, string text, double size, Brush brush, double maxWidth)
	{
		// The text is one line, cut with an ellipsis at maxWidth. Math.Max keeps that width
		// positive when the space left after margins is zero or negative.
		return new FormattedText(
			text,
			CultureInfo.CurrentUICulture,
			FlowDirection.LeftToRight,
			new Typeface("Segoe UI"),
			size,
			brush,
			VisualTreeHelper.GetDpi(visual).PixelsPerDip)
		{
			MaxTextWidth = Math.Max(1, maxWidth),
			MaxLineCount = 1,
			Trimming = TextTrimming.CharacterEllipsis
		};
	}

	/// <summary>
	/// The board asks for its full content size, so the surrounding ScrollViewer scrolls over all
	/// of it.
	/// </summary>
	protected override Size MeasureOverride(Size availableSize) => ContentSize;

	protected override void OnRender(DrawingContext drawingContext)
	{
		drawingContext.DrawRectangle(TryFindResource("SurfaceBrush") as Brush ?? Brushes.White, null, new Rect(RenderSize));
		if (_viewModel is null)
		{
			return;
		}

		// Drawing is limited to this range on every pass below, except that bars are tested
		// against it and the weekend ticks can start just left of it.
		var (left, right) = GetDrawnRange();
		var bodyBottom = HeaderHeight + RowCount * RowHeight;
		var palette = Palette;
		var nonWorkingBrush = ToBrush(palette.NonWorkingTimeColor, Brushes.WhiteSmoke);
		// Daily ticks fall on midnights, so each Saturday or Sunday tick shades one full day of
		// rows.
		foreach (var (day, x) in GetTicks(1440, left, right))
		{
			if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
			{
				drawingContext.DrawRectangle(nonWorkingBrush, null, new Rect(x, HeaderHeight, 1440 * PixelsPerMinute, RowCount * RowHeight));
			}
		}

		var gridPen = Freeze(new Pen(ToBrush(palette.GridLineColor, Brushes.LightGray), 1));
		// Vertical grid lines are spaced at least 48 pixels apart at the current scale.
		foreach (var (_, x) in GetTicks(GetTickStepMinutes(48), left, right))
		{
			drawingContext.DrawLine(gridPen, new Point(x, HeaderHeight), new Point(x, bodyBottom));
		}

		// The <= bound draws RowCount + 1 lines, so the last row is closed at the bottom.
		for (var index = 0; index <= RowCount; index++)
		{
			var y = HeaderHeight + index * RowHeight;
			drawingContext.DrawLine(gridPen, new Point(left, y), new Point(right, y));
		}

		var selectedPen = Freeze(new Pen(ToBrush(palette.SelectedBarColor, Brushes.Gold), 3));
		var latePen = Freeze(new Pen(ToBrush(palette.LateBarColor, Brushes.IndianRed), 2));
		var scheduledBrush = ToBrush(palette.ScheduledBarColor, Brushes.SteelBlue);
		// Built once per render and shared by the tint, bar and preview steps.
		var rows = GetRowIndexes();
		// The dependency preview tints the rows that can run the previewed task and outlines the
		// bars before it in blue and after it in green.
		foreach (var (_, rowIndex) in rows.Where(row => _viewModel.DependencyPreviewCapableResourceIds.Contains(row.Key)))
		{
			drawingContext.DrawRectangle(CapableRowBrush, null, new Rect(left, HeaderHeight + rowIndex * RowHeight, right - left, RowHeight));
		}

		// Bars whose resource has no row, or which lie wholly outside the drawn range, are
		// skipped.
		foreach (var bar in Bars)
		{
			if (!rows.TryGetValue(bar.ResourceId, out var rowIndex))
			{
				continue;
			}

			var rect = GetBarRect(bar, rowIndex);
			if (rect.Right < left || rect.Left > right)
			{
				continue;
			}

			// Only one outline is drawn, in this order: selection, then upstream, then downstream,
			// then late.
			var outline = IsSelected(bar.TaskId) ? selectedPen
				: _viewModel.DependencyPreviewUpstreamTaskIds.Contains(bar.TaskId) ? UpstreamPen
				: _viewModel.DependencyPreviewDownstreamTaskIds.Contains(bar.TaskId) ? DownstreamPen
				: bar.IsLate ? latePen : null;
			drawingContext.DrawRoundedRectangle(ToBrush(bar.Color, scheduledBrush), outline, rect, 3, 3);
			// The setup in front of RunStart is shown lighter than the run itself.
			var setupWidth = Math.Min(rect.Width, GetXForTime(bar.RunStart) - rect.Left);
			// The setup width is capped at the bar's width. When RunStart is at or before the
			// bar's start, the width is zero or negative and no overlay is drawn.
			if (setupWidth > 0)
			{
				drawingContext.DrawRectangle(SetupOverlayBrush, null, new Rect(rect.Left, rect.Top, setupWidth, rect.Height));
			}

			// Bars of 16 pixels or less get no label, since 8 pixels go to margins.
			if (rect.Width > 16)
			{
				var text = CreateText(this, bar.Label, 12, BarTextBrush, rect.Width - 8);
				drawingContext.DrawText(text, new Point(rect.Left + 4, rect.Top + (rect.Height - text.Height) / 2));
			}
		}

		// The preview keeps the dragged bar's length and sits at the pointer's x, clamped at 0, in
		// the row under the pointer. Over the header or below the last row, no preview is drawn.
		if (_isDragging && _pressedBar is { } dragged && _dragPoint is { } point && GetRowIndexAt(point.Y) is { } previewRow)
		{
			var previewRect = new Rect(
				Math.Max(0, point.X),
				HeaderHeight + previewRow * RowHeight + BarInset,
				Math.Max(3, (dragged.End - dragged.Start).TotalMinutes * PixelsPerMinute),
				Math.Max(4, RowHeight - 2 * BarInset));
			drawingContext.PushOpacity(0.55);
			drawingContext.DrawRoundedRectangle(ToBrush(dragged.Color, scheduledBrush), selectedPen, previewRect, 3, 3);
			drawingContext.Pop();
		}
	}

	/// <summary>
	/// A click on a bar selects it on the board and in the inspector; Ctrl+click adds bars to the
	/// selection, or removes one, so several can be dragged at once.
	/// </summary>
	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		// Taking focus and handling the event happen even when the click lands on empty board.
		Focus();
		e.Handled = true;
		var point = e.GetPosition(this);
		var bar = GetBarAt(point);
		if (bar is null)
		{
			_selectedTaskIds.Clear();
			InvalidateVisual();
			EmptyBoardClicked?.Invoke(this, EventArgs.Empty);
			return;
		}

		var controlDown = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
		// Seeds the set with the single selection made elsewhere, so a Ctrl+click on another bar
		// extends that selection instead of starting a new one.
		if (_selectedTaskIds.Count == 0 && !string.IsNullOrWhiteSpace(_viewModel?.BoardSelectedTaskId))
		{
			_selectedTaskIds.Add(_viewModel.BoardSelectedTaskId);
		}

		// A Ctrl+click on a bar that is already selected only removes it: no capture, no drag and
		// no selection events.
		if (controlDown && _selectedTaskIds.Remove(bar.TaskId))
		{
			InvalidateVisual();
			return;
		}

		// A press on a bar of the selection keeps it, so the whole selection can be dragged.
		if (!controlDown && !_selectedTaskIds.Contains(bar.TaskId))
		{
			_selectedTaskIds.Clear();
		}

		_selectedTaskIds.Add(bar.TaskId);
		_pressedBar = bar;
		_pressPoint = point;
		// Capture keeps the move and release events coming to the board when the pointer leaves it
		// during a drag.
		CaptureMouse();
		InvalidateVisual();
		BoardTaskSelected?.Invoke(this, bar.TaskId);
		TaskSelected?.Invoke(this, bar.TaskId);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (_pressedBar is null || e.LeftButton != MouseButtonState.Pressed)
		{
			return;
		}

		var point = e.GetPosition(this);
		// Both axes must stay under the system drag distance for the press to remain a click; once
		// a drag starts, every move counts.
		if (!_isDragging &&
		    Math.Abs(point.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
		    Math.Abs(point.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
		{
			return;
		}

		_isDragging = true;
		UpdateDragPreview(point);
		// Raised on every move, with the full set of ids being dragged.
		DragViewportChanged?.Invoke(this, new ScheduleDragViewportEventArgs(true, point, _pressedBar.TaskId, GetDraggedTaskIds()));
	}

	/// <summary>
	/// TaskDragCompleted comes first, while the view's unschedule zones are still shown; only when no
	/// handler marks it Handled does TaskDropped follow, after the drag has ended.
	/// </summary>
	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		// The press state is read before ResetDrag clears it.
		var bar = _pressedBar;
		var wasDragging = _isDragging;
		var taskIds = GetDraggedTaskIds();
		var point = e.GetPosition(this);
		// ResetDrag runs before ReleaseMouseCapture, so the lost capture handler finds no drag in
		// progress and raises no second DragViewportChanged.
		ResetDrag();
		ReleaseMouseCapture();
		if (bar is null)
		{
			return;
		}

		if (!wasDragging)
		{
			// A plain click without a drag leaves only the clicked bar selected.
			if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{
				_selectedTaskIds.Clear();
				_selectedTaskIds.Add(bar.TaskId);
			}

			return;
		}

		e.Handled = true;
		var completed = new ScheduleTaskDragCompletedEventArgs(bar.TaskId, taskIds, point);
		TaskDragCompleted?.Invoke(this, completed);
		DragViewportChanged?.Invoke(this, new ScheduleDragViewportEventArgs(false, point, bar.TaskId, taskIds));
		// Without a handler's Handled flag, the drop still needs the pointer over a row; a release
		// over the header or below the last row drops nothing.
		if (!completed.Handled && GetRowIndexAt(point.Y) is { } rowIndex)
		{
			// The list of ids goes only with a multi-bar drag; a single bar gets null. The time
			// comes from the pointer's x, clamped at 0, with no snapping.
			TaskDropped?.Invoke(this, new ScheduleTaskDropEventArgs(
				bar.TaskId,
				_viewModel!.Rows[rowIndex].ResourceId,
				GetTimeAtX(Math.Max(0, point.X)),
				taskIds.Count > 1 ? taskIds : null));
		}
	}

	protected override void OnLostMouseCapture(MouseEventArgs e)
	{
		base.OnLostMouseCapture(e);
		// Capture lost during a drag (another window, Alt+Tab) ends the drag without a drop.
		if (_isDragging && _pressedBar is { } bar)
		{
			// Falls back to the press point when no move has stored a drag point.
			DragViewportChanged?.Invoke(this, new ScheduleDragViewportEventArgs(false, _dragPoint ?? _pressPoint, bar.TaskId, GetDraggedTaskIds()));
		}

		ResetDrag();
	}

	/// <summary>
	/// Right-click raises the request only over a bar, taking the topmost bar as GetBarAt does.
	/// </summary>
	protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseRightButtonUp(e);
		if (GetBarAt(e.GetPosition(this)) is { } bar)
		{
			TaskContextMenuRequested?.Invoke(this, bar.TaskId);
		}
	}

	protected override void OnContextMenuOpening(ContextMenuEventArgs e)
	{
		// The menu opens only through TaskContextMenuRequested, for a bar the view model accepts.
		e.Handled = true;
		base.OnContextMenuOpening(e);
	}

	/// <summary>
	/// Offers Copy only when the dragged data holds an .xlsx file, so other drops are refused while
	/// the pointer is still moving.
	/// </summary>
	protected override void OnDragOver(DragEventArgs e)
	{
		base.OnDragOver(e);
		e.Effects = GetWorkbookPath(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
		e.Handled = true;
	}

	protected override void OnDrop(DragEventArgs e)
	{
		base.OnDrop(e);
		if (GetWorkbookPath(e) is { } path)
		{
			e.Handled = true;
			WorkbookDropped?.Invoke(this, path);
		}
	}

	/// <summary>
	/// Picks the first dropped file with an .xlsx extension, compared case-insensitively; returns
	/// null when the data holds no file list.
	/// </summary>
	private static string? GetWorkbookPath(DragEventArgs e)
	{
		return (e.Data.GetData(DataFormats.FileDrop) as string[])?
			.FirstOrDefault(path => string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// The old view model is unhooked first, so it no longer redraws a board it is not shown on.
	/// </summary>
	private void AttachViewModel(MainWindowViewModel? viewModel)
	{
		if (_viewModel is not null)
		{
			_viewModel.PropertyChanged -= ViewModel_PropertyChanged;
			_viewModel.Rows.CollectionChanged -= Collection_Changed;
			_viewModel.Bars.CollectionChanged -= Collection_Changed;
		}

		_viewModel = viewModel;
		if (_viewModel is not null)
		{
			_viewModel.PropertyChanged += ViewModel_PropertyChanged;
			_viewModel.Rows.CollectionChanged += Collection_Changed;
			_viewModel.Bars.CollectionChanged += Collection_Changed;
		}

		AttachPalette();
		RefreshBoard();
	}

	/// <summary>
	/// Subscribed separately because colour edits come from the palette object, not from the view
	/// model; it is re-attached whenever the view model reports a new palette.
	/// </summary>
	private void AttachPalette()
	{
		if (_palette is not null)
		{
			_palette.PropertyChanged -= Palette_PropertyChanged;
		}

		_palette = _viewModel?.TimelinePalette;
		if (_palette is not null)
		{
			_palette.PropertyChanged += Palette_PropertyChanged;
		}
	}

	private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(MainWindowViewModel.TimelinePalette))
		{
			AttachPalette();
		}
		else if (e.PropertyName == nameof(MainWindowViewModel.BoardSelectedTaskId) &&
		         !_selectedTaskIds.Contains(_viewModel?.BoardSelectedTaskId ?? string.Empty))
		{
			// A selection made elsewhere replaces the board's multi-selection.
			_selectedTaskIds.Clear();
		}

		// Theme and selection changes arrive here too, so every change redraws; WPF renders once per frame.
		RefreshBoard();
	}

	private void Palette_PropertyChanged(object? sender, PropertyChangedEventArgs e) => RefreshBoard();

	private void Collection_Changed(object? sender, NotifyCollectionChangedEventArgs e) => RefreshBoard();

	/// <summary>
	/// Remeasures because ContentSize depends on rows, range and scale. It redraws and then raises
	/// ViewChanged so both headers follow.
	/// </summary>
	private void RefreshBoard()
	{
		InvalidateMeasure();
		InvalidateVisual();
		ViewChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Clears only the drag state; the selection set is kept.
	/// </summary>
	private void ResetDrag()
	{
		_pressedBar = null;
		_isDragging = false;
		_dragPoint = null;
		InvalidateVisual();
	}

	/// <summary>
	/// The whole selection is dragged only when the pressed bar belongs to a selection of more than
	/// one. Example: with A and B selected, pressing A drags both, while pressing an unselected C
	/// drags only C.
	/// </summary>
	private IReadOnlyList<string> GetDraggedTaskIds()
	{
		if (_pressedBar is null)
		{
			return [];
		}

		return _selectedTaskIds.Count > 1 && _selectedTaskIds.Contains(_pressedBar.TaskId)
			? _selectedTaskIds.ToList()
			: [_pressedBar.TaskId];
	}

	/// <summary>
	/// With the board set empty, the view model's single selection decides which bar is
	/// highlighted.
	/// </summary>
	private bool IsSelected(string taskId)
	{
		return _selectedTaskIds.Count > 0
			? _selectedTaskIds.Contains(taskId)
			: string.Equals(_viewModel?.BoardSelectedTaskId, taskId, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// TryAdd keeps the first row for a resource id that appears twice, so every bar on that
	/// resource lands in that row.
	/// </summary>
	private Dictionary<string, int> GetRowIndexes()
	{
		var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		for (var index = 0; index < RowCount; index++)
		{
			indexes.TryAdd(_viewModel!.Rows[index].ResourceId, index);
		}

		return indexes;
	}

	private int? GetRowIndexAt(double y)
	{
		// Example with a row height of 44: y = 100 gives floor(68 / 44) = 1. Any y above the 32
		// pixel band is negative and yields null.
		var index = (int)Math.Floor((y - HeaderHeight) / RowHeight);
		return index >= 0 && index < RowCount ? index : null;
	}

	/// <summary>
	/// A bar is at least 3 pixels wide and 4 pixels high, inset 4 pixels from its row's top and
	/// bottom, so a 44 pixel row gives a 36 pixel bar.
	/// </summary>
	private Rect GetBarRect(ScheduleBarModel bar, int rowIndex)
	{
		var left = GetXForTime(bar.Start);
		return new Rect(
			left,
			HeaderHeight + rowIndex * RowHeight + BarInset,
			Math.Max(3, GetXForTime(bar.End) - left),
			Math.Max(4, RowHeight - 2 * BarInset));
	}

	private ScheduleBarModel? GetBarAt(Point point)
	{
		// The last bar drawn is on top, so it is hit first.
		var rows = GetRowIndexes();
		return Bars.LastOrDefault(bar => rows.TryGetValue(bar.ResourceId, out var rowIndex) && GetBarRect(bar, rowIndex).Contains(point));
	}

	/// <summary>
	/// A frozen freezable is read-only and can be shared across renders, which is why the static
	/// brushes and pens go through here.
	/// </summary>
	private static T Freeze<T>(T freezable) where T : Freezable
	{
		freezable.Freeze();
		return freezable;
	}
}
