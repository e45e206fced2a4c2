using System.Windows;
using BasicScheduling.Application;
using BasicScheduling.Application.ViewModels;
using BasicScheduling.Infrastructure;

namespace BasicScheduling.Desktop;

public partial class App : System.Windows.Application
{
	/// <summary>
	/// MainWindow has no parameterless constructor, so it is built here rather than through a
	/// StartupUri. The workspace is opened before the view model is made, since its constructor
	/// reads the workspace once.
	/// </summary>
	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		var settingsStore = new JsonAppSettingsStore();
		var workspaceService = new SchedulingWorkspaceService(new SqliteWorkspaceRepository(), settingsStore);
		// Loading a missing path would create an empty database there, so only an existing file is opened.
		var lastWorkspacePath = settingsStore.LoadLastWorkspacePath();
		if (!string.IsNullOrWhiteSpace(lastWorkspacePath) && System.IO.File.Exists(lastWorkspacePath))
		{
			workspaceService.OpenWorkspace(lastWorkspacePath);
		}
		else
		{
			workspaceService.CreateNewWorkspace();
		}

		var viewModel = new MainWindowViewModel(workspaceService);
		MainWindow = new MainWindow(viewModel, workspaceService, new CsvImportExportService());
		MainWindow.Show();
	}
}
