/*
 * Checks the main window view model's panels against one service created per test: work queue,
 * triage, validation, data table, scenarios, optimization, progress dialog, context menu, board
 * settings, import preview, teams and quick tasks. Most tests load a demo through view-model
 * commands and change tasks with clone-then-save edits, so each change is recorded as a normal
 * edit. They then read the view model's derived rows, counts, command states and status text.
 * Commands run in the order given, so each sequence of Run calls is also the sequence of state
 * changes under test.
 */
using BasicScheduling.Application;
using BasicScheduling.Application.ViewModels;
using BasicScheduling.Domain;
using BasicScheduling.Infrastructure;

namespace BasicScheduling.Tests;

public sealed class ViewModelPanelTests : TempDirectoryTest
{
    /// <summary>
    /// Created fresh for each test instance. The view model reads from this service, so service
    /// edits show up in its properties.
    /// </summary>
    private readonly SchedulingWorkspaceService _service;
    private readonly MainWindowViewModel _vm;

    public ViewModelPanelTests()
    {
        _service = NewService();
        _vm = new MainWindowViewModel(_service);
    }

    /// <summary>
    /// A new store on every access reads settings.json again, so assertions through it see only
    /// what was written to disk.
    /// </summary>
    private JsonAppSettingsStore Settings => new(SettingsPath);

    private ScheduledTask Find(string taskId) => _service.CurrentWorkspace.Tasks.Single(task => task.TaskId == taskId);

    /// <summary>
    /// Copies the task, applies the change and saves it through SaveTask. The change therefore gets
    /// an undo step and fresh validation, rather than silently mutating the stored task.
    /// </summary>
    private void Edit(string taskId, Action<ScheduledTask> change)
    {
        var task = Find(taskId).Clone();
        change(task);
        _service.SaveTask(task);
    }

    /// <summary>
    /// Executes each command with a null parameter, left to right.
    /// </summary>
    private static void Run(params System.Windows.Input.ICommand[] commands) => Array.ForEach(commands, command => command.Execute(null));

    /// <summary>
    /// Joins names in sorted order, so lists compare regardless of display order.
    /// </summary>
    private static string Sorted(IEnumerable<string?> names) => string.Join(",", names.Order());

    /// <summary>
    /// The production demo scheduled, then: Mill brackets back in the queue (so the scheduled Drill
    /// brackets is blocked; it is also on hold), Turn shafts in progress with a 5-hour-old update,
    /// Mill keyways due yesterday, and a standalone Paint shafts task no resource can run.
    /// </summary>
    private void LoadMixedPlan()
    {
        // Scheduling first means Drill brackets keeps its placement after its predecessor, Mill
        // brackets, goes back to the queue, and is then blocked.
        Run(_vm.LoadProductionDemoCommand, _vm.ScheduleAllCommand);
        _vm.HandleUnschedule("wo-1001-1");
        var paintId = _service.AddTask().TaskId;
        // No demo resource offers 'paint', so the new task is both unscheduled and without a
        // capable resource.
        Edit(paintId, task => (task.Name, task.RequiredCapabilityTags) = ("Paint shafts", ["paint"]));
        // Times taken from now keep the late and stale cases true whenever the test runs.
        Edit("wo-1002-2", task => task.DueDate = DateTimeOffset.Now.AddDays(-1));
        Edit("wo-1002-1", task => (task.Status, task.LastProgressUpdate) = (ScheduledTaskStatus.InProgress, DateTimeOffset.Now.AddHours(-5)));
        Edit("wo-1001-2", task => task.Status = ScheduledTaskStatus.OnHold);
    }

    [Fact]
    public void WorkQueue_FiltersItemCommandsAndSummaryMetrics()
    {
        LoadMixedPlan();
        // Each filter is set and its titles compared. Paint shafts appears under two filters, and
        // data issues are titled by kind rather than by task.
        foreach (var (filter, titles) in new Dictionary<WorkQueueFilter, string>
        {
            [WorkQueueFilter.Unscheduled] = "Mill brackets,Paint shafts", [WorkQueueFilter.Late] = "Mill keyways", [WorkQueueFilter.Blocked] = "Drill brackets",
            [WorkQueueFilter.NoCapableResource] = "Paint shafts", [WorkQueueFilter.InProgress] = "Turn shafts", [WorkQueueFilter.StaleProgress] = "Turn shafts",
            [WorkQueueFilter.OnHold] = "Drill brackets", [WorkQueueFilter.DataIssues] = "Capability mismatch,Dependency issue,Due date issue"
        })
        {
            _vm.SelectedWorkQueueFilter = filter;
            Assert.Equal(titles, Sorted(_vm.FilteredWorkQueueItems.Select(item => item.Title)));
        }

        // There is one each of late, in progress, stale and on hold. Mill brackets is unscheduled
        // but not overdue, so that count is 0.
        Assert.Equal((1, 1, 1, 1, 0), (_vm.LateScheduledCount, _vm.InProgressTaskCount, _vm.StaleProgressTaskCount, _vm.OnHoldTaskCount, _vm.OverdueUnscheduledCount));

        foreach (var (command, filter) in new[]
        {
            (_vm.OpenSummaryLateCommand, WorkQueueFilter.Late), (_vm.OpenSummaryOverdueUnscheduledCommand, WorkQueueFilter.Unscheduled), (_vm.OpenSummaryIssuesCommand, WorkQueueFilter.DataIssues),
            (_vm.OpenSummaryInProgressCommand, WorkQueueFilter.InProgress), (_vm.OpenSummaryStaleProgressCommand, WorkQueueFilter.StaleProgress), (_vm.OpenSummaryOnHoldCommand, WorkQueueFilter.OnHold)
        })
        {
            // Switching to setup first makes each summary command prove that it returns to
            // work-queue mode as well as setting the filter.
            Run(_vm.ShowSetupPanelCommand);
            command.Execute(null);
            Assert.Equal((true, filter), (_vm.IsWorkQueueMode, _vm.SelectedWorkQueueFilter));
        }

        Run(_vm.OpenSummaryResourcesCommand, _vm.OpenSummaryFreezeCommand);
        Assert.Equal((true, SetupCategory.Resources, true), (_vm.IsSetupMode, _vm.SelectedSetupCategory, _vm.IsFreezeSettingsOpen));

        // Opening a task item selects that task and shows the task inspector.
        _vm.OpenWorkQueueItemCommand.Execute(_vm.WorkQueueItems.Single(item => item.Kind == WorkQueueItemKind.Late));
        Assert.Equal(("wo-1002-2", true, "Opened task \"Mill keyways\" from Work Queue."), (_vm.SelectedTask?.TaskId, _vm.IsTaskInspectorVisible, _vm.WorkflowStatusText));
        // When the item carries both a resource and a package, the resource is what gets selected.
        _vm.OpenWorkQueueItemCommand.Execute(new WorkQueueItem { RelatedResourceId = "lathe-1", RelatedWorkPackageId = "wo-1001" });
        Assert.Equal(("lathe-1", true), (_vm.SelectedResource?.ResourceId, _vm.IsResourceInspectorVisible));

        // The paint item fails with the reason in the status text and nothing placed.
        _vm.ScheduleWorkQueueItemCommand.Execute(_vm.WorkQueueItems.First(item => item.Kind == WorkQueueItemKind.NoCapableResource));
        Assert.Equal("Could not schedule \"Paint shafts\": No active capable resource", _vm.WorkflowStatusText);
        var brackets = _vm.WorkQueueItems.Single(item => item.Kind == WorkQueueItemKind.Unscheduled && item.RelatedTaskId == "wo-1001-1");
        var slot = _service.GetEarliestSlotSuggestion("wo-1001-1")!;
        _vm.FocusWorkQueueItemCommand.Execute(brackets);
        // Focusing shows one day around the suggested start, from four hours before to twenty
        // hours after.
        Assert.Equal((slot.DisplayStart.AddHours(-4), slot.DisplayStart.AddHours(20)), (_vm.VisibleStart, _vm.VisibleEnd));
        _vm.ScheduleWorkQueueItemCommand.Execute(brackets);
        // Scheduling from the queue uses the same resource and run start as the service's
        // earliest-slot suggestion.
        Assert.Equal((slot.ResourceId, slot.RunStart), (Find("wo-1001-1").AssignedResourceId, Find("wo-1001-1").ScheduledStart));
    }

    [Fact]
    public void TriageModesAndUnscheduledSortModes()
    {
        LoadMixedPlan();
        var keyways = Find("wo-1002-2");
        // The late reason rounds the overrun up to whole minutes (end minus due date). It is
        // computed from the live task, so it matches whatever placement scheduling chose.
        foreach (var (mode, items) in new Dictionary<TriageViewMode, string>
        {
            [TriageViewMode.Late] = $"Mill keyways: Late by {(int)Math.Ceiling((keyways.ScheduledEnd - keyways.DueDate)!.Value.TotalMinutes)} min",
            [TriageViewMode.Blocked] = "Drill brackets: Scheduled",
            [TriageViewMode.Unscheduled] = "Mill brackets: Ready to schedule,Paint shafts: No active capable resource",
            [TriageViewMode.NoCapableResource] = "Paint shafts: No active capable resource"
        })
        {
            _vm.SelectedTriageView = mode;
            Assert.Equal(items, Sorted(_vm.TriageTasks.Select(item => $"{item.Name}: {item.Reason}")));
        }

        // Reloading gives four fresh unscheduled cards, changed only by the priority and due-date
        // edits below.
        Run(_vm.LoadProductionDemoCommand);
        Edit("wo-1001-1", task => task.Priority = 5);
        Edit("wo-1002-2", task => task.Priority = 9);
        Edit("wo-1002-1", task => task.DueDate = DateTimeOffset.Now.Date.AddDays(2));
        // Each mode reorders the same four cards. Priority puts keyways (9) ahead of brackets (5),
        // ahead of the two cards left at their defaults.
        foreach (var (mode, order) in new Dictionary<UnscheduledSortMode, string>
        {
            [UnscheduledSortMode.SchedulingPressure] = "Turn shafts,Mill brackets,Mill keyways,Drill brackets",
            [UnscheduledSortMode.Urgency] = "Turn shafts,Drill brackets,Mill brackets,Mill keyways",
            [UnscheduledSortMode.DueDate] = "Turn shafts,Mill brackets,Drill brackets,Mill keyways",
            [UnscheduledSortMode.Priority] = "Mill keyways,Mill brackets,Turn shafts,Drill brackets",
            [UnscheduledSortMode.WorkPackage] = "Drill brackets,Mill brackets,Turn shafts,Mill keyways",
            [UnscheduledSortMode.Duration] = "Turn shafts,Mill brackets,Mill keyways,Drill brackets"
        })
        {
            _vm.UnscheduledSortMode = mode;
            Assert.Equal(order, string.Join(",", _vm.UnscheduledTasks.Select(card => card.Name)));
        }

        _vm.GroupUnscheduledByWorkPackage = true;
        // Grouping keeps wo-1001's two cards together ahead of wo-1002's.
        Assert.Equal("Mill brackets,Drill brackets,Turn shafts,Mill keyways", string.Join(",", _vm.UnscheduledTasks.Select(card => card.Name)));
    }

    [Fact]
    public void Validation_IssueItemsCategoryReferenceAndSummary()
    {
        Run(_vm.LoadProductionDemoCommand);
        // This creates three issues: a task needing 'paint', a task added under the package id
        // "ghost" that no package has, and the mill pointed at the team "nowhere".
        var paintId = _service.AddTask().TaskId;
        Edit(paintId, task => task.RequiredCapabilityTags = ["paint"]);
        _service.AddTask("ghost");
        var mill = _service.CurrentWorkspace.Resources[0].Clone();
        mill.TeamId = "nowhere";
        _service.SaveResource(mill);

        // Items come resource first, then task, then package, which is not the order in which the
        // issues were made.
        Assert.Equal(
            [("Error", "Missing reference", "Resource mill-1"), ("Warning", "Capability mismatch", $"Task {paintId}"), ("Error", "Missing reference", "Work Package ghost")],
            _vm.ValidationIssueItems.Select(item => (item.Severity, item.Title, item.RelatedReference)));
        Assert.Equal(_service.Validation.Messages, _vm.ValidationMessages);
        Assert.Equal((3, 2, 1, true), (_vm.ValidationMessageCount, _vm.ValidationErrorCount, _vm.ValidationWarningCount, _vm.HasValidationErrors));
        Assert.Equal(("2 errors, 1 warning", "Fix errors before trusting the schedule."), (_vm.ValidationSummaryText, _vm.ValidationGuidanceText));
        var issues = _vm.WorkQueueItems.Where(item => item.Kind == WorkQueueItemKind.ValidationIssue).ToList();
        Assert.Equal(("mill-1", paintId, "ghost"), (issues[0].RelatedResourceId, issues[1].RelatedTaskId, issues[2].RelatedWorkPackageId));

        // Each save and each AddTask is one undo step. Two undos remove the team and ghost errors
        // and leave the paint warning; two more remove the paint edit and the task itself.
        Run(_vm.UndoCommand, _vm.UndoCommand);
        Assert.Equal(("1 warning", "Schedule can continue, but review warnings first."), (_vm.ValidationSummaryText, _vm.ValidationGuidanceText));
        Run(_vm.UndoCommand, _vm.UndoCommand);
        Assert.Equal(("No validation issues", "Ready to schedule.", false), (_vm.ValidationSummaryText, _vm.ValidationGuidanceText, _vm.HasValidationIssues));
    }

    [Fact]
    public void DataTable_TabsFiltersSearchAndSelectionCommands()
    {
        LoadMixedPlan();
        // Five operations (four demo tasks plus Paint shafts), two packages, and three resources
        // with one capacity row each.
        Assert.Equal((5, 5, 2, 3, 3), (_vm.OperationGridRows.Count, _vm.DispatchGridRows.Count, _vm.WorkPackageGridRows.Count, _vm.ResourceGridRows.Count, _vm.CapacityGridRows.Count));
        // Progress rows cover only the placed tasks; both unscheduled ones are absent.
        Assert.Equal("Drill brackets,Mill keyways,Turn shafts", Sorted(_vm.ProgressGridRows.Select(row => row.Name)));
        // The issue grid mirrors the work queue, and the unfiltered history grid mirrors the
        // workspace's change history.
        Assert.Equal((_vm.WorkQueueItems.Count, _service.CurrentWorkspace.ChangeHistory.Count), (_vm.IssueGridRows.Count, _vm.FilteredChangeHistoryGridRows.Count));
        foreach (var (filter, operations, dispatch) in new[]
        {
            (DataTableFilter.Unscheduled, "Mill brackets,Paint shafts", "Paint shafts"), (DataTableFilter.Late, "Mill keyways", "Mill keyways"),
            (DataTableFilter.InProgress, "Turn shafts", "Turn shafts"), (DataTableFilter.StaleProgress, "Turn shafts", "Turn shafts"),
            (DataTableFilter.OnHold, "Drill brackets", "Drill brackets"), (DataTableFilter.NoCapableResource, "Paint shafts", "Paint shafts")
        })
        {
            _vm.SelectedDataTableFilter = filter;
            Assert.Equal((operations, dispatch), (Sorted(_vm.FilteredOperationGridRows.Select(row => row.Name)), Sorted(_vm.FilteredDispatchGridRows.Select(row => row.Name))));
        }

        _vm.SelectedDataTableFilter = DataTableFilter.All;
        // The padded search text still matches the lathe and its one operation, and no package.
        _vm.DataTableSearchText = " lathe ";
        Assert.Equal(("Turn shafts", "lathe-1", 0), (Sorted(_vm.FilteredOperationGridRows.Select(row => row.Name)), Sorted(_vm.FilteredCapacityGridRows.Select(row => row.ResourceId)), _vm.FilteredWorkPackageGridRows.Count));
        _vm.DataTableSearchText = string.Empty;

        Run(_vm.OpenDataTableCommand);
        _vm.SelectedOperationGridRow = _vm.OperationGridRows.Single(row => row.TaskId == "wo-1001-1");
        // Schedule and unschedule act on the selected operation row. After unscheduling, the board
        // selection still names the task.
        Run(_vm.ScheduleDataTableSelectionCommand);
        Assert.True(Find("wo-1001-1").IsScheduled);
        Run(_vm.UnscheduleDataTableSelectionCommand);
        Assert.Equal((false, "wo-1001-1"), (Find("wo-1001-1").IsScheduled, _vm.BoardSelectedTaskId));

        _vm.SelectedDataTableTab = DataTableTab.Progress;
        _vm.SelectedProgressGridRow = _vm.ProgressGridRows.Single(row => row.TaskId == "wo-1002-1");
        // From the progress tab, the command opens the dialog for the selected row's task.
        Run(_vm.UpdateDataTableProgressCommand);
        Assert.Equal((true, "wo-1002-1"), (_vm.IsTaskProgressDialogOpen, _vm.TaskProgressDialogTaskId));

        _vm.SelectedDataTableTab = DataTableTab.Dispatch;
        _vm.SelectedDispatchGridRow = _vm.DispatchGridRows.Single(row => row.TaskId == "wo-1002-2");
        Run(_vm.FocusDataTableSelectionCommand);
        // Focusing from dispatch selects the task and starts the view four hours before its
        // scheduled start.
        Assert.Equal(("wo-1002-2", Find("wo-1002-2").ScheduledStart!.Value.AddHours(-4)), (_vm.SelectedTask?.TaskId, _vm.VisibleStart));

        _vm.SelectedDataTableTab = DataTableTab.Resources;
        _vm.SelectedResourceGridRow = _vm.ResourceGridRows.Single(row => row.ResourceId == "lathe-1");
        Run(_vm.OpenDataTableSelectionCommand);
        // Opening a resource row leaves the data table for the resource inspector.
        Assert.Equal(("lathe-1", true, false), (_vm.SelectedResource?.ResourceId, _vm.IsResourceInspectorVisible, _vm.IsDataTableMode));
    }

    [Fact]
    public void Scenario_BaselineRevertAccept_AndReschedulePreviewApplyCancel()
    {
        Run(_vm.LoadProductionDemoCommand);
        // Saved before scheduling. Reopening the file below returns the scheduled placements, so
        // later changes on this service reach the file.
        _service.SaveWorkspaceAs(Path.Combine(TempDirectory, "plan.db"));
        Run(_vm.ScheduleAllCommand);
        var planned = Placements();
        // The order fixes the meaning of the bool arrays below: accept, revert, apply preview,
        // cancel preview.
        var commands = new[] { _vm.AcceptScenarioCommand, _vm.RevertScenarioCommand, _vm.ApplyReschedulePreviewCommand, _vm.CancelReschedulePreviewCommand };
        // Before a baseline is captured, none of the four can run.
        Assert.DoesNotContain(commands, command => command.CanExecute(null));

        Run(_vm.CaptureScenarioBaselineCommand);
        Assert.Equal([true, true, false, false], commands.Select(command => command.CanExecute(null)));
        _vm.HandleUnschedule("wo-1002-2");
        var row = Assert.Single(_vm.ScenarioGridRows);
        // The scenario grid compares against the baseline: one task unscheduled, with no current
        // resource.
        Assert.Equal(("wo-1002-2", "Unscheduled", ""), (row.TaskId, row.ChangeType, row.CurrentResource));
        Run(_vm.RevertScenarioCommand);
        Assert.Empty(_vm.ScenarioGridRows);
        _service.OpenWorkspace(Path.Combine(TempDirectory, "plan.db"));
        // Revert restored the baseline placements, and the reopened file holds them too.
        Assert.Equal(planned, Placements());
        Run(_vm.AcceptScenarioCommand);
        Assert.DoesNotContain(commands, command => command.CanExecute(null));

        // After the horizon moves forward, the preview reports four moved tasks, enables all four
        // commands and switches to the scenarios tab.
        Run(_vm.NextHorizonCommand, _vm.PreviewRescheduleImpactCommand);
        Assert.Equal([true, true, true, true], commands.Select(command => command.CanExecute(null)));
        Assert.Equal((DataTableTab.Scenarios, "Moved,Moved,Moved,Moved"), (_vm.SelectedDataTableTab, Sorted(_vm.FilteredScenarioGridRows.Select(item => item.ChangeType))));
        Run(_vm.CancelReschedulePreviewCommand);
        Assert.Equal([true, true, false, false], commands.Select(command => command.CanExecute(null)));
        // Cancel discards the preview, leaves placements as planned and keeps the baseline
        // commands.
        Assert.Equal(planned, Placements());

        Run(_vm.PreviewRescheduleImpactCommand, _vm.ApplyReschedulePreviewCommand);
        Assert.False(_vm.ApplyReschedulePreviewCommand.CanExecute(null));
        // Applying uses up the preview. The four moves stay listed as differences from the
        // baseline.
        Assert.Equal(4, _vm.ScenarioGridRows.Count(item => item.ChangeType == "Moved"));

        // A new workspace leaves no baseline behind to revert its tasks to.
        Run(_vm.NewWorkspaceCommand);
        Assert.DoesNotContain(commands, command => command.CanExecute(null));
    }

    private List<(string, string?, DateTimeOffset?)> Placements() =>
        _service.CurrentWorkspace.Tasks.Select(task => (task.TaskId, task.AssignedResourceId, task.ScheduledStart)).ToList();

    [Fact]
    public void Optimization_ScoresEachRuleAndAppliesTheSelectedOne()
    {
        Run(_vm.LoadProductionDemoCommand);
        Assert.False(_vm.ApplySelectedOptimizationRuleCommand.CanExecute(null));
        Run(_vm.ScoreOptimizationRulesCommand);
        var rows = _vm.OptimizationScoreGridRows;
        // One row per rule, highest score first, with the first row selected. Scoring places
        // nothing on the board.
        Assert.Equal(Enum.GetValues<OptimizationRuleKind>(), rows.Select(row => row.Rule).Order());
        Assert.Equal(rows.OrderByDescending(row => row.Score), rows);
        Assert.Equal((DataTableTab.Optimization, rows[0], 0), (_vm.SelectedDataTableTab, _vm.SelectedOptimizationScoreGridRow, _vm.Bars.Count));

        _vm.SelectedOptimizationScoreGridRow = rows.Single(row => row.Rule == OptimizationRuleKind.MinimizeSetup);
        // The preview's placements are read before applying, so they serve as the expected result.
        var expected = _service.PreviewRescheduleAll(OptimizationRuleKind.MinimizeSetup).Tasks.Select(task => (task.TaskId, task.AssignedResourceId, task.ScheduledStart));
        Run(_vm.ApplySelectedOptimizationRuleCommand);
        Assert.Equal(expected, Placements());
        Assert.Equal(("Applied optimization rule: Minimize Setup.", 4), (_vm.WorkflowStatusText, _vm.Bars.Count));
    }

    [Fact]
    public void TaskProgress_DialogQuickActionsAndStaleDetection()
    {
        Run(_vm.LoadProductionDemoCommand, _vm.ScheduleAllCommand);
        _vm.PrepareTaskContextMenu("wo-1001-1");
        // The context menu fixes which task the dialog edits; the dialog shows that task's planned
        // quantity of 40.
        Run(_vm.ContextTaskUpdateProgressCommand);
        Assert.Equal((true, "Update Progress: Mill brackets", "40"), (_vm.IsTaskProgressDialogOpen, _vm.TaskProgressDialogTitle, _vm.TaskProgressPlannedQuantityText));
        _vm.TaskProgressPlannedQuantityText = "lots";
        Run(_vm.SaveTaskProgressDialogCommand);
        // A non-numeric quantity keeps the dialog open with a message and leaves the stored 40
        // untouched.
        Assert.Equal((true, "Planned quantity must be a number.", 40m), (_vm.IsTaskProgressDialogOpen, _vm.TaskProgressValidationMessage, Find("wo-1001-1").PlannedQuantity));
        Run(_vm.CancelTaskProgressDialogCommand);
        Assert.Equal((false, ""), (_vm.IsTaskProgressDialogOpen, _vm.TaskProgressValidationMessage));

        Run(_vm.ContextTaskUpdateProgressCommand);
        _vm.TaskProgressCompletedQuantityText = "10";
        _vm.TaskProgressDialogStatus = ScheduledTaskStatus.InProgress;
        Run(_vm.SaveTaskProgressDialogCommand);
        var brackets = Find("wo-1001-1");
        // 10 of 40 completed gives 0.25. Saving as in progress also pins the task, and an update
        // made just now is not stale.
        Assert.Equal((false, ScheduledTaskStatus.InProgress, true, 0.25), (_vm.IsTaskProgressDialogOpen, brackets.Status, brackets.IsPinned, brackets.ProgressPercent));
        Assert.Equal(("Updated progress for \"Mill brackets\".", 1, 0), (_vm.WorkflowStatusText, _vm.InProgressTaskCount, _vm.StaleProgressTaskCount));

        _vm.SelectTask("wo-1002-1");
        // Starting the task through the selection pins it too.
        Run(_vm.MarkSelectedTaskInProgressCommand);
        Assert.Equal((ScheduledTaskStatus.InProgress, true, "Started \"Turn shafts\"."), (Find("wo-1002-1").Status, Find("wo-1002-1").IsPinned, _vm.WorkflowStatusText));
        Run(_vm.MarkSelectedTaskCompleteCommand);
        var shafts = Find("wo-1002-1");
        // Completion fills in minutes, quantity and actual end: 150 and 25 here.
        Assert.Equal((ScheduledTaskStatus.Complete, 150, 25m, true), (shafts.Status, shafts.CompletedMinutes, shafts.CompletedQuantity, shafts.ActualEnd.HasValue));
        Run(_vm.ClearSelectedTaskProgressCommand);
        shafts = Find("wo-1002-1");
        // Clearing resets status and progress fields, while the pin set by starting stays.
        Assert.Equal((ScheduledTaskStatus.Scheduled, null, 0, null, true), (shafts.Status, shafts.PlannedQuantity, shafts.CompletedMinutes, shafts.ActualStart, shafts.IsPinned));
    }

    [Fact]
    public void ContextTaskCommands_AndRelatedWorkViewNarrowsTheBoard()
    {
        Run(_vm.LoadProjectDemoCommand, _vm.ScheduleAllCommand);
        _vm.HandleUnschedule("launch-2");
        // The menu is refused for the unscheduled launch-2 and prepared for build-2.
        Assert.False(_vm.PrepareTaskContextMenu("launch-2"));
        Assert.True(_vm.PrepareTaskContextMenu("build-2"));
        // The unscheduled downstream task counted here is launch-2.
        Assert.Equal(("Build frontend", "Upstream: 3 total, 3 scheduled, 0 unscheduled | Downstream: 2 total, 1 scheduled, 1 unscheduled"), (_vm.ContextTaskName, _vm.ContextTaskDependencySummaryText));

        Run(_vm.ShowContextTaskDownstreamCommand);
        // Downstream and upstream views fill the work queue with the related tasks and switch to
        // work-queue mode.
        Assert.Equal(("launch-1,launch-2", "Showing downstream tasks for \"Build frontend\": 2."), (Sorted(_vm.FilteredWorkQueueItems.Select(item => item.RelatedTaskId)), _vm.WorkflowStatusText));
        Run(_vm.ShowContextTaskUpstreamCommand);
        Assert.Equal((true, "build-1,design-1,design-2"), (_vm.IsWorkQueueMode, Sorted(_vm.FilteredWorkQueueItems.Select(item => item.RelatedTaskId))));

        Run(_vm.ToggleContextTaskPinCommand);
        Assert.Equal((true, "Unpin During Reschedule"), (Find("build-2").IsPinned, _vm.ContextTaskPinCommandText));
        // The second toggle unpins. Focus then starts the view four hours before the task.
        Run(_vm.ToggleContextTaskPinCommand, _vm.FocusContextTaskCommand);
        Assert.Equal((false, Find("build-2").ScheduledStart!.Value.AddHours(-4)), (Find("build-2").IsPinned, _vm.VisibleStart));
        // Scheduling now a task that is already placed reports no feasible slot.
        Run(_vm.ScheduleContextTaskNowCommand);
        Assert.Equal("Could not schedule \"Build frontend\": no feasible slot found.", _vm.WorkflowStatusText);
        Run(_vm.UnscheduleContextTaskCommand);
        Assert.Equal((false, "build-2"), (Find("build-2").IsScheduled, _vm.BoardSelectedTaskId));
        var slot = _service.GetEarliestSlotSuggestion("build-2")!;
        Run(_vm.ScheduleContextTaskNowCommand);
        // Once unscheduled, schedule-now uses the suggested slot.
        Assert.Equal((slot.ResourceId, slot.RunStart), (Find("build-2").AssignedResourceId, Find("build-2").ScheduledStart));

        _vm.SelectTask("design-1");
        _vm.PrepareTaskContextMenu("build-2");
        // The view follows the context task build-2, not the selected design-1, and narrows bars
        // and rows to its group.
        Run(_vm.ToggleContextTaskRelatedWorkViewCommand);
        Assert.Equal(("Related Work View: Build", "build-1,build-2", "developer"), (_vm.RelatedWorkViewTitle, Sorted(_vm.Bars.Select(bar => bar.TaskId)), Sorted(_vm.Rows.Select(row => row.ResourceId))));
        _vm.ToggleRelatedWorkView();
        // Toggling it off restores the full board of five bars and three rows.
        Assert.Equal((false, 5, 3), (_vm.IsRelatedWorkViewActive, _vm.Bars.Count, _vm.Rows.Count));
    }

    [Fact]
    public void BoardSettings_AndImportPreviewEvents()
    {
        var view = _service.CurrentWorkspace.ViewState;
        Run(_vm.OpenScheduleSettingsCommand);
        (_vm.ScheduleSettingsStartDateText, _vm.ScheduleSettingsLengthDaysText) = (" ", "0");
        Run(_vm.ApplyScheduleSettingsCommand);
        // Both input errors arrive in one message, and the panel stays open.
        Assert.Equal((true, "Start date is required. Schedule length must be greater than zero."), (_vm.IsScheduleSettingsOpen, _vm.ScheduleSettingsValidationMessage));
        (_vm.ScheduleSettingsStartDateText, _vm.ScheduleSettingsLengthDaysText) = ("2030-01-07", "14");
        Run(_vm.ApplyScheduleSettingsCommand);
        // The expected start carries the machine's local offset, because it is built from a
        // DateTime.
        var start = new DateTimeOffset(new DateTime(2030, 1, 7));
        Assert.Equal((false, start, start.AddDays(14)), (_vm.IsScheduleSettingsOpen, _vm.VisibleStart, _vm.VisibleEnd));

        // Next moves the 14-day window by 7 days. Previous moves it back, and extend then adds 7
        // days to the end.
        Run(_vm.NextHorizonCommand);
        Assert.Equal((start.AddDays(7), start.AddDays(21)), (view.VisibleStart, view.VisibleEnd));
        Run(_vm.PreviousHorizonCommand, _vm.ExtendHorizonCommand);
        Assert.Equal((start, start.AddDays(21)), (_vm.VisibleStart, _vm.VisibleEnd));

        Run(_vm.ZoomInCommand, _vm.ZoomInCommand);
        // Two zoom-ins reach hourly and three zoom-outs reach weekly, on both the view state and
        // the view model.
        Assert.Equal(TimelineZoomLevel.Hourly, view.ZoomLevel);
        Run(_vm.ZoomOutCommand, _vm.ZoomOutCommand, _vm.ZoomOutCommand);
        Assert.Equal((TimelineZoomLevel.Weekly, TimelineZoomLevel.Weekly), (view.ZoomLevel, _vm.ZoomLevel));

        _vm.FrozenUntilText = "2030-01-08 12:00";
        Run(_vm.ApplyFrozenUntilCommand);
        // The status shows month/day and hour:minute.
        Assert.Equal((true, "Frozen until 01/08 12:00"), (_vm.HasFrozenZone, _vm.FrozenZoneStatus));
        Run(_vm.ClearFrozenUntilCommand);
        Assert.Equal((false, "No freeze window", null), (_vm.HasFrozenZone, _vm.FrozenZoneStatus, view.FrozenUntil));

        Run(_vm.ApplyMutedPaletteCommand);
        _vm.TimelinePalette.GridLineColor = "#222222";
        // Settings is read again from disk, so the muted late-bar color and the edited grid line
        // were both persisted.
        Assert.Equal((TimelinePalette.Muted().LateBarColor, "#222222"), (Settings.LoadTimelinePalette().LateBarColor, Settings.LoadTimelinePalette().GridLineColor));
        Run(_vm.ToggleBoardFocusModeCommand);
        Assert.True(_vm.IsBoardFocusMode);

        var events = new List<string>();
        _vm.ApplyImportPreviewRequested += (_, _) => events.Add("apply");
        _vm.ImportPreviewCanceledRequested += (_, _) => events.Add("cancel");
        _vm.CancelImportPreviewCommand.CanExecuteChanged += (_, _) => events.Add("cancel enabled changed");
        var section = new ImportPreviewSection { Title = "Tasks" };
        section.Add(ImportPreviewChangeKind.Added);
        _vm.OpenImportPreview(new ImportPreviewResult { SourceLabel = "CSV: tasks.csv", Sections = [section] });
        Assert.Equal((true, "Tasks: 1 added, 0 updated, 0 unchanged, 0 skipped", "Review the import summary before applying changes."), (_vm.IsImportPreviewOpen, _vm.ImportPreviewSummaryText, _vm.ImportPreviewWarningText));
        Assert.True(_vm.ApplyImportPreviewCommand.CanExecute(null) && _vm.CancelImportPreviewCommand.CanExecute(null));
        Run(_vm.ApplyImportPreviewCommand, _vm.CancelImportPreviewCommand);
        // Each command raises the cancel command's CanExecuteChanged before its own event.
        Assert.Equal(["cancel enabled changed", "apply", "cancel enabled changed", "cancel"], events);
        // Cancel closes the preview and empties its sections.
        Assert.Equal((false, 0, "Import canceled. No workspace data was changed."), (_vm.IsImportPreviewOpen, _vm.ImportPreviewSections.Count, _vm.WorkflowStatusText));

        var unchanged = new ImportPreviewSection { Title = "Resources" };
        unchanged.Add(ImportPreviewChangeKind.Unchanged, "Check the team.");
        _vm.OpenImportPreview(new ImportPreviewResult { Sections = [unchanged] });
        // With only this unchanged, warned section, apply is disabled and the warning text
        // explains what applying does.
        Assert.Equal((false, "Review warnings before applying. Existing records missing from import files will not be deleted."), (_vm.ApplyImportPreviewCommand.CanExecute(null), _vm.ImportPreviewWarningText));
    }

    [Fact]
    public void TeamsList_SelectsATeamForEditingAndSavesIt()
    {
        Run(_vm.LoadTeamDemoCommand);
        _vm.SelectResource("anna");
        _vm.SelectTeam("team-mech");
        // Selecting a team clears the resource selection and enables saving.
        Assert.Equal(("Mechanical", null, true), (_vm.SelectedTeam?.Name, _vm.SelectedResource, _vm.SaveSelectedTeamCommand.CanExecute(null)));
        _vm.SelectedTeam!.Name = "Fabrication";
        Run(_vm.SaveSelectedTeamCommand);
        // The rename reaches the team list only after saving.
        Assert.Equal("Electrical,Fabrication", Sorted(_vm.Teams.Select(team => team.Name)));
    }

    [Fact]
    public void QuickTask_AddsNamedTasksToTheSelectedWorkPackage_AndNewTaskJoinsTheQueue()
    {
        Run(_vm.LoadProductionDemoCommand);
        _vm.SelectWorkPackage("wo-1001");
        (_vm.QuickTaskName, _vm.QuickTaskDurationMinutes, _vm.QuickTaskCount) = ("Deburr", "45", "2");
        // A count of 2 creates two tasks, numbered after the name, with the given minutes in the
        // selected package. The form then resets and the first new task is selected.
        Run(_vm.AddTaskToSelectedWorkPackageCommand);
        Assert.Equal([("Deburr 1", 45, "wo-1001"), ("Deburr 2", 45, "wo-1001")],
            _service.CurrentWorkspace.Tasks.Where(task => task.Name.StartsWith("Deburr")).Select(task => (task.Name, task.DurationMinutes, task.WorkPackageId)));
        Assert.Equal(("Deburr 1", "", "1"), (_vm.SelectedTask?.Name, _vm.QuickTaskName, _vm.QuickTaskCount));

        Run(_vm.AddTaskCommand);
        // A plain new task is selected, has no package and joins the unscheduled queue.
        Assert.Equal((true, null), (_vm.IsTaskInspectorVisible, _vm.SelectedTask?.WorkPackageId));
        Assert.Contains(_vm.UnscheduledTasks, card => card.TaskId == _vm.SelectedTask!.TaskId);
    }
}
