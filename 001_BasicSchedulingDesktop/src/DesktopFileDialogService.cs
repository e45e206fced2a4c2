using System.Windows;
using Microsoft.Win32;

namespace BasicScheduling.Desktop;

/// <summary>
/// Every picker returns the chosen path, or null when the dialog is cancelled.
/// </summary>
public static class DesktopFileDialogService
{
	private const string WorkspaceFilter = "SequenceBoard workspace (*.bsched)|*.bsched|All files (*.*)|*.*";
	private const string CsvFilter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";

	public static string? PickWorkspaceToOpen(Window owner) => PickFileToOpen(owner, WorkspaceFilter);

	public static string? PickWorkspaceToSave(Window owner, string defaultFileName) => PickFileToSave(owner, WorkspaceFilter, defaultFileName);

	public static string? PickCsvToOpen(Window owner) => PickFileToOpen(owner, CsvFilter);

	public static string? PickCsvToSave(Window owner, string defaultFileName) => PickFileToSave(owner, CsvFilter, defaultFileName);

	public static string? PickFolder(Window owner, string title)
	{
		var dialog = new OpenFolderDialog { Title = title };
		return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
	}

	public static string? PickFileToOpen(Window owner, string filter)
	{
		var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
		return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
	}

	/// <summary>
	/// The default file name also gives the extension added when the user types a name without one.
	/// </summary>
	private static string? PickFileToSave(Window owner, string filter, string defaultFileName)
	{
		var dialog = new SaveFileDialog
		{
			Filter = filter,
			FileName = defaultFileName,
			DefaultExt = System.IO.Path.GetExtension(defaultFileName),
			AddExtension = true,
			OverwritePrompt = true
		};
		return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
	}
}
