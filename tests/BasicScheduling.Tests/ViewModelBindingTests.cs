/*
 * Drives MainWindowViewModel over three resources and four tasks to check board toggles, swimlane
 * counts, toolbar commands, drops, undo and status text. CreateViewModel writes the data straight
 * into the service's workspace before the view model is constructed. Its optional hook can reshape
 * that data first, so each test starts from a fresh view model over known tasks.
 */
using BasicScheduling.Application;
using BasicScheduling.Application.ViewModels;
using BasicScheduling.Domain;

namespace BasicScheduling.Tests;

public sealed class ViewModelBindingTests : TempDirectoryTest
{
    /// <summary>
    /// Monday 08:00 at zero offset. Each placed task starts whole days after it and runs two hours.
    /// </summary>
    private static readonly DateTimeOffset Monday = new(2026, 3, 2, 8, 0, 0, TimeSpan.Zero);
    private MainWindowViewModel CreateViewModel(Action<ScheduleWorkspace>? shape = null)
    {
        var service = NewService();
        var workspace = service.CurrentWorkspace;
        workspace.Resources.AddRange([new Resource { ResourceId = "r1", Name = "Ann" }, new Resource { ResourceId = "r2", Name = "Bob" }, new Resource { ResourceId = "r3", Name = "Cy" }]);
        // locked-late is pinned and due at its own start, so it ends two hours late. after depends
        // on it and is complete. active is plain. queued has no placement and so never gets a bar.
        workspace.Tasks.AddRange(
        [
            Scheduled("locked-late", "r1", 0, task => { task.IsPinned = true; task.DueDate = Monday; }),
            Scheduled("after", "r2", 1, task => { task.PredecessorTaskIds = ["locked-late"]; task.Status = ScheduledTaskStatus.Complete; }),
            Scheduled("active", "r3", 3, _ => { }),
            new ScheduledTask { TaskId = "queued", Name = "queued" }
        ]);
        workspace.ViewState.VisibleStart = Monday;
        workspace.ViewState.VisibleEnd = Monday.AddDays(7);
        // The hook runs before construction, so the view model's first read already includes the
        // changes.
        shape?.Invoke(workspace);
        return new MainWindowViewModel(service);
    }

    private static ScheduledTask Scheduled(string id, string resourceId, int day, Action<ScheduledTask> shape)
    {
        var task = new ScheduledTask
        {
            TaskId = id,
            Name = id,
            AssignedResourceId = resourceId,
            ScheduledStart = Monday.AddDays(day),
            ScheduledEnd = Monday.AddDays(day).AddHours(2),
            Status = ScheduledTaskStatus.Scheduled
        };
        shape(task);
        return task;
    }

    /// <summary>
    /// Sorted so that comparisons ignore bar order.
    /// </summary>
    private static string[] BarIds(MainWindowViewModel viewModel) => viewModel.Bars.Select(bar => bar.TaskId).Order().ToArray();

    [Fact]
    public void BoardToggles_NarrowBarsTogether_AndFitSpansTheBarsShown()
    {
        var viewModel = CreateViewModel();
        Assert.Equal(["active", "after", "locked-late"], BarIds(viewModel));

        // Toggles combine. Active-only drops the complete task, and adding late-only narrows the
        // board to the one late bar.
        viewModel.ShowActiveOnly = true;
        Assert.Equal(["active", "locked-late"], BarIds(viewModel));
        viewModel.ShowLateTasksOnly = true;
        Assert.Equal(["locked-late"], BarIds(viewModel));
        viewModel.ShowActiveOnly = viewModel.ShowLateTasksOnly = false;
        viewModel.ShowConstrainedTasksOnly = true;
        Assert.Equal(["after"], BarIds(viewModel));
        viewModel.ShowConstrainedTasksOnly = false;
        viewModel.ShowLockedTasksOnly = true;
        Assert.Equal(["locked-late"], BarIds(viewModel));

        viewModel.ShowLockedTasksOnly = false;
        viewModel.FitVisibleScheduledTasksCommand.Execute(null);
        // The fit spans from the earliest bar start to active's end, Monday plus three days and
        // two hours.
        Assert.Equal((Monday, Monday.AddDays(3).AddHours(2)), (viewModel.VisibleStart, viewModel.VisibleEnd));

        // With every bar filtered away the window stays and the status says why.
        viewModel.ShowLockedTasksOnly = viewModel.ShowConstrainedTasksOnly = true;
        // No task is both pinned and constrained.
        Assert.Empty(viewModel.Bars);
        viewModel.FitVisibleScheduledTasksCommand.Execute(null);
        Assert.Equal(Monday.AddDays(3).AddHours(2), viewModel.VisibleEnd);
        Assert.Equal("No scheduled tasks to fit.", viewModel.WorkflowStatusText);
    }

    [Fact]
    public void SwimlaneCountsBoundTheFittedLanes_AndWorkingDaySeedsNewWorkers()
    {
        var viewModel = CreateViewModel();
        // Three resources give three lanes. A minimum of 5 raises that, a visible count of 2 caps
        // it, and 0 still leaves 1.
        Assert.Equal(3, viewModel.FittedSwimlaneCount);
        viewModel.MinSwimlaneCount = 5;
        Assert.Equal(5, viewModel.FittedSwimlaneCount);
        viewModel.VisibleSwimlaneCount = 2;
        Assert.Equal(2, viewModel.FittedSwimlaneCount);
        viewModel.VisibleSwimlaneCount = 0;
        Assert.Equal(1, viewModel.FittedSwimlaneCount);

        viewModel.DayStartHour = 6;
        viewModel.DayEndHour = 14;
        // The quick-create form is seeded with the board's day hours as text.
        viewModel.AddResourceCommand.Execute(null);
        Assert.True(viewModel.IsQuickCreateResourceOpen);
        Assert.Equal(("6", "14"), (viewModel.QuickCreateResourceStartHour, viewModel.QuickCreateResourceEndHour));
    }

    [Fact]
    public void ToolbarCommands_CycleGroupingAndSort_SetDayZoom_AndToggleInspector()
    {
        var viewModel = CreateViewModel();
        viewModel.CycleGroupModeCommand.Execute(null);
        Assert.True(viewModel.GroupTimelineByTeam);
        viewModel.ShowResourcesOnlyCommand.Execute(null);
        Assert.False(viewModel.GroupTimelineByTeam);

        var sortModes = new List<UnscheduledSortMode>();
        // One cycle step per mode must visit every mode once and finish on Priority.
        foreach (var _ in viewModel.UnscheduledSortModes)
        {
            viewModel.CycleSortModeCommand.Execute(null);
            sortModes.Add(viewModel.UnscheduledSortMode);
        }

        Assert.Equal(viewModel.UnscheduledSortModes.Order(), sortModes.Order());
        Assert.Equal(UnscheduledSortMode.Priority, sortModes[^1]);

        viewModel.ShowWeekdaysOnlyCommand.Execute(null);
        Assert.Equal(TimelineZoomLevel.Daily, viewModel.ZoomLevel);
        Assert.True(viewModel.IsInspectorVisible);
        viewModel.ToggleInspectorCommand.Execute(null);
        Assert.False(viewModel.IsInspectorVisible);
    }

    [Fact]
    public void SelectionsAreReadAgainAfterADropAndAnUndo()
    {
        var viewModel = CreateViewModel();
        // The selection is a clone, so the drop's new start only shows if the view model reads the
        // task again.
        viewModel.SelectedTask = viewModel.Tasks.Single(task => task.TaskId == "active").Clone();
        viewModel.HandleTimelineDrop("active", "r1", Monday.AddDays(4));
        Assert.Equal(Monday.AddDays(4), viewModel.SelectedTask!.ScheduledStart);

        viewModel.AddTeamCommand.Execute(null);
        viewModel.UndoCommand.Execute(null);
        // Undoing the team creation clears the selection that pointed at that team.
        Assert.Null(viewModel.SelectedTeam);
    }

    [Fact]
    public void ConstrainedToggleCountsTheWorkPackageReadyAfter()
    {
        var viewModel = CreateViewModel(workspace =>
        {
            // A ready-after on the package alone is enough to mark its task constrained.
            workspace.WorkPackages.Add(new WorkPackage { WorkPackageId = "wp", ReadyAfter = Monday });
            workspace.Tasks.Single(task => task.TaskId == "active").WorkPackageId = "wp";
        });
        viewModel.ShowConstrainedTasksOnly = true;
        Assert.Equal(["active", "after"], BarIds(viewModel));
    }

    [Fact]
    public void SettingsPanelShowsAndAppliesTheProjectStartFromTheFirstMoment()
    {
        var viewModel = CreateViewModel();
        viewModel.ApplyScheduleSettingsCommand.Execute(null);
        // Applying untouched settings starts at the first task moment and spans 21 days.
        Assert.Equal("Schedule window set to 2026-03-02 through 2026-03-23.", viewModel.WorkflowStatusText);
    }

    [Fact]
    public void UnschedulingAWorkPackageNamesThePackage()
    {
        var viewModel = new MainWindowViewModel(NewService());
        viewModel.LoadProductionDemoCommand.Execute(null);
        viewModel.ScheduleAllCommand.Execute(null);
        // Unscheduling by one task id sends its whole package back and names the package in the
        // status.
        viewModel.HandleUnscheduleWorkPackageForTask("wo-1001-1");
        Assert.Equal("Moved work package \"Order 1001 Brackets\" back to Unscheduled.", viewModel.WorkflowStatusText);
    }
}
