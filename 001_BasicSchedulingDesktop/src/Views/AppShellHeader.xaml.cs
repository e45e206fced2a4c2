/*
 * A title bar and File menu that forward clicks to the window. Menu items with a view-model
 * command bind it in XAML. Each other item's click handler raises a public event of the matching
 * name, with this control as the sender and the original event arguments. The window subscribes
 * and runs the work with its own services.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BasicScheduling.Desktop.Views;

/// <summary>
/// Title bar and File menu. Menu items with a view-model command bind it; the rest raise an event
/// for the window's handler of the same name, since the work needs the window's services.
/// </summary>
public partial class AppShellHeader : UserControl
{
	public AppShellHeader()
	{
		// Wires the XAML click handlers below to the menu items and caption buttons.
		InitializeComponent();
	}

	public event RoutedEventHandler? MinimizeWindowClick;
	public event RoutedEventHandler? MaximizeRestoreWindowClick;
	public event RoutedEventHandler? CloseWindowClick;
	/// <summary>
	/// Passes the mouse arguments through, so the window's handler sees the pressed button and
	/// pointer position.
	/// </summary>
	public event MouseButtonEventHandler? CaptionDragAreaMouseLeftButtonDown;
	public event RoutedEventHandler? OpenWorkspaceClick;
	public event RoutedEventHandler? SaveWorkspaceAsClick;
	/// <summary>
	/// Import events, one per data kind, plus one for a whole folder of CSV files.
	/// </summary>
	public event RoutedEventHandler? ImportAllCsvsFromFolderClick;
	public event RoutedEventHandler? ImportResourcesClick;
	public event RoutedEventHandler? ImportResourceCalendarsClick;
	public event RoutedEventHandler? ImportResourceCalendarExceptionsClick;
	public event RoutedEventHandler? ImportWorkPackagesClick;
	public event RoutedEventHandler? ImportTasksClick;
	public event RoutedEventHandler? ImportTaskProgressClick;
	/// <summary>
	/// Export events for the data sets and the schedule.
	/// </summary>
	public event RoutedEventHandler? ExportTasksClick;
	public event RoutedEventHandler? ExportResourcesClick;
	public event RoutedEventHandler? ExportWorkPackagesClick;
	public event RoutedEventHandler? ExportScheduleClick;
	/// <summary>
	/// Template export events, for the combined import template and one per data kind.
	/// </summary>
	public event RoutedEventHandler? ExportImportTemplateClick;
	public event RoutedEventHandler? ExportResourceTemplateClick;
	public event RoutedEventHandler? ExportResourceCalendarTemplateClick;
	public event RoutedEventHandler? ExportResourceCalendarExceptionTemplateClick;
	public event RoutedEventHandler? ExportTaskTemplateClick;
	/// <summary>
	/// The window's handler for this can pass its own window and workspace service to
	/// DesktopBenchmarkScoreService.ScoreCurrentSchedule.
	/// </summary>
	public event RoutedEventHandler? ScoreCurrentScheduleAgainstBenchmarkClick;
	public event RoutedEventHandler? UndockDataTableClick;

	/// <summary>
	/// Each handler re-raises its event with this control as the sender and the same event
	/// arguments. An event with no subscriber makes its click do nothing.
	/// </summary>
	private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => MinimizeWindowClick?.Invoke(this, e);
	private void MaximizeRestoreWindow_Click(object sender, RoutedEventArgs e) => MaximizeRestoreWindowClick?.Invoke(this, e);
	private void CloseWindow_Click(object sender, RoutedEventArgs e) => CloseWindowClick?.Invoke(this, e);
	private void CaptionDragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CaptionDragAreaMouseLeftButtonDown?.Invoke(this, e);
	private void OpenWorkspace_Click(object sender, RoutedEventArgs e) => OpenWorkspaceClick?.Invoke(this, e);
	private void SaveWorkspaceAs_Click(object sender, RoutedEventArgs e) => SaveWorkspaceAsClick?.Invoke(this, e);
	private void ImportAllCsvsFromFolder_Click(object sender, RoutedEventArgs e) => ImportAllCsvsFromFolderClick?.Invoke(this, e);
	private void ImportResources_Click(object sender, RoutedEventArgs e) => ImportResourcesClick?.Invoke(this, e);
	private void ImportResourceCalendars_Click(object sender, RoutedEventArgs e) => ImportResourceCalendarsClick?.Invoke(this, e);
	private void ImportResourceCalendarExceptions_Click(object sender, RoutedEventArgs e) => ImportResourceCalendarExceptionsClick?.Invoke(this, e);
	private void ImportWorkPackages_Click(object sender, RoutedEventArgs e) => ImportWorkPackagesClick?.Invoke(this, e);
	private void ImportTasks_Click(object sender, RoutedEventArgs e) => ImportTasksClick?.Invoke(this, e);
	private void ImportTaskProgress_Click(object sender, RoutedEventArgs e) => ImportTaskProgressClick?.Invoke(this, e);
	private void ExportTasks_Click(object sender, RoutedEventArgs e) => ExportTasksClick?.Invoke(this, e);
	private void ExportResources_Click(object sender, RoutedEventArgs e) => ExportResourcesClick?.Invoke(this, e);
	private void ExportWorkPackages_Click(object sender, RoutedEventArgs e) => ExportWorkPackagesClick?.Invoke(this, e);
	private void ExportSchedule_Click(object sender, RoutedEventArgs e) => ExportScheduleClick?.Invoke(this, e);
	private void ExportImportTemplate_Click(object sender, RoutedEventArgs e) => ExportImportTemplateClick?.Invoke(this, e);
	private void ExportResourceTemplate_Click(object sender, RoutedEventArgs e) => ExportResourceTemplateClick?.Invoke(this, e);
	private void ExportResourceCalendarTemplate_Click(object sender, RoutedEventArgs e) => ExportResourceCalendarTemplateClick?.Invoke(this, e);
	private void ExportResourceCalendarExceptionTemplate_Click(object sender, RoutedEventArgs e) => ExportResourceCalendarExceptionTemplateClick?.Invoke(this, e);
	private void ExportTaskTemplate_Click(object sender, RoutedEventArgs e) => ExportTaskTemplateClick?.Invoke(this, e);
	private void ScoreCurrentScheduleAgainstBenchmark_Click(object sender, RoutedEventArgs e) => ScoreCurrentScheduleAgainstBenchmarkClick?.Invoke(this, e);
	private void UndockDataTable_Click(object sender, RoutedEventArgs e) => UndockDataTableClick?.Invoke(this, e);
}
