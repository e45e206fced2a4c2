/*
 * Code-behind for the schedule board control. It relays the canvas's selection, context-menu, drop
 * and drag events to the view model, or re-raises them as events of this view. It also handles
 * zoom, scroll and drag behaviour around one main scroll viewer, whose offsets are copied to a
 * timeline header and a resource header. Horizontal wheel messages arrive through a Win32 window
 * hook that is attached on Loaded and removed on Unloaded. Each zoom records the time or row
 * fraction under a fixed viewport point, changes the scale, forces layout and scrolls that point
 * back into place. While a task is dragged, a 16 ms timer scrolls near the viewport edges, and
 * drop zones and a ghost card follow the pointer; two flags keep the opening-view fits from
 * overriding zoom the user has set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using BasicScheduling.Application.ViewModels;
using BasicScheduling.Desktop.Controls;
using BasicScheduling.Domain;

namespace BasicScheduling.Desktop.Views;

public partial class ScheduleBoardView : UserControl
{
    /// <summary>
    /// Win32 message numbers that WndProc treats as horizontal wheel input; they reach this view
    /// only through the window hook.
    /// </summary>
    private const int WmMouseHWheel = 0x020E;
    private const int WmPointerHWheel = 0x024F;
    /// <summary>
    /// Pixels scrolled per standard 120-unit wheel notch, so a delta of 240 scrolls 144 px.
    /// </summary>
    private const double HorizontalWheelPixelsPerNotch = 72.0;
    /// <summary>
    /// Zoom factors applied per notch; zooming out divides by the same factor, so one step in
    /// followed by one step out returns to the starting scale unless a clamp intervened.
    /// </summary>
    private const double HorizontalZoomFactor = 1.15;
    private const double VerticalZoomFactor = 1.12;
    /// <summary>
    /// Bounds for HorizontalZoomScale. The lower bound is normally raised by
    /// GetMinimumHorizontalZoom, and this floor is used only when no range fit applies.
    /// </summary>
    private const double AbsoluteMinHorizontalZoom = 0.001;
    private const double MaxHorizontalZoom = 60;
    /// <summary>
    /// Row-height bounds for user vertical zoom; the opening fit uses the narrower 52–112 range
    /// below.
    /// </summary>
    private const double MinRowHeight = 28;
    private const double MaxRowHeight = 192;
    private const double OpeningHorizontalZoomScale = 0.16;
    private const double OpeningMinRowHeight = 52;
    private const double OpeningMaxRowHeight = 112;
    /// <summary>
    /// Drag auto-scroll starts within 48 px of a viewport edge and ramps linearly to 28 px per tick
    /// at the edge itself.
    /// </summary>
    private const double DragAutoScrollEdgeThreshold = 48;
    private const double DragAutoScrollMaxStep = 28;
    /// <summary>
    /// Drops that compare equal and arrive within this window of the last forwarded drop are
    /// swallowed.
    /// </summary>
    private static readonly TimeSpan DuplicateDropWindow = TimeSpan.FromMilliseconds(500);
    private readonly DispatcherTimer _dragAutoScrollTimer;
    /// <summary>
    /// Collection currently subscribed, kept so its handler can be removed when the DataContext
    /// changes or the view unloads.
    /// </summary>
    private INotifyCollectionChanged? _rowsCollection;
    /// <summary>
    /// Drag pointer position in viewport coordinates (content point minus scroll offsets); null
    /// when no drag is active, which also stops the auto-scroll timer.
    /// </summary>
    private Point? _dragViewportPoint;
    /// <summary>
    /// Task shown on the ghost card; the count of _dragOverlayTaskIds decides between a single-task
    /// and a multi-selection title.
    /// </summary>
    private string? _dragOverlayTaskId;
    private IReadOnlyList<string> _dragOverlayTaskIds = Array.Empty<string>();
    /// <summary>
    /// Set while the vertical offset is pushed to the resource header; a ScrollChanged call made
    /// while it is set skips that sync.
    /// </summary>
    private bool _syncingResourceHeaderScroll;
    /// <summary>
    /// Set by wheel or button zoom. These flags stop the opening view and row-collection changes
    /// from overwriting the user's zoom, and ResetBoardZoom clears them.
    /// </summary>
    private bool _hasUserAdjustedTimelineZoom;
    private bool _hasUserAdjustedRowHeight;
    /// <summary>
    /// Last hover states of the two unschedule zones, kept so tags and the ghost are refreshed only
    /// when a state actually flips.
    /// </summary>
    private bool _isOverUnscheduleTaskZone;
    private bool _isOverUnschedulePackageZone;
    private ScheduleTaskDropEventArgs? _lastForwardedDrop;
    private DateTime _lastForwardedDropUtc;
    /// <summary>
    /// HwndSource that WndProc is hooked into; non-null means the hook is attached.
    /// </summary>
    private HwndSource? _messageSource;

    public ScheduleBoardView()
    {
        InitializeComponent();
        // Canvas events either go straight to the view model or are re-raised as this view's
        // events with this view as sender.
        ScheduleCanvas.BoardTaskSelected += (_, taskId) => ViewModel?.SelectBoardTask(taskId);
        ScheduleCanvas.TaskSelected += (_, taskId) => ViewModel?.SelectTask(taskId);
        ScheduleCanvas.TaskContextMenuRequested += ScheduleCanvas_TaskContextMenuRequested;
        ScheduleCanvas.TaskDropped += ScheduleCanvas_TaskDropped;
        ScheduleCanvas.TaskDragCompleted += ScheduleCanvas_TaskDragCompleted;
        ScheduleCanvas.EmptyBoardClicked += (_, _) => EmptyBoardClicked?.Invoke(this, EventArgs.Empty);
        ScheduleCanvas.DragViewportChanged += ScheduleCanvas_DragViewportChanged;
        ScheduleCanvas.WorkbookDropped += (_, path) => WorkbookDropped?.Invoke(this, path);

        // Input priority keeps ticks responsive during a drag; 16 ms gives roughly 60 scroll steps
        // per second. The timer runs only while a drag is active.
        _dragAutoScrollTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _dragAutoScrollTimer.Tick += DragAutoScrollTimer_Tick;

        // Loaded and Unloaded can fire more than once, so the attach and detach steps are written
        // to be repeatable.
        Loaded += ScheduleBoardView_Loaded;
        DataContextChanged += ScheduleBoardView_DataContextChanged;
        Unloaded += ScheduleBoardView_Unloaded;
    }

    public event System.EventHandler<ScheduleTaskDropEventArgs>? TaskDropped;

    public event EventHandler? EmptyBoardClicked;

    public event EventHandler? ImportAllCsvsRequested;

    public event EventHandler? ImportResourcesRequested;

    public event EventHandler? ImportResourceCalendarsRequested;

    public event EventHandler? ImportResourceCalendarExceptionsRequested;

    public event EventHandler? ImportWorkPackagesRequested;

    public event EventHandler? ImportTasksRequested;

    public event EventHandler? ImportTaskProgressRequested;

    public event EventHandler<string>? WorkbookDropped;

    /// <summary>
    /// Null when the DataContext is not a MainWindowViewModel; callers use null-conditional access
    /// and do nothing then.
    /// </summary>
    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    private void ScheduleBoardView_Loaded(object sender, RoutedEventArgs e)
    {
        // AttachHorizontalWheelHook returns early if a hook already exists, so a repeated Loaded
        // does not add WndProc twice.
        AttachHorizontalWheelHook();
        SubscribeRows(ViewModel?.Rows);
        // Deferred to ContextIdle so that layout has produced a real ViewportHeight before
        // FitRowsToOpeningViewport divides it among the rows.
        _ = Dispatcher.BeginInvoke(new Action(ApplyOpeningBoardView), DispatcherPriority.ContextIdle);
    }

    private void ScheduleBoardView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing from the rows collection and removing the window hook lets the view be
        // released after it leaves the tree. Loaded attaches both again, and DataContextChanged
        // moves the rows subscription.
        SubscribeRows(null);
        if (_messageSource is not null)
        {
            _messageSource.RemoveHook(WndProc);
            _messageSource = null;
        }
    }

    private void AttachHorizontalWheelHook()
    {
        if (_messageSource is not null)
        {
            return;
        }

        // Prefers the hosting window's handle and falls back to the visual's own presentation
        // source. If neither yields an HwndSource, no hook is added and horizontal wheel input is
        // simply not handled here.
        var window = Window.GetWindow(this);
        _messageSource = window is null
            ? PresentationSource.FromVisual(this) as HwndSource
            : HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        _messageSource?.AddHook(WndProc);
    }

    /// <summary>
    /// Sets handled only when the wheel was consumed, which keeps WPF and the default window
    /// procedure from processing the same message; all other messages pass through untouched.
    /// </summary>
    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if ((message == WmMouseHWheel || message == WmPointerHWheel) &&
            TryHandleHorizontalWheel(wParam, lParam))
        {
            handled = true;
        }

        return IntPtr.Zero;
    }

    private bool TryHandleHorizontalWheel(nint wParam, nint lParam)
    {
        // Leaves the message unhandled when the pointer is off the canvas or Ctrl or Alt is held,
        // so the message keeps its normal processing.
        if (!IsScreenPointOverScheduleCanvas(lParam) ||
            IsAnyKeyDown(Key.LeftCtrl, Key.RightCtrl) ||
            IsAnyKeyDown(Key.LeftAlt, Key.RightAlt))
        {
            return false;
        }

        var delta = GetWheelDelta(wParam);
        if (delta == 0)
        {
            return false;
        }

        EnsureScheduleCanvasKeyboardFocus();

        // One notch (delta 120) moves 72 px right and a negative delta moves left. The result is
        // clamped to the scrollable range, so at the end of the extent the offset stays put.
        var nextOffset = Math.Clamp(
            ScheduleScrollViewer.HorizontalOffset + delta / 120.0 * HorizontalWheelPixelsPerNotch,
            0,
            Math.Max(0, ScheduleScrollViewer.ExtentWidth - ScheduleScrollViewer.ViewportWidth));
        ScheduleScrollViewer.ScrollToHorizontalOffset(nextOffset);
        return true;
    }

    private bool IsScreenPointOverScheduleCanvas(nint lParam)
    {
        try
        {
            // lParam packs screen coordinates, x in the low word and y in the high word; the short
            // casts keep them signed, so negative coordinates on monitors left of or above the
            // primary screen stay correct.
            var packed = lParam.ToInt64();
            var screenPoint = new Point(
                unchecked((short)(packed & 0xffff)),
                unchecked((short)((packed >> 16) & 0xffff)));
            // PointFromScreen throws InvalidOperationException when the canvas is not connected to
            // a presentation source; the catch then falls back to WPF's own mouse position.
            var point = ScheduleCanvas.PointFromScreen(screenPoint);
            return point.X >= 0 &&
                   point.Y >= 0 &&
                   point.X <= ScheduleCanvas.ActualWidth &&
                   point.Y <= ScheduleCanvas.ActualHeight;
        }
        catch (InvalidOperationException)
        {
            return IsPointerOverScheduleCanvas();
        }
    }

    private static int GetWheelDelta(nint wParam)
    {
        // The high word of wParam is the signed wheel delta, normally a multiple of 120 per notch.
        return unchecked((short)((wParam.ToInt64() >> 16) & 0xffff));
    }

    private void ScheduleCanvas_TaskContextMenuRequested(object? sender, string taskId)
    {
        // The menu opens at the mouse only when the view model accepts the task; otherwise it
        // stays closed.
        if (ViewModel is null || !ViewModel.PrepareTaskContextMenu(taskId))
        {
            return;
        }

        TaskContextMenu.PlacementTarget = ScheduleCanvas;
        TaskContextMenu.Placement = PlacementMode.MousePoint;
        TaskContextMenu.IsOpen = true;
    }

    private void ScheduleCanvas_TaskDropped(object? sender, ScheduleTaskDropEventArgs e)
    {
        var now = DateTime.UtcNow;
        // Equality is whatever ScheduleTaskDropEventArgs.Equals defines; a repeat outside 500 ms
        // is forwarded again and resets the timestamp.
        if (_lastForwardedDrop is not null &&
            e.Equals(_lastForwardedDrop) &&
            now - _lastForwardedDropUtc <= DuplicateDropWindow)
        {
            return;
        }

        _lastForwardedDrop = e;
        _lastForwardedDropUtc = now;
        TaskDropped?.Invoke(this, e);
    }

    private void ScheduleCanvas_TaskDragCompleted(object? sender, ScheduleTaskDragCompletedEventArgs e)
    {
        // Only acts while the unschedule overlay is showing. The package zone is tested first, so
        // a pointer over both zones unschedules the work package rather than the tasks.
        if (ViewModel is null || UnscheduleDropOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        if (IsPointerOverElement(UnschedulePackageDropZone))
        {
            // Package zone passes only the dragged task's id, while the task zone passes every
            // dragged id. Handled is set so the raising code can tell that the drop was taken
            // here.
            ViewModel.HandleUnscheduleWorkPackageForTask(e.TaskId);
            e.Handled = true;
            ResetUnscheduleDropZoneHover();
            return;
        }

        if (IsPointerOverElement(UnscheduleTaskDropZone))
        {
            ViewModel.HandleUnscheduleTasks(e.TaskIds);
            e.Handled = true;
            ResetUnscheduleDropZoneHover();
        }
    }

    private static bool IsPointerOverElement(FrameworkElement element)
    {
        var point = Mouse.GetPosition(element);
        // Bounds are inclusive and measured in the element's own coordinates, so an element with
        // zero size matches only the exact point at its origin.
        return point.X >= 0 &&
               point.Y >= 0 &&
               point.X <= element.ActualWidth &&
               point.Y <= element.ActualHeight;
    }

    public void ZoomTimelineIn(bool largeStep = false)
    {
        // 120 is one notch. A large step of 360 counts as three notches, a factor of 1.15³ ≈ 1.52.
        ZoomHorizontallyAtViewportCenter(largeStep ? 360 : 120);
    }

    public void ZoomTimelineOut(bool largeStep = false)
    {
        ZoomHorizontallyAtViewportCenter(largeStep ? -360 : -120);
    }

    public void ZoomRowsIn()
    {
        ZoomVerticallyAtViewportCenter(120);
    }

    public void ZoomRowsOut()
    {
        ZoomVerticallyAtViewportCenter(-120);
    }

    /// <summary>
    /// Records the time and row fraction under the viewport centre, restores the opening scale and
    /// row height, then scrolls them back to the centre. Clearing both flags lets later row changes
    /// refit automatically again.
    /// </summary>
    public void ResetBoardZoom()
    {
        var viewportCenter = GetScheduleViewportCenter();
        var anchorContent = new Point(
            ScheduleScrollViewer.HorizontalOffset + viewportCenter.X,
            ScheduleScrollViewer.VerticalOffset + viewportCenter.Y);
        var anchorTime = ScheduleCanvas.GetTimeAtX(anchorContent.X);
        var previousRowHeight = ScheduleCanvas.RowHeight;
        // Distance into the body below the header; it clamps to 0 when the centre lies inside the
        // header.
        var previousBodyY = Math.Max(0, ScheduleScrollViewer.VerticalOffset + viewportCenter.Y - ScheduleCanvasControl.HeaderHeight);

        ScheduleCanvas.HorizontalZoomScale = OpeningHorizontalZoomScale;
        FitRowsToOpeningViewport();

        // Forced layout so GetXForTime and the extents reflect the new scale and row height before
        // the offsets are computed.
        ScheduleScrollViewer.UpdateLayout();
        ScheduleCanvas.UpdateLayout();
        TimelineHeaderScrollViewer.UpdateLayout();
        TimelineHeaderCanvas.UpdateLayout();

        var updatedAnchorX = ScheduleCanvas.GetXForTime(anchorTime);
        // Keeps the same fraction of rows: a body Y of 300 at 60 px rows is 5 rows down, and at 80
        // px rows it becomes 400 plus the header height.
        var updatedAnchorY = ScheduleCanvasControl.HeaderHeight + previousBodyY / Math.Max(1, previousRowHeight) * ScheduleCanvas.RowHeight;
        ScheduleScrollViewer.ScrollToHorizontalOffset(Math.Clamp(
            updatedAnchorX - viewportCenter.X,
            0,
            Math.Max(0, ScheduleScrollViewer.ExtentWidth - ScheduleScrollViewer.ViewportWidth)));
        ScheduleScrollViewer.ScrollToVerticalOffset(Math.Clamp(
            updatedAnchorY - viewportCenter.Y,
            0,
            Math.Max(0, ScheduleScrollViewer.ExtentHeight - ScheduleScrollViewer.ViewportHeight)));
        _hasUserAdjustedTimelineZoom = false;
        _hasUserAdjustedRowHeight = false;
        EnsureScheduleCanvasKeyboardFocus();
    }

    public void FocusSelectedTaskInTimeline()
    {
        // Only scheduled tasks can be focused; for anything else nothing happens.
        if (ViewModel?.SelectedTask is not { IsScheduled: true } task)
        {
            return;
        }

        FocusTaskInTimeline(task.TaskId);
    }

    public void FocusTaskInTimeline(string taskId)
    {
        // Layout is updated first so TryGetTaskRect reflects the current zoom. If the task has no
        // rectangle, nothing scrolls.
        ScheduleCanvas.UpdateLayout();
        if (!ScheduleCanvas.TryGetTaskRect(taskId, out var rect))
        {
            return;
        }

        // Margins are 25% of the width (at least 80 px) and 20% of the height (at least 40 px).
        // Each axis scrolls only if the task's rectangle enters that margin, and the rectangle is
        // compared directly with scroll offsets.
        var targetHorizontal = Math.Max(80, ScheduleScrollViewer.ViewportWidth * 0.25);
        var targetVertical = Math.Max(40, ScheduleScrollViewer.ViewportHeight * 0.2);

        var nextHorizontal = ScheduleScrollViewer.HorizontalOffset;
        var nextVertical = ScheduleScrollViewer.VerticalOffset;

        if (rect.Left < ScheduleScrollViewer.HorizontalOffset + targetHorizontal)
        {
            // Example: with a 1000 px viewport the margin is 250; a rect at Left 100 while the
            // offset is 0 gives max(0, −150) = 0.
            nextHorizontal = Math.Max(0, rect.Left - targetHorizontal);
        }
        else if (rect.Right > ScheduleScrollViewer.HorizontalOffset + ScheduleScrollViewer.ViewportWidth - targetHorizontal)
        {
            // Example: with offset 0, margin 250 and rect.Right 2000, the offset becomes 2000 −
            // 1000 + 250 = 1250, leaving the right edge 250 px inside the view.
            nextHorizontal = Math.Max(0, rect.Right - ScheduleScrollViewer.ViewportWidth + targetHorizontal);
        }

        if (rect.Top < ScheduleScrollViewer.VerticalOffset + targetVertical)
        {
            nextVertical = Math.Max(0, rect.Top - targetVertical);
        }
        else if (rect.Bottom > ScheduleScrollViewer.VerticalOffset + ScheduleScrollViewer.ViewportHeight - targetVertical)
        {
            nextVertical = Math.Max(0, rect.Bottom - ScheduleScrollViewer.ViewportHeight + targetVertical);
        }

        ScheduleScrollViewer.ScrollToHorizontalOffset(nextHorizontal);
        ScheduleScrollViewer.ScrollToVerticalOffset(nextVertical);
    }

    private void FocusContextTask_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(ViewModel?.ContextTaskId))
        {
            FocusTaskInTimeline(ViewModel.ContextTaskId);
        }
    }

    private void ExitRelatedWorkView_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.ExitRelatedWorkView();
    }

    public bool TryHandleScheduleBoardAltKey(KeyEventArgs e)
    {
        // Returns true only for an Alt press while the pointer is over the canvas, after moving
        // keyboard focus to the canvas; the caller decides what to do with the event.
        if (!IsAltKeyEvent(e) || !IsPointerOverScheduleCanvas())
        {
            return false;
        }

        EnsureScheduleCanvasKeyboardFocus();
        return true;
    }

    private void ScheduleBoardView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Moves the subscription to the new view model's rows, or drops it when the new context is
        // not a MainWindowViewModel.
        SubscribeRows((e.NewValue as MainWindowViewModel)?.Rows);
    }

    private void SubscribeRows(INotifyCollectionChanged? rows)
    {
        // Unsubscribing before subscribing means that passing the same collection again still
        // leaves exactly one handler attached.
        if (_rowsCollection is not null)
        {
            _rowsCollection.CollectionChanged -= Rows_CollectionChanged;
        }

        _rowsCollection = rows;
        if (_rowsCollection is not null)
        {
            _rowsCollection.CollectionChanged += Rows_CollectionChanged;
        }
    }

    private void Rows_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Refits only while the user has not set a row height. The refit is deferred so that the
        // new swimlane count and layout are settled first.
        if (!_hasUserAdjustedRowHeight)
        {
            _ = Dispatcher.BeginInvoke(new Action(FitRowsToOpeningViewport), DispatcherPriority.ContextIdle);
        }
    }

    private void ScheduleScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer)
        {
            return;
        }

        var pointerPosition = e.GetPosition(viewer);
        var canvasPoint = e.GetPosition(ScheduleCanvas);
        // Wheel input outside the canvas area is left alone, so the scroll viewer scrolls as usual
        // there.
        if (canvasPoint.X < 0 ||
            canvasPoint.Y < 0 ||
            canvasPoint.X > ScheduleCanvas.RenderSize.Width ||
            canvasPoint.Y > ScheduleCanvas.RenderSize.Height)
        {
            return;
        }

        EnsureScheduleCanvasKeyboardFocus();

        var shiftDown = IsAnyKeyDown(Key.LeftShift, Key.RightShift);
        var controlDown = IsAnyKeyDown(Key.LeftCtrl, Key.RightCtrl);
        var altDown = IsAnyKeyDown(Key.LeftAlt, Key.RightAlt);

        // Ctrl takes precedence over Alt, and Alt over Shift. A plain wheel is not handled, so the
        // scroll viewer does its default vertical scroll.
        if (controlDown)
        {
            _hasUserAdjustedTimelineZoom = true;
            ZoomHorizontally(viewer, pointerPosition, canvasPoint, e.Delta);
            e.Handled = true;
            return;
        }

        if (altDown)
        {
            _hasUserAdjustedRowHeight = true;
            ZoomVertically(viewer, pointerPosition, e.Delta);
            e.Handled = true;
            return;
        }

        if (shiftDown)
        {
            // Wheel up (positive delta) moves 48 px left and wheel down moves 48 px right,
            // whatever the delta's size.
            var adjust = e.Delta > 0 ? -48.0 : 48.0;
            var nextHorizontalOffset = Math.Clamp(viewer.HorizontalOffset + adjust, 0, Math.Max(0, viewer.ExtentWidth - viewer.ViewportWidth));
            viewer.ScrollToHorizontalOffset(nextHorizontalOffset);
            e.Handled = true;
        }
    }

    private void ScheduleScrollViewer_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
    {
        if (sender is not ScrollViewer viewer)
        {
            return;
        }

        var translation = e.DeltaManipulation.Translation;
        // Ignores movements smaller than 0.01 px on both axes.
        if (Math.Abs(translation.X) < 0.01 && Math.Abs(translation.Y) < 0.01)
        {
            return;
        }

        // Translation is subtracted, so dragging content rightwards reveals earlier content to the
        // left.
        var nextHorizontalOffset = Math.Clamp(viewer.HorizontalOffset - translation.X, 0, Math.Max(0, viewer.ExtentWidth - viewer.ViewportWidth));
        var nextVerticalOffset = Math.Clamp(viewer.VerticalOffset - translation.Y, 0, Math.Max(0, viewer.ExtentHeight - viewer.ViewportHeight));
        viewer.ScrollToHorizontalOffset(nextHorizontalOffset);
        viewer.ScrollToVerticalOffset(nextVerticalOffset);
        e.Handled = true;
    }

    private void ScheduleScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Both canvases are invalidated so they redraw for every offset or extent change.
        ScheduleCanvas.InvalidateVisual();
        TimelineHeaderCanvas.InvalidateVisual();

        if (e.HorizontalChange != 0)
        {
            // The timeline header follows only horizontal movement, and the resource header only
            // vertical movement.
            TimelineHeaderScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
        }

        if (_syncingResourceHeaderScroll || e.VerticalChange == 0)
        {
            return;
        }

        _syncingResourceHeaderScroll = true;
        ResourceHeaderScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
        _syncingResourceHeaderScroll = false;
    }

    private void ScheduleCanvas_DragViewportChanged(object? sender, ScheduleDragViewportEventArgs e)
    {
        // The drag has ended: all drag state is cleared, both overlays are hidden, the zone hover
        // is reset and the timer stops.
        if (!e.IsActive)
        {
            _dragViewportPoint = null;
            _dragOverlayTaskId = null;
            _dragOverlayTaskIds = Array.Empty<string>();
            UnscheduleDropOverlay.Visibility = Visibility.Collapsed;
            DragTaskGhostOverlay.Visibility = Visibility.Collapsed;
            ResetUnscheduleDropZoneHover();
            _dragAutoScrollTimer.Stop();
            return;
        }

        UnscheduleDropOverlay.Visibility = Visibility.Visible;
        // The canvas reports content coordinates, which are turned into viewport coordinates so
        // edge distances for auto-scroll can be measured.
        _dragViewportPoint = new Point(
            e.ContentPoint.X - ScheduleScrollViewer.HorizontalOffset,
            e.ContentPoint.Y - ScheduleScrollViewer.VerticalOffset);
        _dragOverlayTaskId = e.TaskId;
        _dragOverlayTaskIds = e.TaskIds;
        UpdateUnscheduleDropZoneHover();
        UpdateDragTaskGhostOverlay();
        // Started only once per drag; later viewport updates just refresh the stored point.
        if (!_dragAutoScrollTimer.IsEnabled)
        {
            _dragAutoScrollTimer.Start();
        }
    }

    private void DragAutoScrollTimer_Tick(object? sender, EventArgs e)
    {
        // The timer stops itself when the drag point has been cleared.
        if (_dragViewportPoint is null)
        {
            _dragAutoScrollTimer.Stop();
            return;
        }

        var horizontalDelta = GetAutoScrollDelta(_dragViewportPoint.Value.X, ScheduleScrollViewer.ViewportWidth);
        var verticalDelta = GetAutoScrollDelta(_dragViewportPoint.Value.Y, ScheduleScrollViewer.ViewportHeight);
        if (Math.Abs(horizontalDelta) < 0.01 && Math.Abs(verticalDelta) < 0.01)
        {
            return;
        }

        var nextHorizontalOffset = Math.Clamp(
            ScheduleScrollViewer.HorizontalOffset + horizontalDelta,
            0,
            Math.Max(0, ScheduleScrollViewer.ExtentWidth - ScheduleScrollViewer.ViewportWidth));
        var nextVerticalOffset = Math.Clamp(
            ScheduleScrollViewer.VerticalOffset + verticalDelta,
            0,
            Math.Max(0, ScheduleScrollViewer.ExtentHeight - ScheduleScrollViewer.ViewportHeight));

        // Nothing happens when the clamps leave both offsets unchanged, for example at the end of
        // the extent, which avoids redundant overlay and preview updates on every tick.
        if (Math.Abs(nextHorizontalOffset - ScheduleScrollViewer.HorizontalOffset) < 0.01 &&
            Math.Abs(nextVerticalOffset - ScheduleScrollViewer.VerticalOffset) < 0.01)
        {
            return;
        }

        ScheduleScrollViewer.ScrollToHorizontalOffset(nextHorizontalOffset);
        ScheduleScrollViewer.ScrollToVerticalOffset(nextVerticalOffset);
        UpdateUnscheduleDropZoneHover();
        UpdateDragTaskGhostOverlay();
        // The pointer keeps its viewport position while the content moves under it, so the drag
        // preview gets the new content point, offset plus viewport point.
        ScheduleCanvas.UpdateDragPreview(new Point(
            nextHorizontalOffset + _dragViewportPoint.Value.X,
            nextVerticalOffset + _dragViewportPoint.Value.Y));
    }

    private void UpdateUnscheduleDropZoneHover()
    {
        // Both zones count as cold whenever the overlay is hidden.
        var taskHot = UnscheduleDropOverlay.Visibility == Visibility.Visible &&
                      IsPointerOverElement(UnscheduleTaskDropZone);
        var packageHot = UnscheduleDropOverlay.Visibility == Visibility.Visible &&
                         IsPointerOverElement(UnschedulePackageDropZone);
        // Tags and the ghost are refreshed only when either hover state flips.
        if (taskHot == _isOverUnscheduleTaskZone && packageHot == _isOverUnschedulePackageZone)
        {
            return;
        }

        _isOverUnscheduleTaskZone = taskHot;
        _isOverUnschedulePackageZone = packageHot;
        UnscheduleTaskDropZone.Tag = taskHot ? "Hot" : null;
        UnschedulePackageDropZone.Tag = packageHot ? "Hot" : null;
        UpdateDragTaskGhostOverlay();
    }

    private void ResetUnscheduleDropZoneHover()
    {
        // Clears the hover state without refreshing the ghost card.
        _isOverUnscheduleTaskZone = false;
        _isOverUnschedulePackageZone = false;
        UnscheduleTaskDropZone.Tag = null;
        UnschedulePackageDropZone.Tag = null;
    }

    private void UpdateDragTaskGhostOverlay()
    {
        if (_dragViewportPoint is not { } point ||
            string.IsNullOrWhiteSpace(_dragOverlayTaskId))
        {
            DragTaskGhostOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        // Looks up the dragged task by id, ignoring case; if no task matches, the card is hidden.
        var task = ViewModel?.Tasks.FirstOrDefault(candidate =>
            string.Equals(candidate.TaskId, _dragOverlayTaskId, StringComparison.OrdinalIgnoreCase));
        if (task is null)
        {
            DragTaskGhostOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        // An empty id list counts as one task. A single task shows its code (or its name when the
        // code is null) over its work package, and a multi-selection shows the count over the lead
        // task's name.
        var selectedCount = Math.Max(1, _dragOverlayTaskIds.Count);
        DragTaskGhostTitle.Text = selectedCount <= 1
            ? task.TaskCode ?? task.Name
            : $"{selectedCount} selected tasks";
        DragTaskGhostSubtitle.Text = selectedCount > 1
            ? task.Name
            : task.WorkPackageDisplayName;
        DragTaskGhostOverlay.Visibility = Visibility.Visible;
        // Layout is forced so that ActualWidth is known before positioning; before the first
        // measure the code falls back to the declared Width and a 46 px height.
        DragTaskGhostCard.UpdateLayout();

        var cardWidth = DragTaskGhostCard.ActualWidth > 0 ? DragTaskGhostCard.ActualWidth : DragTaskGhostCard.Width;
        var cardHeight = DragTaskGhostCard.ActualHeight > 0 ? DragTaskGhostCard.ActualHeight : 46;
        // Centres the card on the pointer and keeps it at least 8 px inside BoardViewportGrid. If
        // the grid is narrower than the card, Max pins it at 8.
        var left = Math.Clamp(point.X - cardWidth / 2, 8, Math.Max(8, BoardViewportGrid.ActualWidth - cardWidth - 8));
        var top = point.Y - cardHeight / 2;
        top = Math.Clamp(top, 8, Math.Max(8, BoardViewportGrid.ActualHeight - cardHeight - 8));

        Canvas.SetLeft(DragTaskGhostCard, left);
        Canvas.SetTop(DragTaskGhostCard, top);
    }

    private void TimelineZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // A RepeatButton fires repeatedly while held, so it uses small steps; any other sender
        // zooms by the large step.
        ZoomTimelineIn(largeStep: sender is not RepeatButton);
    }

    private void TimelineZoomOut_Click(object sender, RoutedEventArgs e)
    {
        ZoomTimelineOut(largeStep: sender is not RepeatButton);
    }

    private void RowHeightZoomIn_Click(object sender, RoutedEventArgs e)
    {
        ZoomRowsIn();
    }

    private void RowHeightZoomOut_Click(object sender, RoutedEventArgs e)
    {
        ZoomRowsOut();
    }

    private void ResetBoardZoom_Click(object sender, RoutedEventArgs e)
    {
        ResetBoardZoom();
    }

    private void ApplyOpeningBoardView()
    {
        // The opening view always resets the zoom level to Daily, even when the user has already
        // zoomed.
        ViewModel?.SetBoardZoomLevel(TimelineZoomLevel.Daily);

        // Each axis is reset to the opening scale and scrolled back to the start only if the user
        // has not adjusted it.
        if (!_hasUserAdjustedTimelineZoom)
        {
            ScheduleCanvas.HorizontalZoomScale = OpeningHorizontalZoomScale;
            ScheduleScrollViewer.ScrollToHorizontalOffset(0);
            TimelineHeaderScrollViewer.ScrollToHorizontalOffset(0);
        }

        if (!_hasUserAdjustedRowHeight)
        {
            FitRowsToOpeningViewport();
            ScheduleScrollViewer.ScrollToVerticalOffset(0);
            ResourceHeaderScrollViewer.ScrollToVerticalOffset(0);
        }
    }

    private void FitRowsToOpeningViewport()
    {
        // Example: a 600 px body with 8 swimlanes gives 75 px rows, while 20 swimlanes give 30,
        // which is raised to 52. A count of 0 divides to infinity and clamps to 112.
        var rowCount = ViewModel?.FittedSwimlaneCount ?? 1;
        var bodyViewportHeight = Math.Max(0, ScheduleScrollViewer.ViewportHeight - ScheduleCanvasControl.HeaderHeight - 8);
        // Before layout the viewport height is 0, so a fixed 44 px height is used until a later
        // fit runs.
        if (bodyViewportHeight <= 0)
        {
            ScheduleCanvas.RowHeight = 44;
            return;
        }

        ScheduleCanvas.RowHeight = Math.Clamp(bodyViewportHeight / rowCount, OpeningMinRowHeight, OpeningMaxRowHeight);
    }

    private void ZoomHorizontallyAtViewportCenter(int delta)
    {
        _hasUserAdjustedTimelineZoom = true;
        var viewportCenter = GetScheduleViewportCenter();
        // The viewport centre serves as both the fixed screen point and, once offsets are added,
        // the content anchor.
        var canvasPoint = new Point(
            ScheduleScrollViewer.HorizontalOffset + viewportCenter.X,
            ScheduleScrollViewer.VerticalOffset + viewportCenter.Y);
        ZoomHorizontally(ScheduleScrollViewer, viewportCenter, canvasPoint, delta);
    }

    private void ZoomVerticallyAtViewportCenter(int delta)
    {
        _hasUserAdjustedRowHeight = true;
        ZoomVertically(ScheduleScrollViewer, GetScheduleViewportCenter(), delta);
    }

    private Point GetScheduleViewportCenter()
    {
        return new Point(
            Math.Max(0, ScheduleScrollViewer.ViewportWidth) / 2,
            Math.Max(0, ScheduleScrollViewer.ViewportHeight) / 2);
    }

    private void ZoomHorizontally(ScrollViewer viewer, Point viewportPoint, Point canvasPoint, int delta)
    {
        // Steps are whole notches with a minimum of 1, so a small touchpad delta of 30 still zooms
        // one full step.
        var anchorTime = ScheduleCanvas.GetTimeAtX(canvasPoint.X);
        var steps = Math.Max(1, Math.Abs(delta) / 120);
        var factor = Math.Pow(delta > 0 ? HorizontalZoomFactor : 1.0 / HorizontalZoomFactor, steps);
        var nextScale = Math.Clamp(ScheduleCanvas.HorizontalZoomScale * factor, GetMinimumHorizontalZoom(viewer), MaxHorizontalZoom);
        // Nothing changes when the clamp leaves the scale where it was, for example at either
        // bound.
        if (Math.Abs(nextScale - ScheduleCanvas.HorizontalZoomScale) < 0.0001)
        {
            return;
        }

        ScheduleCanvas.HorizontalZoomScale = nextScale;
        // Layout is forced so GetXForTime and ExtentWidth reflect the new scale.
        viewer.UpdateLayout();
        ScheduleCanvas.UpdateLayout();
        TimelineHeaderScrollViewer.UpdateLayout();
        TimelineHeaderCanvas.UpdateLayout();

        // Example: if the anchor time now sits at x 1150 and the viewport point is at x 400, the
        // offset becomes 750, so the same time stays under the cursor.
        var updatedAnchorX = ScheduleCanvas.GetXForTime(anchorTime);
        var nextHorizontalOffset = Math.Clamp(
            updatedAnchorX - viewportPoint.X,
            0,
            Math.Max(0, viewer.ExtentWidth - viewer.ViewportWidth));
        viewer.ScrollToHorizontalOffset(nextHorizontalOffset);
    }

    private double GetMinimumHorizontalZoom(ScrollViewer viewer)
    {
        var viewModel = ViewModel;
        if (viewModel is null)
        {
            // With no view model only the absolute floor applies.
            return AbsoluteMinHorizontalZoom;
        }

        // The range ends at the later of the model's timeline end and the canvas's visible end;
        // its length is at least 1 minute, so the division never reaches zero.
        var visibleEnd = viewModel.TimelineEnd > ScheduleCanvas.VisibleEnd
            ? viewModel.TimelineEnd
            : ScheduleCanvas.VisibleEnd;
        var visibleMinutes = Math.Max(1, (visibleEnd - ScheduleCanvas.VisibleStart).TotalMinutes);
        // Base pixel density for each zoom level, with Daily's rate as the fallback.
        var basePixelsPerMinute = ScheduleCanvas.ZoomLevel switch
        {
            TimelineZoomLevel.Hourly => 8.0,
            TimelineZoomLevel.Daily => 1.2,
            TimelineZoomLevel.Weekly => 0.2,
            _ => 1.2
        };
        // This finds the scale at which the whole range fits the viewport minus 120 pixels. A
        // 1320-pixel viewport and 10 days (14400 minutes) at Hourly (8 px per minute) give 1200 /
        // 115200 ≈ 0.0104. At 1 or more the range already fits at base scale, so only the absolute
        // floor applies.
        var minimumScaleToFit = Math.Max(1, viewer.ViewportWidth - 120) / (visibleMinutes * basePixelsPerMinute);

        if (minimumScaleToFit >= 1)
        {
            return AbsoluteMinHorizontalZoom;
        }

        return Math.Max(AbsoluteMinHorizontalZoom, minimumScaleToFit);
    }

    private void ZoomVertically(ScrollViewer viewer, Point viewportPoint, int delta)
    {
        // One step in multiplies the row height by 1.12 and one step out divides by it, within
        // 28–192 px.
        var zoomFactor = delta > 0 ? VerticalZoomFactor : 1.0 / VerticalZoomFactor;
        var previousRowHeight = ScheduleCanvas.RowHeight;
        var nextRowHeight = Math.Clamp(previousRowHeight * zoomFactor, MinRowHeight, MaxRowHeight);
        if (Math.Abs(nextRowHeight - previousRowHeight) < 0.0001)
        {
            return;
        }

        // Body-relative Y under the fixed point, clamped at 0 when the point lies in the header.
        var previousBodyY = Math.Max(0, viewer.VerticalOffset + viewportPoint.Y - ScheduleCanvasControl.HeaderHeight);
        ScheduleCanvas.RowHeight = nextRowHeight;
        viewer.UpdateLayout();
        ScheduleCanvas.UpdateLayout();
        // Keeps the same row fraction under the point: a body Y of 300 at 50 px rows is 6 rows,
        // and at 56 px rows it becomes 336, so the offset is the header height plus 336 minus the
        // point's Y.
        var nextVerticalOffset = ScheduleCanvasControl.HeaderHeight + previousBodyY / previousRowHeight * nextRowHeight - viewportPoint.Y;
        nextVerticalOffset = Math.Clamp(nextVerticalOffset, 0, Math.Max(0, viewer.ExtentHeight - viewer.ViewportHeight));
        viewer.ScrollToVerticalOffset(nextVerticalOffset);
    }

    /// <summary>
    /// Zero or negative viewport sizes return 0. Otherwise the step grows linearly with how far the
    /// pointer is inside the 48 px edge band.
    /// </summary>
    private static double GetAutoScrollDelta(double pointerCoordinate, double viewportSize)
    {
        if (viewportSize <= 0)
        {
            return 0;
        }

        if (pointerCoordinate < DragAutoScrollEdgeThreshold)
        {
            // Example: a pointer at 12 px gives a ratio of 0.75 and a step of −21. A pointer at
            // −24, outside the viewport, gives a ratio of 1.5 and a step of −42, beyond the 28 px
            // cap.
            var ratio = 1 - pointerCoordinate / DragAutoScrollEdgeThreshold;
            return -DragAutoScrollMaxStep * ratio;
        }

        if (pointerCoordinate > viewportSize - DragAutoScrollEdgeThreshold)
        {
            // Example: with an 800 px viewport and the pointer at 790, the ratio is 1 − 10/48 ≈
            // 0.79, a step of about +22.
            var ratio = 1 - (viewportSize - pointerCoordinate) / DragAutoScrollEdgeThreshold;
            return DragAutoScrollMaxStep * ratio;
        }

        return 0;
    }

    private bool IsPointerOverScheduleCanvas()
    {
        // A hidden or zero-sized canvas never counts as under the pointer. Otherwise the bounds
        // are inclusive.
        if (!ScheduleCanvas.IsVisible || ScheduleCanvas.RenderSize.Width <= 0 || ScheduleCanvas.RenderSize.Height <= 0)
        {
            return false;
        }

        var point = Mouse.GetPosition(ScheduleCanvas);
        return point.X >= 0 &&
               point.Y >= 0 &&
               point.X <= ScheduleCanvas.RenderSize.Width &&
               point.Y <= ScheduleCanvas.RenderSize.Height;
    }

    private static bool IsAltKeyEvent(KeyEventArgs e)
    {
        // While Alt is down WPF reports the key through SystemKey, so all three properties are
        // checked.
        return e.Key is Key.LeftAlt or Key.RightAlt ||
               e.SystemKey is Key.LeftAlt or Key.RightAlt ||
               e.ImeProcessedKey is Key.LeftAlt or Key.RightAlt;
    }

    private void EnsureScheduleCanvasKeyboardFocus()
    {
        // Does nothing when focus is already on the canvas or one of its children.
        if (ScheduleCanvas.IsKeyboardFocusWithin)
        {
            return;
        }

        // Sets both logical focus and keyboard focus on the canvas.
        ScheduleCanvas.Focus();
        Keyboard.Focus(ScheduleCanvas);
    }

    private static bool IsAnyKeyDown(params Key[] keys)
    {
        foreach (var key in keys)
        {
            // Reads the current keyboard state rather than any event, so it works from the window
            // hook too.
            if (Keyboard.GetKeyStates(key).HasFlag(KeyStates.Down))
            {
                return true;
            }
        }

        return false;
    }

    private void ImportAllCsvsFromFolder_Click(object sender, RoutedEventArgs e)
    {
        // Each import handler only raises its event with no arguments; any import work is left to
        // the event's subscribers.
        ImportAllCsvsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ImportResources_Click(object sender, RoutedEventArgs e)
    {
        ImportResourcesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ImportResourceCalendars_Click(object sender, RoutedEventArgs e)
    {
        ImportResourceCalendarsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ImportResourceCalendarExceptions_Click(object sender, RoutedEventArgs e)
    {
        ImportResourceCalendarExceptionsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ImportWorkPackages_Click(object sender, RoutedEventArgs e)
    {
        ImportWorkPackagesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ImportTasks_Click(object sender, RoutedEventArgs e)
    {
        ImportTasksRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ImportTaskProgress_Click(object sender, RoutedEventArgs e)
    {
        ImportTaskProgressRequested?.Invoke(this, EventArgs.Empty);
    }
}
