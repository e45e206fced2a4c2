/*
 * Code-behind for the main scheduling window that connects the view model, the workspace service
 * and the CSV service. When a task is dropped on the board, the move goes through the view model,
 * and two debounced timers then refresh the view and save the workspace. Each save writes a
 * snapshot on a worker thread, two flags keep saves from overlapping, and Closing writes whatever
 * is still pending. Imports from one CSV, a CSV folder or a dropped workbook are parsed into a
 * SequenceWorkbookImportData and held as a pending preview. Nothing is applied until the view
 * model raises its apply event. Theme brushes are written into application resources at startup
 * and again whenever AppTheme changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BasicScheduling.Application;
using BasicScheduling.Application.ViewModels;
using BasicScheduling.Desktop.Controls;
using BasicScheduling.Desktop.Views;
using BasicScheduling.Domain;

namespace BasicScheduling.Desktop;

public partial class MainWindow : Window
{
	/// <summary>
	/// Every queued save restarts this timer, so a burst of edits produces one write. For example,
	/// three drops 200 ms apart lead to a single save about 450 ms after the third drop.
	/// </summary>
	private static readonly TimeSpan DeferredWorkspaceSaveDelay = TimeSpan.FromMilliseconds(450);
	/// <summary>
	/// A drop queues both timers together, so this shorter refresh delay is due before the save
	/// delay.
	/// </summary>
	private static readonly TimeSpan DeferredWorkspaceRefreshDelay = TimeSpan.FromMilliseconds(250);
	private readonly SchedulingWorkspaceService _workspaceService;
	private readonly ICsvImportExportService _csvService;
	private readonly WindowChromeController _windowChrome;
	private readonly DispatcherTimer _deferredWorkspaceRefreshTimer;
	private readonly DispatcherTimer _deferredWorkspaceSaveTimer;
	/// <summary>
	/// Means edits are waiting to be written. The save tick reads it to decide whether to re-arm
	/// the timer, and the closing flush reads it to decide whether to write.
	/// </summary>
	private bool _hasPendingDeferredWorkspaceSave;
	/// <summary>
	/// Ensures only one background save runs at a time. A tick that arrives while a save is running
	/// only marks the edits as pending.
	/// </summary>
	private bool _isDeferredWorkspaceSaveRunning;
	/// <summary>
	/// Holds the running background save so Closing can wait for it. It is null whenever no save is
	/// in progress.
	/// </summary>
	private Task? _deferredWorkspaceSaveTask;
	/// <summary>
	/// Holds an import between the moment its preview opens and the view model's apply or cancel
	/// event. Apply uses this Data, not the preview object.
	/// </summary>
	private PendingSequenceImport? _pendingImportPreview;
	/// <summary>
	/// Holds the undocked table window, or null if there is none. Its Closed handler resets this
	/// field, so the next undock creates a fresh window.
	/// </summary>
	private DataTableWindow? _dataTableWindow;

	public MainWindow(MainWindowViewModel viewModel, SchedulingWorkspaceService workspaceService, ICsvImportExportService csvService)
	{
		// The theme is applied before the XAML loads, so the theme brush keys already hold palette
		// colors when the markup resolves them.
		ApplyAppTheme(viewModel.AppTheme);
		InitializeComponent();
		DataContext = viewModel;
		_workspaceService = workspaceService;
		_csvService = csvService;
		// The handler reacts only to AppTheme changes.
		viewModel.PropertyChanged += ViewModel_PropertyChanged;
		viewModel.ApplyImportPreviewRequested += ViewModel_ApplyImportPreviewRequested;
		// Canceling drops the pending import, so a later apply request finds nothing to apply.
		viewModel.ImportPreviewCanceledRequested += (_, _) => _pendingImportPreview = null;
		_windowChrome = new WindowChromeController(this, ShellHeader);
		// Background priority makes ticks wait behind input and rendering work that the dispatcher
		// ranks higher.
		_deferredWorkspaceRefreshTimer = new DispatcherTimer(DispatcherPriority.Background)
		{
			Interval = DeferredWorkspaceRefreshDelay
		};
		_deferredWorkspaceRefreshTimer.Tick += DeferredWorkspaceRefreshTimer_Tick;
		_deferredWorkspaceSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
		{
			Interval = DeferredWorkspaceSaveDelay
		};
		_deferredWorkspaceSaveTimer.Tick += DeferredWorkspaceSaveTimer_Tick;
		StateChanged += (_, _) => UpdateCaptionState();
		// On load, the window is maximized to the work area of its current monitor, and then the
		// caption buttons are synced to the new state.
		Loaded += (_, _) =>
		{
			_windowChrome.MaximizeToCurrentMonitorWorkArea();
			UpdateCaptionState();
		};
		// Pending edits are written while the window is still open, so errors can still be shown
		// over it.
		Closing += (_, _) => FlushDeferredWorkspaceSave();
	}

	private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext;

	/// <summary>
	/// Any theme other than Dark gets the Light palette. Both the app's named brushes and the
	/// standard system color keys are set, so menus, highlights and gray text in stock controls
	/// follow the palette.
	/// </summary>
	private static void ApplyAppTheme(AppTheme theme)
	{
		var palette = theme == AppTheme.Dark ? AppThemePalette.Dark : AppThemePalette.Light;
		SetThemeBrush("WindowBrush", palette.Window);
		SetThemeBrush("PanelBrush", palette.Surface);
		SetThemeBrush("SurfaceBrush", palette.Surface);
		SetThemeBrush("SurfaceAltBrush", palette.SurfaceAlt);
		SetThemeBrush("SubtleBorderBrush", palette.SubtleBorder);
		SetThemeBrush("PrimaryTextBrush", palette.PrimaryText);
		SetThemeBrush("MutedTextBrush", palette.MutedText);
		SetThemeBrush("AccentBrush", palette.Accent);
		SetThemeBrush("AccentSurfaceBrush", palette.AccentSurface);
		SetThemeBrush("WarningBrush", palette.Warning);
		SetThemeBrush("ErrorBrush", palette.Error);
		SetThemeBrush("SuccessBrush", palette.Success);
		SetThemeBrush("FrozenBrush", palette.Frozen);
		SetThemeBrush("HoverSurfaceBrush", palette.HoverSurface);
		SetThemeBrush("SelectedSurfaceBrush", palette.SelectedSurface);
		SetThemeBrush("FocusBrush", palette.Focus);
		SetThemeBrush("DisabledBrush", palette.Disabled);
		SetThemeBrush("WarningSurfaceBrush", palette.WarningSurface);
		SetThemeBrush("ErrorSurfaceBrush", palette.ErrorSurface);
		SetThemeBrush("FrozenSurfaceBrush", palette.FrozenSurface);
		SetThemeBrush("InfoSurfaceBrush", palette.InfoSurface);
		SetThemeBrush("QueuePriorityBrush", palette.QueuePriority);
		SetThemeBrush("SubtleOverlayBrush", palette.SubtleOverlay);
		// The system color keys make stock controls that resolve these keys from resources use the
		// same palette.
		SetThemeBrush(SystemColors.MenuBrushKey, palette.Surface);
		SetThemeBrush(SystemColors.MenuBarBrushKey, palette.Surface);
		SetThemeBrush(SystemColors.MenuTextBrushKey, palette.PrimaryText);
		SetThemeBrush(SystemColors.ControlBrushKey, palette.Surface);
		SetThemeBrush(SystemColors.ControlTextBrushKey, palette.PrimaryText);
		SetThemeBrush(SystemColors.ControlDarkBrushKey, palette.SubtleBorder);
		SetThemeBrush(SystemColors.ControlLightBrushKey, palette.SurfaceAlt);
		SetThemeBrush(SystemColors.HighlightBrushKey, palette.SelectedSurface);
		SetThemeBrush(SystemColors.HighlightTextBrushKey, palette.PrimaryText);
		SetThemeBrush(SystemColors.GrayTextBrushKey, palette.Disabled);
	}

	/// <summary>
	/// First looks for an existing entry anywhere in the application resources or their merged
	/// dictionaries. Only when the key is found nowhere is a new brush added at the top level.
	/// </summary>
	private static void SetThemeBrush(object key, Color color)
	{
		var replacement = new SolidColorBrush(color);
		if (TrySetThemeBrush(System.Windows.Application.Current.Resources, key, replacement))
		{
			return;
		}

		System.Windows.Application.Current.Resources[key] = replacement;
	}

	/// <summary>
	/// Searches the dictionary's own keys first, then each merged dictionary depth-first in list
	/// order; the first match wins. An unfrozen brush has its Color changed in place, so every
	/// element holding that same brush instance updates, even through StaticResource. A frozen
	/// brush cannot be changed, so it is replaced instead, and only DynamicResource lookups see the
	/// replacement.
	/// </summary>
	private static bool TrySetThemeBrush(ResourceDictionary dictionary, object key, SolidColorBrush replacement)
	{
		if (dictionary.Contains(key))
		{
			if (dictionary[key] is SolidColorBrush brush && !brush.IsFrozen)
			{
				brush.Color = replacement.Color;
			}
			else
			{
				dictionary[key] = replacement;
			}

			return true;
		}

		// Recursion covers dictionaries merged into merged dictionaries. A key defined in several
		// of them is updated only where it is found first.
		foreach (var child in dictionary.MergedDictionaries)
		{
			if (TrySetThemeBrush(child, key, replacement))
			{
				return true;
			}
		}

		return false;
	}

	private void MinimizeWindow_Click(object sender, RoutedEventArgs e)
	{
		_windowChrome.Minimize();
	}

	private void MaximizeRestoreWindow_Click(object sender, RoutedEventArgs e)
	{
		_windowChrome.ToggleMaximizeRestore();
	}

	private void CloseWindow_Click(object sender, RoutedEventArgs e)
	{
		_windowChrome.Close();
	}

	private void CaptionDragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		_windowChrome.HandleCaptionDrag(e);
	}

	private void UpdateCaptionState()
	{
		_windowChrome.UpdateCaptionState();
	}

	/// <summary>
	/// The dragged ids, target resource and start time all go to the view model. Refresh and save
	/// are queued only if the move succeeds. A failed move shows the error, and neither timer is
	/// started.
	/// </summary>
	private void ScheduleBoard_TaskDropped(object? sender, ScheduleTaskDropEventArgs e)
	{
		try
		{
			ViewModel.HandleTimelineDrop(e.TaskId, e.ResourceId, e.Start, e.TaskIds);
			QueueDeferredWorkspaceRefresh();
			QueueDeferredWorkspaceSave();
		}
		catch (Exception exception)
		{
			ViewModel.WorkflowStatusText = $"Could not move task: {exception.Message}";
			MessageBox.Show(this, exception.Message, "Scheduling Error", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// Stopping and then starting the timer restarts the interval, which debounces repeated moves.
	/// </summary>
	private void QueueDeferredWorkspaceRefresh()
	{
		_deferredWorkspaceRefreshTimer.Stop();
		_deferredWorkspaceRefreshTimer.Start();
	}

	/// <summary>
	/// Stopping first makes each queued refresh fire only once.
	/// </summary>
	private void DeferredWorkspaceRefreshTimer_Tick(object? sender, EventArgs e)
	{
		_deferredWorkspaceRefreshTimer.Stop();
		ViewModel.RefreshFromWorkspace();
	}

	/// <summary>
	/// With no current workspace path, nothing is queued and the pending flag is left as it was.
	/// </summary>
	private void QueueDeferredWorkspaceSave()
	{
		if (string.IsNullOrWhiteSpace(_workspaceService.CurrentWorkspacePath))
		{
			return;
		}

		// The flag is set before the timer restarts, so a tick always sees the request.
		_hasPendingDeferredWorkspaceSave = true;
		_deferredWorkspaceSaveTimer.Stop();
		_deferredWorkspaceSaveTimer.Start();
	}

	/// <summary>
	/// The handler is async void because it is an event handler. Exceptions from the save are
	/// caught inside it, so a failed write updates the status text instead of escaping onto the
	/// dispatcher.
	/// </summary>
	private async void DeferredWorkspaceSaveTimer_Tick(object? sender, EventArgs e)
	{
		_deferredWorkspaceSaveTimer.Stop();
		// While another save is running, this tick only re-marks the edits as pending. The running
		// save's finally block then re-arms the timer.
		if (_isDeferredWorkspaceSaveRunning)
		{
			_hasPendingDeferredWorkspaceSave = true;
			return;
		}

		// The snapshot is taken here on the UI thread. Only its path and workspace are passed to
		// the worker thread.
		var snapshot = _workspaceService.CreatePersistenceSnapshot();
		// A null snapshot means there is nothing to write, so the request is dropped.
		if (snapshot is null)
		{
			_hasPendingDeferredWorkspaceSave = false;
			return;
		}

		// The flag is cleared before the await, so any edit queued during the write sets it again
		// and triggers one more save.
		_hasPendingDeferredWorkspaceSave = false;
		_isDeferredWorkspaceSaveRunning = true;
		try
		{
			// Task.Run moves the file write off the UI thread. The task is stored in a field so
			// FlushDeferredWorkspaceSave can block on it when the window closes.
			_deferredWorkspaceSaveTask = Task.Run(() => _workspaceService.SaveWorkspaceSnapshot(snapshot.Value.WorkspacePath, snapshot.Value.Workspace));
			await _deferredWorkspaceSaveTask;
		}
		catch (Exception exception)
		{
			// After a move, a failed save is reported only in the status text, without a message
			// box.
			ViewModel.WorkflowStatusText = $"Could not save workspace after move: {exception.Message}";
		}
		finally
		{
			// Once the save ends, the task and the busy flag are cleared. If edits arrived
			// meanwhile, the timer runs again. For example, a move made mid-save produces a second
			// save 450 ms after the first finishes.
			_deferredWorkspaceSaveTask = null;
			_isDeferredWorkspaceSaveRunning = false;
			if (_hasPendingDeferredWorkspaceSave)
			{
				_deferredWorkspaceSaveTimer.Start();
			}
		}
	}

	/// <summary>
	/// Called from Closing. It waits for any running background save first, so two writes to the
	/// same workspace file never overlap, and then writes any edits still pending synchronously.
	/// Errors are shown in a message box because the window is closing.
	/// </summary>
	private void FlushDeferredWorkspaceSave()
	{
		// Stopping the timer first prevents a tick from starting a new background save while the
		// window is closing.
		_deferredWorkspaceSaveTimer.Stop();
		try
		{
			// GetResult blocks the UI thread until the running Task.Run save ends and rethrows its
			// exception. A failed save leaves its edits unwritten, so they count as pending and are
			// written below with any newer ones.
			try
			{
				_deferredWorkspaceSaveTask?.GetAwaiter().GetResult();
			}
			catch (Exception)
			{
				_hasPendingDeferredWorkspaceSave = true;
			}

			if (!_hasPendingDeferredWorkspaceSave)
			{
				return;
			}

			// This write is synchronous and takes a fresh snapshot, so it includes every edit made
			// up to closing.
			var snapshot = _workspaceService.CreatePersistenceSnapshot();
			if (snapshot is not null)
			{
				_workspaceService.SaveWorkspaceSnapshot(snapshot.Value.WorkspacePath, snapshot.Value.Workspace);
			}
		}
		catch (Exception exception)
		{
			MessageBox.Show(this, $"Could not save workspace before closing: {exception.Message}", "Save Error", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		finally
		{
			// The flag is cleared whether the write succeeded or failed, so the flush does not
			// repeat.
			_hasPendingDeferredWorkspaceSave = false;
		}
	}

	private void InspectorPanel_FocusSelectedTaskRequested(object? sender, EventArgs e)
	{
		ScheduleBoard.FocusSelectedTaskInTimeline();
	}

	private void ScheduleBoard_EmptyBoardClicked(object? sender, EventArgs e)
	{
		ViewModel.ClearBoardSelection();
	}

	/// <summary>
	/// The board's import requests reuse the menu click handlers, passing a new RoutedEventArgs, so
	/// both entry points share one code path.
	/// </summary>
	private void ScheduleBoard_ImportAllCsvsRequested(object? sender, EventArgs e)
	{
		ImportAllCsvsFromFolder_Click(sender!, new RoutedEventArgs());
	}

	private void ScheduleBoard_ImportResourcesRequested(object? sender, EventArgs e)
	{
		ImportResources_Click(sender!, new RoutedEventArgs());
	}

	private void ScheduleBoard_ImportResourceCalendarsRequested(object? sender, EventArgs e)
	{
		ImportResourceCalendars_Click(sender!, new RoutedEventArgs());
	}

	private void ScheduleBoard_ImportResourceCalendarExceptionsRequested(object? sender, EventArgs e)
	{
		ImportResourceCalendarExceptions_Click(sender!, new RoutedEventArgs());
	}

	private void ScheduleBoard_ImportWorkPackagesRequested(object? sender, EventArgs e)
	{
		ImportWorkPackages_Click(sender!, new RoutedEventArgs());
	}

	private void ScheduleBoard_ImportTasksRequested(object? sender, EventArgs e)
	{
		ImportTasks_Click(sender!, new RoutedEventArgs());
	}

	private void ScheduleBoard_ImportTaskProgressRequested(object? sender, EventArgs e)
	{
		ImportTaskProgress_Click(sender!, new RoutedEventArgs());
	}

	/// <summary>
	/// A workbook dropped on the board skips the file dialog and goes straight to parsing.
	/// </summary>
	private void ScheduleBoard_WorkbookDropped(object? sender, string path)
	{
		ImportSequenceWorkbook(path);
	}

	/// <summary>
	/// If the table window already exists, it is restored from minimized and brought forward
	/// instead of opening a second one. Otherwise a new window is created that is owned by this
	/// window and shares its view model.
	/// </summary>
	private void UndockDataTable_Click(object? sender, RoutedEventArgs e)
	{
		if (_dataTableWindow is not null)
		{
			if (_dataTableWindow.WindowState == WindowState.Minimized)
			{
				_dataTableWindow.WindowState = WindowState.Normal;
			}

			_dataTableWindow.Activate();
			return;
		}

		// Clears the in-window table mode. ShouldIgnoreTimelineShortcut reads this flag, so board
		// shortcuts work in the main window again while the table sits in its own window.
		ViewModel.IsDataTableMode = false;

		_dataTableWindow = new DataTableWindow
		{
			Owner = this,
			DataContext = ViewModel
		};

		_dataTableWindow.Closed += (_, _) =>
		{
			_dataTableWindow = null;
		};
		_dataTableWindow.Show();
		_dataTableWindow.Activate();
	}

	private void OpenWorkspace_Click(object sender, RoutedEventArgs e)
	{
		// A null path means the dialog was canceled, and nothing changes.
		var path = DesktopFileDialogService.PickWorkspaceToOpen(this);
		if (path is null)
		{
			return;
		}

		// The status text is set only after OpenWorkspace returns. A failure leaves RunFileStep's
		// error text in the status instead.
		RunFileStep($"Could not open {System.IO.Path.GetFileName(path)}", "Open Error", () =>
		{
			_workspaceService.OpenWorkspace(path);
			ViewModel.WorkflowStatusText = $"Opened {System.IO.Path.GetFileName(path)}. This is now the active workspace.";
		});
	}

	private void SaveWorkspaceAs_Click(object sender, RoutedEventArgs e)
	{
		// The string is only the suggested file name in the save dialog. The chosen path is what
		// gets written.
		var path = DesktopFileDialogService.PickWorkspaceToSave(this, "sequenceboard-schedule.bsched");
		if (path is null)
		{
			return;
		}

		RunFileStep($"Could not save {System.IO.Path.GetFileName(path)}", "Save Error", () =>
		{
			_workspaceService.SaveWorkspaceAs(path);
			ViewModel.WorkflowStatusText = $"Saved {System.IO.Path.GetFileName(path)}. Future Save uses this workspace file.";
		});
	}

	/// <summary>
	/// A file step that fails, such as a file another program holds open, is reported in the
	/// status text and a message box instead of ending the app.
	/// </summary>
	private void RunFileStep(string failureText, string title, Action step)
	{
		try
		{
			step();
		}
		catch (Exception exception)
		{
			ViewModel.WorkflowStatusText = $"{failureText}: {exception.Message}";
			MessageBox.Show(this, exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void ExportTasks_Click(object sender, RoutedEventArgs e)
	{
		// The status text uses the view model's TaskCount rather than counting the exported list.
		ExportCsv(
			"tasks.csv",
			path => _csvService.ExportTasks(path, _workspaceService.CurrentWorkspace.Tasks),
			path => $"Exported {ViewModel.TaskCount} tasks to {System.IO.Path.GetFileName(path)}.");
	}

	private void ExportResources_Click(object sender, RoutedEventArgs e)
	{
		ExportCsv(
			"resources.csv",
			path => _csvService.ExportResources(path, _workspaceService.CurrentWorkspace.Resources),
			path => $"Exported {ViewModel.ResourceCount} resources to {System.IO.Path.GetFileName(path)}.");
	}

	private void ExportWorkPackages_Click(object sender, RoutedEventArgs e)
	{
		ExportCsv(
			"work-packages.csv",
			path => _csvService.ExportWorkPackages(path, _workspaceService.CurrentWorkspace.WorkPackages),
			path => $"Exported {ViewModel.WorkPackageCount} work packages to {System.IO.Path.GetFileName(path)}.");
	}

	private void ExportSchedule_Click(object sender, RoutedEventArgs e)
	{
		// The status text counts scheduled and unscheduled tasks in the workspace. For example, 10
		// tasks with 7 scheduled gives "with 7 scheduled and 3 unscheduled tasks".
		ExportCsv(
			"schedule.csv",
			path => _csvService.ExportSchedule(path, _workspaceService.CurrentWorkspace),
			path => $"Exported schedule review to {System.IO.Path.GetFileName(path)} with {_workspaceService.CurrentWorkspace.Tasks.Count(task => task.IsScheduled)} scheduled and {_workspaceService.CurrentWorkspace.Tasks.Count(task => !task.IsScheduled)} unscheduled tasks.");
	}

	private void ExportImportTemplate_Click(object sender, RoutedEventArgs e)
	{
		// A template suggests the same default file name as its data export, so a filled-in
		// template matches the names that folder import looks for.
		ExportCsv(
			"work-packages.csv",
			path => _csvService.ExportWorkPackageTemplate(path),
			path => $"Exported work package CSV template to {System.IO.Path.GetFileName(path)}.");
	}

	private void ExportResourceTemplate_Click(object sender, RoutedEventArgs e)
	{
		ExportCsv(
			"resources.csv",
			path => _csvService.ExportResourceTemplate(path),
			path => $"Exported resource CSV template to {System.IO.Path.GetFileName(path)}.");
	}

	private void ExportResourceCalendarTemplate_Click(object sender, RoutedEventArgs e)
	{
		ExportCsv(
			"resource-weekly-calendar.csv",
			path => _csvService.ExportResourceCalendarTemplate(path),
			path => $"Exported resource weekly calendar CSV template to {System.IO.Path.GetFileName(path)}.");
	}

	private void ExportResourceCalendarExceptionTemplate_Click(object sender, RoutedEventArgs e)
	{
		ExportCsv(
			"resource-calendar-exceptions.csv",
			path => _csvService.ExportResourceCalendarExceptionTemplate(path),
			path => $"Exported resource calendar exceptions CSV template to {System.IO.Path.GetFileName(path)}.");
	}

	private void ExportTaskTemplate_Click(object sender, RoutedEventArgs e)
	{
		ExportCsv(
			"tasks.csv",
			path => _csvService.ExportTaskTemplate(path),
			path => $"Exported task CSV template to {System.IO.Path.GetFileName(path)}.");
	}

	/// <summary>
	/// Shared export path. A canceled dialog returns early, and the status text is built only after
	/// the export returns. A failed export goes through RunFileStep and shows its error instead.
	/// </summary>
	private void ExportCsv(string fileName, Action<string> export, Func<string, string> buildStatus)
	{
		var path = DesktopFileDialogService.PickCsvToSave(this, fileName);
		if (path is null)
		{
			return;
		}

		RunFileStep($"Could not export {System.IO.Path.GetFileName(path)}", "Export Error", () =>
		{
			export(path);
			ViewModel.WorkflowStatusText = buildStatus(path);
		});
	}

	/// <summary>
	/// Parses every recognized CSV in the chosen folder and only opens a preview. Nothing changes
	/// in the workspace until the user applies the preview.
	/// </summary>
	private void ImportAllCsvsFromFolder_Click(object sender, RoutedEventArgs e)
	{
		var folderPath = DesktopFileDialogService.PickFolder(this, "Select the folder containing SequenceBoard CSV import files");
		if (folderPath is null)
		{
			return;
		}

		try
		{
			var data = BuildFolderImportData(folderPath);
			// If all six lists came back empty, the status lists the expected file names and no
			// preview opens.
			if (!HasImportData(data))
			{
				ViewModel.WorkflowStatusText =
					"No matching SequenceBoard CSV import files were found. Expected resources.csv, resource-weekly-calendar.csv, resource-calendar-exceptions.csv, work-packages.csv, tasks.csv, or task-progress.csv.";
				return;
			}

			OpenImportPreview(new PendingSequenceImport($"CSV folder: {folderPath}", "Imported CSV folder in sequence", data));
		}
		catch (Exception exception)
		{
			ViewModel.WorkflowStatusText = BuildImportErrorStatus("CSV folder", exception);
			MessageBox.Show(this, exception.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// Parses in a fixed order: resources, weekly calendars, calendar exceptions, work packages,
	/// tasks, then progress. A missing file gives an empty list. The first file that fails to parse
	/// stops the build with an error naming the data kind and the file.
	/// </summary>
	private SequenceWorkbookImportData BuildFolderImportData(string folderPath)
	{
		// Names are tried in the order given. If both resources.csv and resource.csv exist, only
		// resources.csv is read.
		var resourcesPath = FindImportFile(folderPath, "resources.csv", "resource.csv");
		var resources =
			resourcesPath is null
				? Array.Empty<Resource>()
				: ParseFolderStep("resources", resourcesPath, () => _csvService.ImportResources(resourcesPath));

		var calendarsPath = FindImportFile(folderPath, "resource-weekly-calendar.csv", "resource-weekly-calendars.csv", "resource-calendar.csv", "resource-calendars.csv");
		var resourceCalendars =
			calendarsPath is null
				? Array.Empty<ResourceCalendarImportRow>()
				: ParseFolderStep(
					"resource weekly calendars",
					calendarsPath,
					() => _csvService.ImportResourceCalendars(calendarsPath));

		var exceptionsPath = FindImportFile(folderPath, "resource-calendar-exceptions.csv", "resource-calendar-exception.csv", "resource-exceptions.csv");
		var resourceCalendarExceptions =
			exceptionsPath is null
				? Array.Empty<ResourceCalendarExceptionImportRow>()
				: ParseFolderStep(
					"resource calendar exceptions",
					exceptionsPath,
					() => _csvService.ImportResourceCalendarExceptions(exceptionsPath));

		var workPackagesPath = FindImportFile(folderPath, "work-packages.csv", "workpackages.csv", "work-package.csv");
		var workPackages =
			workPackagesPath is null
				? Array.Empty<WorkPackage>()
				: ParseFolderStep("work packages", workPackagesPath, () => _csvService.ImportWorkPackages(workPackagesPath));

		var tasksPath = FindImportFile(folderPath, "tasks.csv", "task.csv");
		var tasks =
			tasksPath is null
				? Array.Empty<ScheduledTask>()
				: ParseFolderStep("tasks", tasksPath, () => _csvService.ImportTasks(tasksPath));

		var progressPath = FindImportFile(folderPath, "task-progress.csv", "progress.csv", "task-updates.csv");
		var taskProgress =
			progressPath is null
				? Array.Empty<TaskProgressImportRow>()
				: ParseFolderStep("task progress", progressPath, () => _csvService.ImportTaskProgress(progressPath));

		return new SequenceWorkbookImportData
		{
			Resources = resources,
			ResourceCalendars = resourceCalendars,
			ResourceCalendarExceptions = resourceCalendarExceptions,
			WorkPackages = workPackages,
			Tasks = tasks,
			TaskProgress = taskProgress
		};
	}

	/// <summary>
	/// Wraps a parse failure in an InvalidOperationException that names the data kind and the file
	/// name. The original exception is kept as the inner exception.
	/// </summary>
	private static IReadOnlyList<T> ParseFolderStep<T>(
		string importName,
		string path,
		Func<IReadOnlyList<T>> parse)
	{
		try
		{
			return parse();
		}
		catch (Exception exception)
		{
			throw new InvalidOperationException(
				$"Import failed while reading {importName} from {System.IO.Path.GetFileName(path)}: {exception.Message}",
				exception);
		}
	}

	/// <summary>
	/// Returns true if at least one of the six lists has a row.
	/// </summary>
	private static bool HasImportData(SequenceWorkbookImportData data)
	{
		return data.Resources.Count > 0 ||
			data.ResourceCalendars.Count > 0 ||
			data.ResourceCalendarExceptions.Count > 0 ||
			data.WorkPackages.Count > 0 ||
			data.Tasks.Count > 0 ||
			data.TaskProgress.Count > 0;
	}

	/// <summary>
	/// If nothing is pending, the preview is closed and the status says so. Otherwise the stored
	/// Data is applied. The preview closes whether the apply succeeds or fails, and finally always
	/// clears the pending import.
	/// </summary>
	private void ViewModel_ApplyImportPreviewRequested(object? sender, EventArgs e)
	{
		if (_pendingImportPreview is null)
		{
			ViewModel.CloseImportPreview();
			ViewModel.WorkflowStatusText = "No import preview is pending.";
			return;
		}

		try
		{
			// Steps run one after another, so if a later step throws, the steps before it have
			// already run.
			var importedNames = ApplySequenceImport(_pendingImportPreview.Data);
			ViewModel.CloseImportPreview();
			// For example, 3 resources and 1 task give "<prefix>: 3 resources, 1 task.", followed
			// by any validation hint. An empty name list reports that nothing was recognized.
			ViewModel.WorkflowStatusText =
				importedNames.Count == 0
					? $"No recognized SequenceBoard import data was found in {_pendingImportPreview.SourceLabel}."
					: WithValidationHint($"{_pendingImportPreview.CompletedStatusPrefix}: {string.Join(", ", importedNames)}.");
		}
		catch (Exception exception)
		{
			ViewModel.CloseImportPreview();
			ViewModel.WorkflowStatusText = BuildImportErrorStatus(_pendingImportPreview.SourceLabel, exception);
			MessageBox.Show(this, exception.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		finally
		{
			_pendingImportPreview = null;
		}
	}

	/// <summary>
	/// The import is stored before the preview is built, so the apply event can find it later.
	/// </summary>
	private void OpenImportPreview(PendingSequenceImport pendingImport)
	{
		_pendingImportPreview = pendingImport;
		var preview = _workspaceService.BuildImportPreview(pendingImport.Data, pendingImport.SourceLabel);
		ViewModel.OpenImportPreview(preview);
	}

	/// <summary>
	/// Applies only the non-empty lists, always in the order resources, calendars, exceptions, work
	/// packages, tasks, progress. Each entry reports the count returned by the workspace service,
	/// which can differ from the number of parsed rows.
	/// </summary>
	private List<string> ApplySequenceImport(SequenceWorkbookImportData data)
	{
		var importedNames = new List<string>();

		if (data.Resources.Count > 0)
		{
			var importedCount = ImportPreviewStep(
				"resources",
				() => _workspaceService.ImportResources(data.Resources));
			// The plural suffix is dropped only when the count is exactly 1: 1 gives "1 resource",
			// while 0 or 2 gives "resources".
			importedNames.Add($"{importedCount} resource{(importedCount == 1 ? string.Empty : "s")}");
		}

		if (data.ResourceCalendars.Count > 0)
		{
			var importedCount = ImportPreviewStep(
				"resource weekly calendars",
				() => _workspaceService.ImportResourceCalendars(data.ResourceCalendars));
			importedNames.Add($"{importedCount} calendar row{(importedCount == 1 ? string.Empty : "s")}");
		}

		if (data.ResourceCalendarExceptions.Count > 0)
		{
			var importedCount = ImportPreviewStep(
				"resource calendar exceptions",
				() => _workspaceService.ImportResourceCalendarExceptions(data.ResourceCalendarExceptions));
			importedNames.Add($"{importedCount} exception{(importedCount == 1 ? string.Empty : "s")}");
		}

		if (data.WorkPackages.Count > 0)
		{
			var importedCount = ImportPreviewStep("work packages", () => _workspaceService.ImportWorkPackages(data.WorkPackages));
			importedNames.Add($"{importedCount} work package{(importedCount == 1 ? string.Empty : "s")}");
		}

		if (data.Tasks.Count > 0)
		{
			var importedCount = ImportPreviewStep("tasks", () => _workspaceService.ImportTasks(data.Tasks));
			importedNames.Add($"{importedCount} task{(importedCount == 1 ? string.Empty : "s")}");
		}

		if (data.TaskProgress.Count > 0)
		{
			var importedCount = ImportPreviewStep("task progress", () => _workspaceService.ImportTaskProgress(data.TaskProgress));
			importedNames.Add($"{importedCount} progress update{(importedCount == 1 ? string.Empty : "s")}");
		}

		return importedNames;
	}

	/// <summary>
	/// Wraps a failure in an InvalidOperationException whose message names the step, keeping the
	/// original exception as the inner exception.
	/// </summary>
	private static int ImportPreviewStep(string importName, Func<int> import)
	{
		try
		{
			return import();
		}
		catch (Exception exception)
		{
			throw new InvalidOperationException($"Import failed while applying {importName}: {exception.Message}", exception);
		}
	}

	/// <summary>
	/// Combines each name with the folder and returns the first path that exists, in the order
	/// given, or null if none does.
	/// </summary>
	private static string? FindImportFile(string folderPath, params string[] fileNames)
	{
		return fileNames
			.Select(fileName => System.IO.Path.Combine(folderPath, fileName))
			.FirstOrDefault(System.IO.File.Exists);
	}

	/// <summary>
	/// Each single-CSV import fills just one list of the import data.
	/// </summary>
	private void ImportResources_Click(object sender, RoutedEventArgs e)
	{
		ImportCsvWithPreview(
			"resources",
			path => new SequenceWorkbookImportData
			{
				Resources = _csvService.ImportResources(path)
			},
			path => $"Imported resources from {System.IO.Path.GetFileName(path)}");
	}

	/// <summary>
	/// A workbook can fill all six lists at once. If none of its sheets are recognized, the status
	/// names the expected sheets and no preview opens.
	/// </summary>
	private void ImportSequenceWorkbook(string path)
	{
		var fileName = System.IO.Path.GetFileName(path);
		try
		{
			var data = _csvService.ImportSequenceWorkbook(path);
			if (!HasImportData(data))
			{
				ViewModel.WorkflowStatusText = $"No recognized SequenceBoard import sheets were found in {fileName}. Expected sheets: Resources, Resource Weekly Calendar, Resource Calendar Exceptions, Work Packages, Tasks, and Task Progress.";
				return;
			}

			OpenImportPreview(new PendingSequenceImport($"Workbook: {fileName}", $"Imported workbook {fileName} in sequence", data));
		}
		catch (Exception exception)
		{
			ViewModel.WorkflowStatusText = BuildImportErrorStatus("workbook", exception);
			MessageBox.Show(this, exception.Message, "Workbook Import Error", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void ImportResourceCalendars_Click(object sender, RoutedEventArgs e)
	{
		ImportCsvWithPreview(
			"resource weekly calendars",
			path => new SequenceWorkbookImportData
			{
				ResourceCalendars = _csvService.ImportResourceCalendars(path)
			},
			path => $"Imported resource weekly calendars from {System.IO.Path.GetFileName(path)}");
	}

	private void ImportResourceCalendarExceptions_Click(object sender, RoutedEventArgs e)
	{
		ImportCsvWithPreview(
			"resource calendar exceptions",
			path => new SequenceWorkbookImportData
			{
				ResourceCalendarExceptions = _csvService.ImportResourceCalendarExceptions(path)
			},
			path => $"Imported resource calendar exceptions from {System.IO.Path.GetFileName(path)}");
	}

	private void ImportWorkPackages_Click(object sender, RoutedEventArgs e)
	{
		ImportCsvWithPreview(
			"work packages",
			path => new SequenceWorkbookImportData
			{
				WorkPackages = _csvService.ImportWorkPackages(path)
			},
			path => $"Imported work packages from {System.IO.Path.GetFileName(path)}");
	}

	private void ImportTasks_Click(object sender, RoutedEventArgs e)
	{
		ImportCsvWithPreview(
			"tasks",
			path => new SequenceWorkbookImportData
			{
				Tasks = _csvService.ImportTasks(path)
			},
			path => $"Imported tasks from {System.IO.Path.GetFileName(path)}");
	}

	private void ImportTaskProgress_Click(object sender, RoutedEventArgs e)
	{
		ImportCsvWithPreview(
			"task progress",
			path => new SequenceWorkbookImportData
			{
				TaskProgress = _csvService.ImportTaskProgress(path)
			},
			path => $"Imported task progress from {System.IO.Path.GetFileName(path)}");
	}

	/// <summary>
	/// Shared single-CSV import. A canceled dialog returns early. The completion prefix is built
	/// now from the path and shown later, after the preview is applied.
	/// </summary>
	private void ImportCsvWithPreview(
		string importName,
		Func<string, SequenceWorkbookImportData> parse,
		Func<string, string> buildCompletedPrefix)
	{
		var path = DesktopFileDialogService.PickCsvToOpen(this);
		if (path is null)
		{
			return;
		}

		try
		{
			var data = parse(path);
			if (!HasImportData(data))
			{
				ViewModel.WorkflowStatusText = $"No rows were found in {System.IO.Path.GetFileName(path)} for {importName}.";
				return;
			}

			OpenImportPreview(new PendingSequenceImport($"CSV: {System.IO.Path.GetFileName(path)}", buildCompletedPrefix(path), data));
		}
		catch (Exception exception)
		{
			ViewModel.WorkflowStatusText = BuildImportErrorStatus(importName, exception);
			MessageBox.Show(this, exception.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// A null result leaves the current status text unchanged.
	/// </summary>
	private void ScoreCurrentScheduleAgainstBenchmark_Click(object sender, RoutedEventArgs e)
	{
		var result = DesktopBenchmarkScoreService.ScoreCurrentSchedule(this, _workspaceService);
		if (result is not null)
		{
			ViewModel.WorkflowStatusText = result;
		}
	}

	/// <summary>
	/// The validation count is read after the import steps have run. A count of 0 or less adds
	/// nothing, and 2 adds " Review 2 validation issues before scheduling."
	/// </summary>
	private string WithValidationHint(string message)
	{
		if (ViewModel.ValidationMessageCount <= 0)
		{
			return message;
		}

		return $"{message} Review {ViewModel.ValidationMessageCount} validation issue{(ViewModel.ValidationMessageCount == 1 ? string.Empty : "s")} before scheduling.";
	}

	/// <summary>
	/// The same message format is used for parse errors and apply errors, so the exception text
	/// from the wrapping steps ends up in the status.
	/// </summary>
	private static string BuildImportErrorStatus(string importName, Exception exception)
	{
		return $"Could not import {importName}. Fix the row named in the error, then import again. {exception.Message}";
	}

	private void TimelineZoomIn_Click(object sender, RoutedEventArgs e)
	{
		ScheduleBoard.ZoomTimelineIn(true);
	}

	private void TimelineZoomOut_Click(object sender, RoutedEventArgs e)
	{
		ScheduleBoard.ZoomTimelineOut(true);
	}

	private void RowHeightZoomIn_Click(object sender, RoutedEventArgs e)
	{
		ScheduleBoard.ZoomRowsIn();
	}

	private void RowHeightZoomOut_Click(object sender, RoutedEventArgs e)
	{
		ScheduleBoard.ZoomRowsOut();
	}

	private void ResetBoardZoom_Click(object sender, RoutedEventArgs e)
	{
		ScheduleBoard.ResetBoardZoom();
	}

	/// <summary>
	/// Only Escape is handled here. The work package form is checked first, so if both forms are
	/// open, one Escape closes only that form.
	/// </summary>
	private bool TryHandleQuickCreateShortcut(KeyEventArgs e)
	{
		if (e.Key != Key.Escape)
		{
			return false;
		}

		if (ViewModel.IsQuickCreateWorkPackageOpen)
		{
			ViewModel.CancelQuickCreateWorkPackageCommand.Execute(null);
			return true;
		}

		if (ViewModel.IsQuickCreateResourceOpen)
		{
			ViewModel.CancelQuickCreateResourceCommand.Execute(null);
			return true;
		}

		return false;
	}

	/// <summary>
	/// On key up, the board's Alt handling runs with no focus check, unlike the key-down path.
	/// </summary>
	private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
	{
		if (TryHandleScheduleBoardAltKey(e))
		{
			e.Handled = true;
		}
	}

	/// <summary>
	/// Order matters. Escape closes quick-create even while a text box has focus. The other
	/// shortcuts are skipped when an input control has focus, so typing "P" or "+" in a field is
	/// not taken as a board command, and while the data table hides the board.
	/// </summary>
	private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (TryHandleQuickCreateShortcut(e))
		{
			e.Handled = true;
			return;
		}

		if (ShouldIgnoreTimelineShortcut())
		{
			return;
		}

		if (TryToggleBoardFocusMode(e))
		{
			e.Handled = true;
			return;
		}

		if (TryHandleScheduleBoardAltKey(e))
		{
			e.Handled = true;
			return;
		}

		if (TryToggleRelatedWorkView(e))
		{
			e.Handled = true;
			return;
		}

		// The modifiers are read from the Keyboard class rather than from the event. Because the
		// Control checks come first, Ctrl+Alt+Plus zooms the timeline and does not change row
		// height.
		var controlDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
		var shiftDown = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
		var altDown = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

		if (controlDown && e.Key is Key.OemPlus or Key.Add)
		{
			TimelineZoomIn_Click(sender, e);
			e.Handled = true;
			return;
		}

		if (controlDown && e.Key is Key.OemMinus or Key.Subtract)
		{
			TimelineZoomOut_Click(sender, e);
			e.Handled = true;
			return;
		}

		if (controlDown && e.Key is Key.D0 or Key.NumPad0)
		{
			ResetBoardZoom_Click(sender, e);
			e.Handled = true;
			return;
		}

		if (altDown && e.Key is Key.OemPlus or Key.Add)
		{
			RowHeightZoomIn_Click(sender, e);
			e.Handled = true;
			return;
		}

		if (altDown && e.Key is Key.OemMinus or Key.Subtract)
		{
			RowHeightZoomOut_Click(sender, e);
			e.Handled = true;
			return;
		}

		// Ctrl+Left moves a task 15 minutes earlier, and Ctrl+Shift+Left moves it 60 minutes. With
		// no scheduled task selected, the key is left unhandled and keeps its normal behavior.
		if (controlDown && e.Key == Key.Left)
		{
			if (TryNudgeSelectedTask(shiftDown ? -60 : -15))
			{
				e.Handled = true;
				return;
			}
		}

		if (controlDown && e.Key == Key.Right)
		{
			if (TryNudgeSelectedTask(shiftDown ? 60 : 15))
			{
				e.Handled = true;
				return;
			}
		}

		// Delete is consumed only when a scheduled task is selected. Otherwise it passes through
		// to the focused control.
		if (e.Key == Key.Delete && TryUnscheduleSelectedTask())
		{
			e.Handled = true;
		}
	}

	private bool TryHandleScheduleBoardAltKey(KeyEventArgs e)
	{
		return ScheduleBoard.TryHandleScheduleBoardAltKey(e);
	}

	/// <summary>
	/// Matches F11 with no modifiers, or exactly Ctrl+Shift+F. Ctrl+Shift+Alt+F does not match.
	/// </summary>
	private bool TryToggleBoardFocusMode(KeyEventArgs e)
	{
		var isPlainF11 = e.Key == Key.F11 && Keyboard.Modifiers == ModifierKeys.None;
		var isControlShiftF = e.Key == Key.F && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift);
		if (!isPlainF11 && !isControlShiftF)
		{
			return false;
		}

		ViewModel.ToggleBoardFocusModeCommand.Execute(null);
		return true;
	}

	/// <summary>
	/// Matches only a bare P. Shift+P and other combinations pass through.
	/// </summary>
	private bool TryToggleRelatedWorkView(KeyEventArgs e)
	{
		if (Keyboard.Modifiers != ModifierKeys.None || e.Key != Key.P)
		{
			return false;
		}

		ViewModel.ToggleRelatedWorkView();
		return true;
	}

	/// <summary>
	/// Returns true even when the nudge throws, so the key is consumed once the error has been
	/// shown.
	/// </summary>
	private bool TryNudgeSelectedTask(int minutes)
	{
		if (ViewModel.SelectedTask is not { IsScheduled: true })
		{
			return false;
		}

		try
		{
			ViewModel.NudgeSelectedTaskByMinutes(minutes);
			return true;
		}
		catch (Exception exception)
		{
			MessageBox.Show(this, exception.Message, "Scheduling Error", MessageBoxButton.OK, MessageBoxImage.Warning);
			return true;
		}
	}

	/// <summary>
	/// Only a selected task that is already scheduled can be unscheduled. Unscheduled or missing
	/// selections return false.
	/// </summary>
	private bool TryUnscheduleSelectedTask()
	{
		if (ViewModel.SelectedTask is not { IsScheduled: true } selectedTask)
		{
			return false;
		}

		ViewModel.HandleUnschedule(selectedTask.TaskId);
		return true;
	}

	/// <summary>
	/// The focused element is the logical focus within this window. Board shortcuts are skipped
	/// when the focus is in any of the listed input controls or while table mode is on.
	/// </summary>
	private bool ShouldIgnoreTimelineShortcut()
	{
		var focused = FocusManager.GetFocusedElement(this);
		return ViewModel.IsDataTableMode || focused is TextBoxBase or PasswordBox or ComboBox or DatePicker or CheckBox;
	}

	/// <summary>
	/// Re-applies the theme brushes whenever AppTheme changes, using the same in-place brush
	/// updates as at startup.
	/// </summary>
	private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (string.Equals(e.PropertyName, nameof(MainWindowViewModel.AppTheme), StringComparison.Ordinal))
		{
			ApplyAppTheme(ViewModel.AppTheme);
		}
	}

	private void FocusSelectedTaskInTimeline()
	{
		ScheduleBoard.FocusSelectedTaskInTimeline();
	}

	/// <summary>
	/// SourceLabel appears in the preview and in error text. CompletedStatusPrefix starts the
	/// success status shown after apply.
	/// </summary>
	private sealed record PendingSequenceImport(
		string SourceLabel,
		string CompletedStatusPrefix,
		SequenceWorkbookImportData Data);

	/// <summary>
	/// The 22 colors map to resource keys in ApplyAppTheme by name. Entries built with FromArgb
	/// carry their own alpha, so those brushes are partly transparent.
	/// </summary>
	private readonly record struct AppThemePalette(
		Color Window,
		Color Surface,
		Color SurfaceAlt,
		Color SubtleBorder,
		Color PrimaryText,
		Color MutedText,
		Color Accent,
		Color AccentSurface,
		Color Warning,
		Color Error,
		Color Success,
		Color Frozen,
		Color HoverSurface,
		Color SelectedSurface,
		Color Focus,
		Color Disabled,
		Color WarningSurface,
		Color ErrorSurface,
		Color FrozenSurface,
		Color InfoSurface,
		Color QueuePriority,
		Color SubtleOverlay)
	{
		/// <summary>
		/// Values are positional and must follow the record's parameter order. Swapping two lines
		/// swaps which brush key gets which color.
		/// </summary>
		public static AppThemePalette Light { get; } = new(
			Color.FromRgb(246, 242, 234),
			Color.FromRgb(255, 253, 252),
			Color.FromRgb(249, 245, 239),
			Color.FromRgb(216, 208, 198),
			Color.FromRgb(47, 49, 47),
			Color.FromRgb(111, 114, 107),
			Color.FromRgb(46, 94, 116),
			Color.FromRgb(232, 240, 243),
			Color.FromRgb(194, 135, 60),
			Color.FromRgb(178, 80, 69),
			Color.FromRgb(95, 138, 96),
			Color.FromRgb(151, 147, 142),
			Color.FromRgb(243, 239, 231),
			Color.FromRgb(233, 240, 243),
			Color.FromRgb(107, 143, 161),
			Color.FromRgb(168, 162, 154),
			Color.FromArgb(30, 244, 225, 203),
			Color.FromArgb(32, 235, 202, 196),
			Color.FromArgb(28, 219, 215, 210),
			Color.FromArgb(17, 34, 85, 102),
			Color.FromRgb(233, 209, 192),
			Color.FromArgb(20, 255, 255, 255));

		/// <summary>
		/// Follows the same positional order as Light, so both palettes feed the same keys.
		/// </summary>
		public static AppThemePalette Dark { get; } = new(
			Color.FromRgb(17, 19, 21),
			Color.FromRgb(26, 29, 32),
			Color.FromRgb(35, 39, 43),
			Color.FromRgb(58, 65, 71),
			Color.FromRgb(232, 236, 239),
			Color.FromRgb(169, 177, 184),
			Color.FromRgb(100, 181, 200),
			Color.FromRgb(24, 58, 67),
			Color.FromRgb(229, 179, 107),
			Color.FromRgb(224, 113, 103),
			Color.FromRgb(129, 199, 132),
			Color.FromRgb(156, 163, 175),
			Color.FromRgb(44, 51, 56),
			Color.FromRgb(32, 63, 72),
			Color.FromRgb(136, 199, 216),
			Color.FromRgb(109, 116, 123),
			Color.FromArgb(40, 229, 179, 107),
			Color.FromArgb(42, 224, 113, 103),
			Color.FromArgb(36, 156, 163, 175),
			Color.FromArgb(34, 100, 181, 200),
			Color.FromRgb(75, 61, 49),
			Color.FromArgb(42, 255, 255, 255));
	}
}
