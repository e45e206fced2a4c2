using BasicScheduling.Application;
using BasicScheduling.Application.ViewModels;
using BasicScheduling.Infrastructure;

namespace BasicScheduling.Tests;

public sealed class ViewModelTests : TempDirectoryTest
{
    private static void QuickCreateWorkPackage(MainWindowViewModel viewModel, string name, params (string Name, string Minutes)[] rows)
    {
        viewModel.AddWorkPackageCommand.Execute(null);
        viewModel.QuickCreateWorkPackageName = name;
        for (var index = 0; index < rows.Length; index++)
        {
            if (index > 0)
            {
                viewModel.AddQuickCreateTaskRowCommand.Execute(null);
            }

            viewModel.QuickCreateTaskRows[index].Name = rows[index].Name;
            viewModel.QuickCreateTaskRows[index].DurationMinutes = rows[index].Minutes;
        }

        viewModel.CreateQuickWorkPackageCommand.Execute(null);
    }

    private static void QuickCreateResource(MainWindowViewModel viewModel, string name, string startHour = "8", string endHour = "17", string newTeam = "")
    {
        viewModel.AddResourceCommand.Execute(null);
        viewModel.QuickCreateResourceName = name;
        viewModel.QuickCreateResourceStartHour = startHour;
        viewModel.QuickCreateResourceEndHour = endHour;
        viewModel.QuickCreateResourceNewTeamName = newTeam;
        viewModel.CreateQuickResourceCommand.Execute(null);
    }

    [Fact]
    public void NewWorkspace_ShowsBoardPromptAndKeepsThemeAndPaletteInSettings()
    {
        new JsonAppSettingsStore(SettingsPath).SaveAppTheme(AppTheme.Dark);
        var viewModel = new MainWindowViewModel(NewService());

        Assert.True(viewModel.IsBoardSetupPromptVisible);
        Assert.Equal("Start your first schedule", viewModel.BoardSetupPromptTitle);
        Assert.True(viewModel.ShowBoardPromptDemoData && viewModel.ShowBoardPromptAddResource && viewModel.ShowBoardPromptAddWorkPackage);
        Assert.True(viewModel.IsWorkspaceEmpty);
        Assert.Equal("Unsaved schedule - use Save As to choose a workspace file.", viewModel.WorkspaceLocationText);
        Assert.True(viewModel.IsDarkTheme);

        viewModel.ToggleAppThemeCommand.Execute(null);
        viewModel.ApplyHighContrastPaletteCommand.Execute(null);
        var settings = new JsonAppSettingsStore(SettingsPath);
        Assert.Equal(AppTheme.Light, settings.LoadAppTheme());
        Assert.Equal(TimelinePalette.HighContrast().ScheduledBarColor, settings.LoadTimelinePalette().ScheduledBarColor);
    }

    [Fact]
    public void QuickCreate_RejectsInvalidInputAndCreatesWorkPackageAndResource()
    {
        var service = NewService();
        var viewModel = new MainWindowViewModel(service);

        QuickCreateWorkPackage(viewModel, " ", ("Cut", "60"));
        Assert.True(viewModel.IsQuickCreateWorkPackageOpen);
        Assert.Equal("Name is required.", viewModel.QuickCreateValidationMessage);
        Assert.Empty(service.CurrentWorkspace.WorkPackages);
        Assert.Empty(service.CurrentWorkspace.Tasks);

        QuickCreateWorkPackage(viewModel, "Order 7", ("Cut", "60"), ("Weld", "90"));
        Assert.False(viewModel.IsQuickCreateWorkPackageOpen);
        Assert.Equal("Order 7", Assert.Single(viewModel.WorkPackages).Name);
        Assert.Equal(["Cut", "Weld"], viewModel.UnscheduledTasks.Select(card => card.Name).Order());
        Assert.Equal((2, "Cut", "Order 7"), (viewModel.TaskCount, viewModel.SelectedTask?.Name, viewModel.SelectedWorkPackage?.Name));
        Assert.Equal(["Cut", "Weld"], viewModel.SelectedWorkPackageTasks.Select(task => task.Name));
        Assert.Equal("Start your first schedule - Add Capacity", viewModel.BoardSetupPromptTitle);

        QuickCreateResource(viewModel, "Ann", "17", "8");
        Assert.Equal("End hour must be after start hour.", viewModel.QuickCreateResourceValidationMessage);
        Assert.Empty(viewModel.Rows);

        QuickCreateResource(viewModel, "Ann", newTeam: "Welders");
        Assert.False(viewModel.IsQuickCreateResourceOpen);
        var row = Assert.Single(viewModel.Rows);
        Assert.Equal(("Ann", "Welders", true), (row.ResourceName, row.TeamName, row.IsActive));
        Assert.Equal(["Ungrouped", "Welders"], viewModel.TeamOptions.Select(option => option.Name));
        Assert.Equal("Ann", viewModel.SelectedResource?.Name);
        Assert.Null(viewModel.SelectedTask);
        Assert.Equal("Start your first schedule - Ready To Schedule", viewModel.BoardSetupPromptTitle);
        Assert.True(viewModel.ShowBoardPromptScheduleAll);
    }

    [Fact]
    public void ScheduleAll_DropAndUnschedule_RebuildTheBoard()
    {
        var service = NewService();
        var viewModel = new MainWindowViewModel(service);
        QuickCreateWorkPackage(viewModel, "Order 7", ("Cut", "60"), ("Weld", "90"));
        QuickCreateResource(viewModel, "Ann");
        QuickCreateResource(viewModel, "Bob");
        viewModel.SelectedTask = service.CurrentWorkspace.Tasks[0].Clone();

        viewModel.ScheduleAllCommand.Execute(null);
        Assert.Empty(viewModel.UnscheduledTasks);
        Assert.Equal(2, viewModel.Bars.Count);
        Assert.False(viewModel.IsBoardSetupPromptVisible);
        Assert.Equal(2, viewModel.OperationGridRows.Count(row => row.IsScheduled));
        Assert.StartsWith("Schedule All: scheduled 2 tasks.", viewModel.WorkflowStatusText);
        // The inspector's copy follows the change, so saving it keeps the new placement.
        viewModel.SaveSelectedTaskCommand.Execute(null);
        Assert.Equal(2, viewModel.Bars.Count);

        var weld = service.CurrentWorkspace.Tasks.Single(task => task.Name == "Weld");
        var bob = service.CurrentWorkspace.Resources.Single(resource => resource.Name == "Bob");
        var today = DateTime.Today;
        var dropAt = new DateTimeOffset(today.AddDays(14 + ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7).AddHours(10));
        viewModel.HandleTimelineDrop(weld.TaskId, bob.ResourceId, dropAt);
        viewModel.RefreshFromWorkspace();
        var bar = viewModel.Bars.Single(item => item.TaskId == weld.TaskId);
        Assert.Equal((bob.ResourceId, dropAt), (bar.ResourceId, bar.Start));
        Assert.Equal($"Moved \"Weld\" to Bob at {dropAt:MM/dd HH:mm}.", viewModel.WorkflowStatusText);
        Assert.True(viewModel.TimelineEnd >= bar.End);

        viewModel.HandleUnschedule(weld.TaskId);
        Assert.Equal("Weld", Assert.Single(viewModel.UnscheduledTasks).Name);
        Assert.DoesNotContain(viewModel.Bars, item => item.TaskId == weld.TaskId);
        Assert.Equal(weld.TaskId, viewModel.SelectedTask?.TaskId);
        Assert.Equal("Moved \"Weld\" back to Unscheduled.", viewModel.WorkflowStatusText);
    }

    [Fact]
    public void UndoRedo_NewSaveAsAndOpen_FollowTheSharedService()
    {
        var service = NewService();
        var viewModel = new MainWindowViewModel(service);
        Assert.False(viewModel.UndoCommand.CanExecute(null));
        QuickCreateWorkPackage(viewModel, "Order 7", ("Cut", "60"));

        viewModel.UndoCommand.Execute(null);
        Assert.Empty(viewModel.WorkPackages);
        Assert.Equal(0, viewModel.TaskCount);
        Assert.True(viewModel.RedoCommand.CanExecute(null));
        viewModel.RedoCommand.Execute(null);
        Assert.Equal("Order 7", Assert.Single(viewModel.WorkPackages).Name);
        Assert.Equal("Redid the last schedule change.", viewModel.WorkflowStatusText);

        var path = Path.Combine(TempDirectory, "plan.db");
        Assert.False(viewModel.SaveWorkspaceCommand.CanExecute(null));
        service.SaveWorkspaceAs(path);
        Assert.True(viewModel.SaveWorkspaceCommand.CanExecute(null));
        Assert.Equal($"Workspace: {path}", viewModel.WorkspaceLocationText);
        viewModel.SaveWorkspaceCommand.Execute(null);
        Assert.Equal("Saved plan.db.", viewModel.WorkflowStatusText);

        viewModel.NewWorkspaceCommand.Execute(null);
        Assert.Equal((0, 0), (viewModel.WorkPackageCount, viewModel.TaskCount));
        Assert.Null(viewModel.SelectedWorkPackage);
        Assert.False(viewModel.SaveWorkspaceCommand.CanExecute(null));
        Assert.True(viewModel.IsBoardSetupPromptVisible);

        service.OpenWorkspace(path);
        Assert.Equal((1, 1), (viewModel.WorkPackageCount, viewModel.TaskCount));
        Assert.Equal("Cut", Assert.Single(viewModel.UnscheduledTasks).Name);
        Assert.Equal($"Workspace: {path}", viewModel.WorkspaceLocationText);
    }
}
