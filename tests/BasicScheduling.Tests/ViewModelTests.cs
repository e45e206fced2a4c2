/*
 * Drives MainWindowViewModel through its commands and properties the way the window would,
 * checking the board setup prompt, the quick-create forms, the whole-schedule commands, timeline
 * moves, undo and redo, file commands, the bar context menu and the work-queue dependency preview.
 * QuickCreateWorkPackage and QuickCreateResource fill a quick-create form and run its create
 * command, and LoadDemo builds a view model over a service, loads one demo and can schedule it.
 * Several tests change the SchedulingWorkspaceService directly and then read the view model, so
 * they check that it follows the shared service. Theme and palette persist through
 * JsonAppSettingsStore at the base class's SettingsPath.
 */
using BasicScheduling.Application;
using BasicScheduling.Application.ViewModels;
using BasicScheduling.Domain;
using BasicScheduling.Infrastructure;

namespace BasicScheduling.Tests;

public sealed class ViewModelTests : TempDirectoryTest
{
    /// <summary>
    /// Opens the work package form, sets the name and writes row i of the input into
    /// QuickCreateTaskRows[i]. Durations are passed as the text a user would type. The create
    /// command always runs, so callers can check both rejection and success.
    /// </summary>
    private static void QuickCreateWorkPackage(MainWindowViewModel viewModel, string name, params (string Name, string Minutes)[] rows)
    {
        viewModel.AddWorkPackageCommand.Execute(null);
        viewModel.QuickCreateWorkPackageName = name;
        for (var index = 0; index < rows.Length; index++)
        {
            if (index > 0)
            {
                // Index 0 is written without adding a row, so the opened form already holds one
                // empty row, and only the second and later inputs need a new one.
                viewModel.AddQuickCreateTaskRowCommand.Execute(null);
            }

            viewModel.QuickCreateTaskRows[index].Name = rows[index].Name;
            viewModel.QuickCreateTaskRows[index].DurationMinutes = rows[index].Minutes;
        }

        viewModel.CreateQuickWorkPackageCommand.Execute(null);
    }

    /// <summary>
    /// Hours are entered as text and default to an 8 to 17 day. An empty newTeam leaves the
    /// new-team field blank.
    /// </summary>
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
        // The theme is saved before the view model exists, so IsDarkTheme can only be true if the
        // constructor reads it from the same settings file.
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

        // A name of only whitespace counts as missing: the form stays open with a message and the
        // service gains nothing.
        QuickCreateWorkPackage(viewModel, " ", ("Cut", "60"));
        Assert.True(viewModel.IsQuickCreateWorkPackageOpen);
        Assert.Equal("Name is required.", viewModel.QuickCreateValidationMessage);
        Assert.Empty(service.CurrentWorkspace.WorkPackages);
        Assert.Empty(service.CurrentWorkspace.Tasks);

        QuickCreateWorkPackage(viewModel, "Order 7", ("Cut", "60"), ("Weld", "90"));
        Assert.False(viewModel.IsQuickCreateWorkPackageOpen);
        Assert.Equal("Order 7", Assert.Single(viewModel.WorkPackages).Name);
        // Order() is used because the order of the unscheduled cards is not what is being checked.
        Assert.Equal(["Cut", "Weld"], viewModel.UnscheduledTasks.Select(card => card.Name).Order());
        Assert.Equal((2, "Cut", "Order 7"), (viewModel.TaskCount, viewModel.SelectedTask?.Name, viewModel.SelectedWorkPackage?.Name));
        Assert.Equal(["Cut", "Weld"], viewModel.SelectedWorkPackageTasks.Select(task => task.Name));
        // Weld is the last operation in its package, so it has no lower neighbour to swap with.
        viewModel.SelectTask(service.CurrentWorkspace.Tasks.Single(task => task.Name == "Weld").TaskId);
        Assert.False(viewModel.MoveSelectedWorkPackageTaskDownCommand.CanExecute(null));
        // The prompt title gets a suffix naming the next setup step: once work exists but no
        // resource does, it asks for capacity.
        Assert.Equal("Start your first schedule - Add Capacity", viewModel.BoardSetupPromptTitle);

        // Start 17 and end 8 are rejected, and no resource row appears.
        QuickCreateResource(viewModel, "Ann", "17", "8");
        Assert.Equal("End hour must be after start hour.", viewModel.QuickCreateResourceValidationMessage);
        Assert.Empty(viewModel.Rows);

        QuickCreateResource(viewModel, "Ann", newTeam: "Welders");
        Assert.False(viewModel.IsQuickCreateResourceOpen);
        var row = Assert.Single(viewModel.Rows);
        Assert.Equal(("Ann", "Welders", true), (row.ResourceName, row.TeamName, row.IsActive));
        // The team options list Ungrouped first and then the team made by the create.
        Assert.Equal(["Ungrouped", "Welders"], viewModel.TeamOptions.Select(option => option.Name));
        Assert.Equal("Ann", viewModel.SelectedResource?.Name);
        // Creating a resource selects it and clears the selected task.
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
        // The inspector is given a clone, a copy separate from the workspace task, before Schedule
        // All places the tasks.
        viewModel.SelectedTask = service.CurrentWorkspace.Tasks[0].Clone();

        viewModel.ScheduleAllCommand.Execute(null);
        Assert.Empty(viewModel.UnscheduledTasks);
        Assert.Equal(2, viewModel.Bars.Count);
        Assert.False(viewModel.IsBoardSetupPromptVisible);
        Assert.Equal(2, viewModel.OperationGridRows.Count(row => row.IsScheduled));
        Assert.StartsWith("Schedule All: scheduled 2 tasks.", viewModel.WorkflowStatusText);
        // The inspector's copy follows the change, so saving it keeps the new placement.
        viewModel.SaveSelectedTaskCommand.Execute(null);
        // Still two bars, so saving the inspector's copy did not put the task back to unscheduled.
        Assert.Equal(2, viewModel.Bars.Count);

        var weld = service.CurrentWorkspace.Tasks.Single(task => task.Name == "Weld");
        var bob = service.CurrentWorkspace.Resources.Single(resource => resource.Name == "Bob");
        var today = DateTime.Today;
        // The drop time is the next Monday on or after today, plus 14 days, at 10:00 local time.
        // For a Wednesday, (1 - 3 + 7) % 7 = 5, so the Monday is 5 days out and the drop lands 19
        // days out. For a Monday the term is 0, so the drop lands two weeks out.
        var dropAt = new DateTimeOffset(today.AddDays(14 + ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7).AddHours(10));
        viewModel.HandleTimelineDrop(weld.TaskId, bob.ResourceId, dropAt);
        viewModel.RefreshFromWorkspace();
        var bar = viewModel.Bars.Single(item => item.TaskId == weld.TaskId);
        // The bar's resource and start must equal the drop target exactly.
        Assert.Equal((bob.ResourceId, dropAt), (bar.ResourceId, bar.Start));
        Assert.Equal($"Moved \"Weld\" to Bob at {dropAt:MM/dd HH:mm}.", viewModel.WorkflowStatusText);
        // The timeline's end grows to cover the moved bar.
        Assert.True(viewModel.TimelineEnd >= bar.End);

        // After unscheduling, the task leaves the bars, returns to the unscheduled list and stays
        // selected.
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
        // A new workspace has no history, so Undo starts disabled.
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
        // Save needs a file path. An unsaved workspace has none, so the command stays disabled
        // until Save As on the service sets one.
        Assert.False(viewModel.SaveWorkspaceCommand.CanExecute(null));
        service.SaveWorkspaceAs(path);
        Assert.True(viewModel.SaveWorkspaceCommand.CanExecute(null));
        Assert.Equal($"Workspace: {path}", viewModel.WorkspaceLocationText);
        viewModel.SaveWorkspaceCommand.Execute(null);
        Assert.Equal("Saved plan.db.", viewModel.WorkflowStatusText);

        // A new workspace drops the path, so Save turns off again and the setup prompt returns.
        viewModel.NewWorkspaceCommand.Execute(null);
        Assert.Equal((0, 0), (viewModel.WorkPackageCount, viewModel.TaskCount));
        Assert.Null(viewModel.SelectedWorkPackage);
        Assert.False(viewModel.SaveWorkspaceCommand.CanExecute(null));
        Assert.True(viewModel.IsBoardSetupPromptVisible);

        // Opening through the service, not the view model, still refreshes the counts, the cards
        // and the location text.
        service.OpenWorkspace(path);
        Assert.Equal((1, 1), (viewModel.WorkPackageCount, viewModel.TaskCount));
        Assert.Equal("Cut", Assert.Single(viewModel.UnscheduledTasks).Name);
        Assert.Equal($"Workspace: {path}", viewModel.WorkspaceLocationText);
    }

    /// <summary>
    /// The demo selector picks which load command to run. By default Schedule All then places the
    /// loaded tasks.
    /// </summary>
    private static MainWindowViewModel LoadDemo(SchedulingWorkspaceService service, Func<MainWindowViewModel, System.Windows.Input.ICommand> demo, bool schedule = true)
    {
        var viewModel = new MainWindowViewModel(service);
        demo(viewModel).Execute(null);
        if (schedule)
        {
            viewModel.ScheduleAllCommand.Execute(null);
        }

        return viewModel;
    }

    [Fact]
    public void ScheduleMenu_RunsEachWholeScheduleCommand()
    {
        // The production demo holds four tasks, going by the counts asserted here. Unscheduling
        // after each command means every command starts from the same all-unscheduled state.
        var viewModel = LoadDemo(NewService(), vm => vm.LoadProductionDemoCommand, schedule: false);
        foreach (var (command, name) in new[] { (viewModel.ScheduleAllMinimizeSetupCommand, "Minimize Setup"), (viewModel.ScheduleAllMinimizeSetupLookAheadCommand, "Minimize Setup + Look Ahead"), (viewModel.ScheduleAllPrioritizeDueDateCommand, "Prioritize Due Date"), (viewModel.RescheduleAllCommand, "Reschedule All") })
        {
            command.Execute(null);
            Assert.Equal(($"{name}: scheduled 4 tasks. 0 remain unscheduled.", 4), (viewModel.WorkflowStatusText, viewModel.Bars.Count));
            viewModel.UnscheduleAllCommand.Execute(null);
            Assert.Equal(("Unscheduled 4 tasks.", 0, 4), (viewModel.WorkflowStatusText, viewModel.Bars.Count, viewModel.UnscheduledTasks.Count));
        }
    }

    [Fact]
    public void BoardToolbar_TodayFocusCommandsAndTextFilter()
    {
        var service = NewService();
        var viewModel = LoadDemo(service, vm => vm.LoadProductionDemoCommand);
        ScheduledTask Find(string taskId) => service.CurrentWorkspace.Tasks.Single(task => task.TaskId == taskId);
        // Today shows seven days from 08:00 today at daily zoom.
        viewModel.TodayCommand.Execute(null);
        var today = new DateTimeOffset(DateTime.Today.AddHours(8));
        Assert.Equal((today, today.AddDays(7), TimelineZoomLevel.Daily), (viewModel.VisibleStart, viewModel.VisibleEnd, viewModel.ZoomLevel));

        // With the demo as loaded, no scheduled task is late.
        viewModel.FocusLateTasksCommand.Execute(null);
        Assert.Equal("No late scheduled tasks found.", viewModel.WorkflowStatusText);
        var keyways = Find("wo-1002-2").Clone();
        // A due date of yesterday on a scheduled task makes it late. Focus then selects it and
        // starts the view eight hours before its scheduled start.
        keyways.DueDate = DateTimeOffset.Now.AddDays(-1);
        service.SaveTask(keyways);
        viewModel.FocusLateTasksCommand.Execute(null);
        Assert.Equal(("wo-1002-2", keyways.ScheduledStart!.Value.AddHours(-8)), (viewModel.SelectedTask?.TaskId, viewModel.VisibleStart));

        // With wo-1001-1 unscheduled, Jump to Blocking Task from wo-1001-2 selects wo-1001-1.
        viewModel.HandleUnschedule("wo-1001-1");
        viewModel.SelectTask("wo-1001-2");
        viewModel.JumpToBlockingTaskCommand.Execute(null);
        Assert.Equal("wo-1001-1", viewModel.SelectedTask?.TaskId);
        // The expected view starts four hours before the service's earliest-slot suggestion for
        // the unscheduled task.
        var slotStart = service.GetEarliestSlotSuggestion("wo-1001-1")!.DisplayStart.AddHours(-4);
        // All three commands are expected to land on the same task and view start. Today and a
        // reselect between runs reset the state so each command starts alike.
        foreach (var command in new[] { viewModel.FocusEarliestSlotCommand, viewModel.FocusNextTaskCommand, viewModel.FocusUnscheduledPressureCommand })
        {
            command.Execute(null);
            Assert.Equal(("wo-1001-1", slotStart), (viewModel.SelectedTask?.TaskId, viewModel.VisibleStart));
            viewModel.TodayCommand.Execute(null);
            viewModel.SelectTask("wo-1001-1");
        }

        // Filter text narrows the bars to the matching task and enables the clear command.
        viewModel.ScheduleFilterText = "keyways";
        Assert.Equal(("wo-1002-2", true), (Assert.Single(viewModel.Bars).TaskId, viewModel.ClearScheduleFilterCommand.CanExecute(null)));
        viewModel.ClearScheduleFilterCommand.Execute(null);
        // Clearing brings back three bars, not four, because wo-1001-1 was unscheduled earlier in
        // this test.
        Assert.Equal((3, "", "Cleared filter.", false), (viewModel.Bars.Count, viewModel.ScheduleFilterText, viewModel.WorkflowStatusText, viewModel.ClearScheduleFilterCommand.CanExecute(null)));
    }

    [Fact]
    public void SchedulingProfilePicker_LetsTheInspectorEnterSharedItems()
    {
        var service = NewService();
        var viewModel = LoadDemo(service, vm => vm.LoadProductionDemoCommand, schedule: false);
        viewModel.SelectTask("wo-1001-1");
        // Under the default profile, text in the shared-item field is not saved as a requirement.
        viewModel.OtherSharedItemRequirementText = "crane";
        viewModel.SaveSelectedTaskCommand.Execute(null);
        Assert.Empty(service.CurrentWorkspace.Tasks[0].OperationRequirements);

        // Switching to the SharedItems profile shows the section, and the same text then saves as
        // a SharedItem requirement with the id "crane".
        viewModel.ActiveSchedulingProfile = Assert.Single(viewModel.SchedulingProfiles, profile => profile == SchedulingProfile.SharedItems);
        Assert.True(viewModel.ActiveSchedulingFeatures.ShouldShowSharedItemsSection);
        viewModel.OtherSharedItemRequirementText = "crane";
        viewModel.SaveSelectedTaskCommand.Execute(null);
        var requirement = Assert.Single(service.CurrentWorkspace.Tasks[0].OperationRequirements);
        Assert.Equal((RequirementKind.SharedItem, "crane"), (requirement.Kind, requirement.SharedItemId));
    }

    [Fact]
    public void BarContextMenu_StatusDetailsProgressAndRelatedWorkViewExit()
    {
        var service = NewService();
        var viewModel = LoadDemo(service, vm => vm.LoadProductionDemoCommand);
        var brackets = service.CurrentWorkspace.Tasks[0];
        var mill = service.CurrentWorkspace.Resources.Single(resource => resource.ResourceId == brackets.AssignedResourceId);
        // The menu is prepared from a task id. Its status text joins the state, the resource name
        // and the start and end.
        Assert.True(viewModel.PrepareTaskContextMenu(brackets.TaskId));
        Assert.Equal($"Scheduled | {mill.Name} | {brackets.ScheduledStart:MM/dd HH:mm} - {brackets.ScheduledEnd:MM/dd HH:mm}", viewModel.ContextTaskStatusText);

        viewModel.OpenContextTaskDetailsCommand.Execute(null);
        Assert.Equal((brackets.TaskId, true), (viewModel.SelectedTask?.TaskId, viewModel.IsTaskInspectorVisible));
        // Start, Complete and Clear Progress each write a status to the workspace task. Clearing
        // progress returns it to Scheduled.
        foreach (var (command, status) in new[] { (viewModel.StartContextTaskCommand, ScheduledTaskStatus.InProgress), (viewModel.CompleteContextTaskCommand, ScheduledTaskStatus.Complete), (viewModel.ClearContextTaskProgressCommand, ScheduledTaskStatus.Scheduled) })
        {
            command.Execute(null);
            Assert.Equal(status, service.CurrentWorkspace.Tasks[0].Status);
        }

        // The related work view narrows the board to two bars. Leaving it restores all four and
        // reports the change.
        viewModel.ToggleContextTaskRelatedWorkViewCommand.Execute(null);
        Assert.Equal((true, 2), (viewModel.IsRelatedWorkViewActive, viewModel.Bars.Count));
        viewModel.ExitRelatedWorkView();
        Assert.Equal((false, "Related Work View off.", 4), (viewModel.IsRelatedWorkViewActive, viewModel.WorkflowStatusText, viewModel.Bars.Count));
    }

    [Fact]
    public void WorkQueueSelection_PreviewsDependenciesAndCapableRows()
    {
        var viewModel = LoadDemo(NewService(), vm => vm.LoadProjectDemoCommand, schedule: false);
        // Picking the queue item for build-2 fills the preview with its upstream and downstream
        // task ids and the resources able to do it.
        viewModel.SelectWorkQueuePreview(viewModel.FilteredWorkQueueItems.First(item => item.RelatedTaskId == "build-2"));
        Assert.Equal("Dependency Preview: Build frontend", viewModel.DependencyPreviewTitle);
        Assert.Equal(["build-1", "design-1", "design-2"], viewModel.DependencyPreviewUpstreamTaskIds.Order());
        Assert.Equal(["launch-1", "launch-2"], viewModel.DependencyPreviewDownstreamTaskIds.Order());
        Assert.Equal(["developer"], viewModel.DependencyPreviewCapableResourceIds);

        // A null selection empties the title and the lists.
        viewModel.SelectWorkQueuePreview(null);
        Assert.Equal(("", 0, 0), (viewModel.DependencyPreviewTitle, viewModel.DependencyPreviewUpstreamTaskIds.Count, viewModel.DependencyPreviewCapableResourceIds.Count));
    }
}
