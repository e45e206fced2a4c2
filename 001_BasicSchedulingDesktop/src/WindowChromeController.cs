using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;
using BasicScheduling.Desktop.Views;

namespace BasicScheduling.Desktop;

/// <summary>
/// Drives the borderless window from the header: a maximised window is sized to its monitor's
/// work area, so it leaves the taskbar free, and keeps its normal bounds for the restore.
/// </summary>
public sealed class WindowChromeController
{
	private const uint MonitorDefaultToNearest = 2;
	private readonly Window _window;
	private readonly AppShellHeader _header;
	private Rect? _restoreBounds;
	private Point? _maximizedPressPoint;

	public WindowChromeController(Window window, AppShellHeader header)
	{
		_window = window;
		_header = header;
		header.MouseMove += Header_MouseMove;
		// No caption area of its own: the header's drag area moves the window, the edges still resize it.
		WindowChrome.SetWindowChrome(window, new WindowChrome
		{
			CaptionHeight = 0,
			GlassFrameThickness = new Thickness(0),
			ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
			UseAeroCaptionButtons = false
		});
	}

	private bool IsMaximized => _restoreBounds is not null;

	public void MaximizeToCurrentMonitorWorkArea()
	{
		_window.WindowState = WindowState.Normal;
		_restoreBounds ??= new Rect(_window.Left, _window.Top, _window.ActualWidth, _window.ActualHeight);
		SetBounds(GetCurrentMonitorWorkArea());
	}

	public void UpdateCaptionState()
	{
		var maximized = IsMaximized && _window.WindowState != WindowState.Minimized;
		_header.MaximizeRestoreButton.Content = maximized ? "\u2750" : "\u2610";
		_header.MaximizeRestoreButton.ToolTip = maximized ? "Restore" : "Maximize";
	}

	public void Minimize()
	{
		_window.WindowState = WindowState.Minimized;
	}

	public void ToggleMaximizeRestore()
	{
		if (_restoreBounds is not { } bounds)
		{
			MaximizeToCurrentMonitorWorkArea();
			return;
		}

		_restoreBounds = null;
		SetBounds(bounds);
	}

	public void Close()
	{
		_window.Close();
	}

	private void SetBounds(Rect bounds)
	{
		_window.Left = bounds.Left;
		_window.Top = bounds.Top;
		_window.Width = bounds.Width;
		_window.Height = bounds.Height;
		UpdateCaptionState();
	}

	/// <summary>
	/// A double-click toggles maximise. Dragging a maximised window first restores it under the
	/// cursor, keeping the cursor at the same share of the title width.
	/// </summary>
	public void HandleCaptionDrag(MouseButtonEventArgs e)
	{
		_maximizedPressPoint = null;
		if (e.ClickCount == 2)
		{
			ToggleMaximizeRestore();
			return;
		}

		// A plain click leaves a maximised window as it is; Header_MouseMove restores it once the
		// pointer moves with the button held.
		if (_restoreBounds is not null)
		{
			_maximizedPressPoint = e.GetPosition(_window);
			return;
		}

		_window.DragMove();
	}

	private void Header_MouseMove(object sender, MouseEventArgs e)
	{
		if (_maximizedPressPoint is not { } press || _restoreBounds is not { } bounds || e.LeftButton != MouseButtonState.Pressed)
		{
			_maximizedPressPoint = null;
			return;
		}

		var point = e.GetPosition(_window);
		if (Math.Abs(point.X - press.X) < SystemParameters.MinimumHorizontalDragDistance &&
			Math.Abs(point.Y - press.Y) < SystemParameters.MinimumVerticalDragDistance)
		{
			return;
		}

		_maximizedPressPoint = null;
		var share = _window.ActualWidth > 0 ? point.X / _window.ActualWidth : 0.5;
		_restoreBounds = null;
		_window.Width = bounds.Width;
		_window.Height = bounds.Height;
		_window.Left = _window.Left + point.X - bounds.Width * share;
		UpdateCaptionState();
		_window.DragMove();
	}

	/// <summary>
	/// The monitor that holds most of the window, in device-independent units; the primary work
	/// area when the window has no handle yet.
	/// </summary>
	private Rect GetCurrentMonitorWorkArea()
	{
		var handle = new WindowInteropHelper(_window).Handle;
		var monitorInfo = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
		var source = PresentationSource.FromVisual(_window);
		if (handle == IntPtr.Zero || source?.CompositionTarget is null || !GetMonitorInfo(MonitorFromWindow(handle, MonitorDefaultToNearest), ref monitorInfo))
		{
			return SystemParameters.WorkArea;
		}

		var fromDevice = source.CompositionTarget.TransformFromDevice;
		return new Rect(
			fromDevice.Transform(new Point(monitorInfo.WorkArea.Left, monitorInfo.WorkArea.Top)),
			fromDevice.Transform(new Point(monitorInfo.WorkArea.Right, monitorInfo.WorkArea.Bottom)));
	}

	[DllImport("user32.dll")]
	private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

	[StructLayout(LayoutKind.Sequential)]
	private struct NativeRect
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct MonitorInfo
	{
		public int Size;
		public NativeRect Monitor;
		public NativeRect WorkArea;
		public uint Flags;
	}
}
