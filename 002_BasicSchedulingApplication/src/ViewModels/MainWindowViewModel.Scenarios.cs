/*
 * Drives the main window's board prompt, command refreshes, scenario comparison, reschedule
 * preview and rule scoring, and the right panel and Work Queue filtering, mostly by turning the
 * workspace service's current workspace into observable collections and flags for the view. A
 * scenario baseline is a per-task snapshot of assignment, times and status; capturing one or
 * previewing a reschedule sets it, reverting writes it back through the service, and accepting
 * clears it. A reschedule preview is a separate workspace held in _pendingReschedulePreview until
 * it is applied or canceled. Scoring builds one preview per optimization rule and ranks them.
 */
using System.Collections.ObjectModel;
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Picks the first matching case in a fixed order: everything empty, no resources, no tasks,
    /// nothing scheduled, otherwise the prompt is hidden. For example, 3 resources, 1 work package
    /// and 0 tasks skips the first two checks and shows "Add Work". All four button flags are reset
    /// first, so each branch only switches on the ones it wants.
    /// </summary>
    private void UpdateBoardSetupPrompt()
    {
        // Counted from the workspace itself, while the checks below read the count properties, so
        // those properties must already be current when this runs.
        var scheduledTaskCount = _workspaceService.CurrentWorkspace
            .Tasks
            .Count(task => task.IsScheduled);
        ShowBoardPromptAddResource = false;
        ShowBoardPromptAddWorkPackage = false;
        ShowBoardPromptScheduleAll = false;
        ShowBoardPromptDemoData = false;

        // Only the three setup cases offer demo data; once tasks exist but none is scheduled, demo
        // data is no longer offered.
        if (ResourceCount == 0 && TaskCount == 0 && WorkPackageCount == 0)
        {
            IsBoardSetupPromptVisible = true;
            BoardSetupPromptTitle = "Start your first schedule";
            BoardSetupPromptMessage = "Add or import resources and work packages, then let SequenceBoard build the first schedule.";
            ShowBoardPromptAddResource = true;
            ShowBoardPromptAddWorkPackage = true;
            ShowBoardPromptDemoData = true;
            return;
        }

        if (ResourceCount == 0)
        {
            IsBoardSetupPromptVisible = true;
            BoardSetupPromptTitle = "Start your first schedule - Add Capacity";
            BoardSetupPromptMessage = "Add or import resources so work has a place to land on the schedule.";
            ShowBoardPromptAddResource = true;
            ShowBoardPromptDemoData = true;
            return;
        }

        if (TaskCount == 0)
        {
            IsBoardSetupPromptVisible = true;
            BoardSetupPromptTitle = "Start your first schedule - Add Work";
            BoardSetupPromptMessage = "Add or import work packages with tasks, then review the Work Queue.";
            ShowBoardPromptAddWorkPackage = true;
            ShowBoardPromptDemoData = true;
            return;
        }

        if (scheduledTaskCount == 0)
        {
            IsBoardSetupPromptVisible = true;
            BoardSetupPromptTitle = "Start your first schedule - Ready To Schedule";
            BoardSetupPromptMessage = "Unscheduled work is ready. Review it, then click Schedule All.";
            ShowBoardPromptScheduleAll = true;
            ShowBoardPromptAddWorkPackage = true;
            return;
        }

        IsBoardSetupPromptVisible = false;
        BoardSetupPromptTitle = string.Empty;
        BoardSetupPromptMessage = string.Empty;
    }

    /// <summary>
    /// Replaces the contents rather than the collection instance, so existing bindings keep
    /// working. The source is enumerated lazily after Clear, so a query over target itself would
    /// see an empty collection.
    /// </summary>
    private static void Sync<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();

        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    private IEnumerable<TeamOption> BuildTeamOptions()
    {
        // The empty-id "Ungrouped" option always comes first, ahead of the sorted teams.
        yield return new TeamOption
        {
            TeamId = string.Empty,
            Name = "Ungrouped"
        };

        // Teams are ordered by name ignoring case, with the id breaking ties, so two teams with
        // the same name keep a stable order.
        foreach (var team in _workspaceService.CurrentWorkspace
                     .Teams
                     .OrderBy(team => team.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(team => team.TeamId, StringComparer.OrdinalIgnoreCase))
        {
            yield return new TeamOption
            {
                TeamId = team.TeamId,
                Name = team.Name
            };
        }
    }

    /// <summary>
    /// Makes each selection-dependent command re-query its CanExecute, and ends with the data table
    /// commands so they refresh together with the rest.
    /// </summary>
    private void UpdateSelectionCommandStates()
    {
        SaveSelectedTaskCommand.NotifyCanExecuteChanged();
        MarkSelectedTaskInProgressCommand.NotifyCanExecuteChanged();
        MarkSelectedTaskCompleteCommand.NotifyCanExecuteChanged();
        ClearSelectedTaskProgressCommand.NotifyCanExecuteChanged();
        AddTaskToSelectedWorkPackageCommand.NotifyCanExecuteChanged();
        MoveSelectedWorkPackageTaskUpCommand.NotifyCanExecuteChanged();
        MoveSelectedWorkPackageTaskDownCommand.NotifyCanExecuteChanged();
        DeleteSelectedWorkPackageTaskCommand.NotifyCanExecuteChanged();
        RescheduleSelectedWorkPackageCommand.NotifyCanExecuteChanged();
        SaveSelectedResourceCommand.NotifyCanExecuteChanged();
        SaveSelectedTeamCommand.NotifyCanExecuteChanged();
        SaveSelectedWorkPackageCommand.NotifyCanExecuteChanged();
        AddResourceExceptionCommand.NotifyCanExecuteChanged();
        DeleteTaskCommand.NotifyCanExecuteChanged();
        ArchiveResourceCommand.NotifyCanExecuteChanged();
        JumpToBlockingTaskCommand.NotifyCanExecuteChanged();
        FocusEarliestSlotCommand.NotifyCanExecuteChanged();
        ScheduleSelectedTaskNowCommand.NotifyCanExecuteChanged();
        NotifyDataTableCommandsChanged();
    }

    /// <summary>
    /// Kept separate so data table selection changes can refresh just these three commands.
    /// </summary>
    private void NotifyDataTableCommandsChanged()
    {
        ScheduleDataTableSelectionCommand.NotifyCanExecuteChanged();
        UnscheduleDataTableSelectionCommand.NotifyCanExecuteChanged();
        UpdateDataTableProgressCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any pending preview is dropped first, so the baseline describes the schedule actually in the
    /// workspace.
    /// </summary>
    private void CaptureScenarioBaseline()
    {
        _pendingReschedulePreview = null;
        IsReschedulePreviewActive = false;
        // Keys ignore case, matching the lookup done on revert; two task ids that differ only in
        // case make ToDictionary throw.
        _scenarioBaseline = _workspaceService.CurrentWorkspace
            .Tasks
            .ToDictionary(
                task => task.TaskId,
                task => new ScenarioTaskSnapshot(
                    task.TaskId,
                    task.AssignedResourceId,
                    task.ScheduledStart,
                    task.ScheduledEnd,
                    task.Status),
                StringComparer.OrdinalIgnoreCase);
        _scenarioBaselineCapturedAt = DateTimeOffset.Now;
        IsScenarioBaselineActive = true;
        // With the baseline just taken from the same workspace, the comparison rows are built
        // right away.
        RefreshScenarioComparisonRows();
        WorkflowStatusText = $"Scenario baseline captured with {_scenarioBaseline.Count} tasks.";
    }

    /// <summary>
    /// Clears both the baseline and any pending preview and empties both scenario grids; the
    /// workspace is left as it is, so the current schedule simply stays in place.
    /// </summary>
    private void AcceptScenario()
    {
        _scenarioBaseline = null;
        _scenarioBaselineCapturedAt = null;
        _pendingReschedulePreview = null;
        IsScenarioBaselineActive = false;
        IsReschedulePreviewActive = false;
        ScenarioSummaryText = "Scenario accepted. No baseline is active.";
        Sync(ScenarioGridRows, Array.Empty<ScenarioGridRow>());
        Sync(FilteredScenarioGridRows, Array.Empty<ScenarioGridRow>());
        WorkflowStatusText = "Scenario accepted as the current schedule.";
    }

    /// <summary>
    /// Does nothing when no baseline has been captured. The baseline is not cleared afterwards, so
    /// the same snapshot can be reverted to again.
    /// </summary>
    private void RevertScenario()
    {
        if (_scenarioBaseline is null)
        {
            return;
        }

        _pendingReschedulePreview = null;
        IsReschedulePreviewActive = false;

        // Tasks added after the baseline was captured have no snapshot and keep their current
        // values; tasks removed since are not restored. The restore goes through the service, so it
        // is saved and can be undone like any other change.
        var restored = _workspaceService.CurrentWorkspace.Clone();
        foreach (var task in restored.Tasks)
        {
            if (!_scenarioBaseline.TryGetValue(task.TaskId, out var snapshot))
            {
                continue;
            }

            task.AssignedResourceId = snapshot.AssignedResourceId;
            task.ScheduledStart = snapshot.ScheduledStart;
            task.ScheduledEnd = snapshot.ScheduledEnd;
            task.Status = snapshot.Status;
        }

        _workspaceService.ApplySchedulePreview(restored);
        WorkflowStatusText = "Scenario reverted to the captured baseline.";
        Refresh();
    }

    /// <summary>
    /// Takes a fresh baseline from the current schedule and then asks the service for a full
    /// reschedule, so the comparison rows set the preview against the schedule just before it.
    /// Unlike a plain capture, this keeps the preview in _pendingReschedulePreview and flags it
    /// active.
    /// </summary>
    private void PreviewRescheduleImpact()
    {
        _scenarioBaseline = _workspaceService.CurrentWorkspace
            .Tasks
            .ToDictionary(
                task => task.TaskId,
                task => new ScenarioTaskSnapshot(
                    task.TaskId,
                    task.AssignedResourceId,
                    task.ScheduledStart,
                    task.ScheduledEnd,
                    task.Status),
                StringComparer.OrdinalIgnoreCase);
        _scenarioBaselineCapturedAt = DateTimeOffset.Now;
        _pendingReschedulePreview = _workspaceService.PreviewRescheduleAll();
        IsScenarioBaselineActive = true;
        IsReschedulePreviewActive = true;

        // Lookup tables come from the preview itself, so display tasks resolve their work packages
        // and related tasks inside the previewed schedule.
        var workPackagesById = ScheduleSemantics.BuildWorkPackagesById(_pendingReschedulePreview.WorkPackages);
        var tasksById = ScheduleSemantics.BuildTasksById(_pendingReschedulePreview.Tasks);
        var displayTasks = _pendingReschedulePreview.Tasks
            .Select(task => CreateDisplayTask(task, tasksById, workPackagesById))
            .ToList();
        Sync(ScenarioGridRows, BuildScenarioGridRows(displayTasks, workPackagesById));
        RefreshFilteredDataTableRows();
        SelectedDataTableTab = DataTableTab.Scenarios;
        // The count reported is the number of rows in the scenario grid.
        WorkflowStatusText = $"Previewed Reschedule All: {ScenarioGridRows.Count} task changes.";
    }

    /// <summary>
    /// With no pending preview this does nothing. The baseline flag is left set, so after applying
    /// the previous schedule still serves for comparison and revert.
    /// </summary>
    private void ApplyReschedulePreview()
    {
        if (_pendingReschedulePreview is null)
        {
            return;
        }

        _workspaceService.ApplySchedulePreview(_pendingReschedulePreview);
        _pendingReschedulePreview = null;
        IsReschedulePreviewActive = false;
        WorkflowStatusText = "Applied reschedule preview.";
        Refresh();
    }

    /// <summary>
    /// The grids are emptied even when the baseline stays active; the summary text tells the two
    /// cases apart.
    /// </summary>
    private void CancelReschedulePreview()
    {
        _pendingReschedulePreview = null;
        IsReschedulePreviewActive = false;
        ScenarioSummaryText = IsScenarioBaselineActive
            ? "Reschedule preview canceled. Scenario baseline remains active."
            : "Reschedule preview canceled.";
        Sync(ScenarioGridRows, Array.Empty<ScenarioGridRow>());
        Sync(FilteredScenarioGridRows, Array.Empty<ScenarioGridRow>());
        WorkflowStatusText = "Reschedule preview canceled. No schedule changes were applied.";
    }

    /// <summary>
    /// Runs one full reschedule preview per value of OptimizationRuleKind; none of them is applied.
    /// Rows are ranked by highest score, then by fewest late minutes, then by shortest makespan, so
    /// rows[0] is the best and becomes the selected row.
    /// </summary>
    private void ScoreOptimizationRules()
    {
        var rows = Enum.GetValues<OptimizationRuleKind>()
            .Select(rule =>
            {
                var preview = _workspaceService.PreviewRescheduleAll(rule);
                return BuildOptimizationScoreRow(rule, preview);
            })
            .OrderByDescending(row => row.Score)
            .ThenBy(row => row.TotalLateMinutes)
            .ThenBy(row => row.MakespanMinutes)
            .ToList();

        Sync(OptimizationScoreGridRows, rows);
        RefreshFilteredDataTableRows();
        SelectedDataTableTab = DataTableTab.Optimization;
        SelectedOptimizationScoreGridRow = rows.FirstOrDefault();
        WorkflowStatusText = rows.Count == 0
            ? "No optimization scores were generated."
            : $"Scored {rows.Count} scheduling rules. Best: {rows[0].RuleName} ({rows[0].Score}).";
    }

    /// <summary>
    /// Builds a new preview for the selected rule from the current workspace instead of reusing the
    /// one that was scored, then applies it and refreshes.
    /// </summary>
    private void ApplySelectedOptimizationRule()
    {
        if (SelectedOptimizationScoreGridRow is null)
        {
            return;
        }

        var preview = _workspaceService.PreviewRescheduleAll(SelectedOptimizationScoreGridRow.Rule);
        _workspaceService.ApplySchedulePreview(preview);
        WorkflowStatusText = $"Applied optimization rule: {SelectedOptimizationScoreGridRow.RuleName}.";
        Refresh();
    }

    /// <summary>
    /// Scores one previewed workspace, so rules can be compared on the same data.
    /// </summary>
    private OptimizationScoreGridRow BuildOptimizationScoreRow(OptimizationRuleKind rule, ScheduleWorkspace workspace)
    {
        var workPackagesById = ScheduleSemantics.BuildWorkPackagesById(workspace.WorkPackages);
        var scheduled = workspace.Tasks
            .Where(task => task.IsScheduled)
            .ToList();
        var lateMinutes = scheduled
            .Select(task => CalculateLateMinutes(task.ScheduledEnd, ScheduleSemantics.GetEffectiveDueDate(task, workPackagesById)))
            .ToList();
        // Makespan is the span in whole minutes, rounded up, from the earliest scheduled start to
        // the latest scheduled end; with nothing scheduled it is 0. The null-forgiving reads treat
        // every scheduled task as having both a start and an end.
        var makespanMinutes = scheduled.Count == 0
            ? 0
            : (int)Math.Ceiling((scheduled.Max(task => task.ScheduledEnd!.Value) - scheduled.Min(task => task.ScheduledStart!.Value)).TotalMinutes);
        var unscheduled = workspace.Tasks.Count(task => !task.IsScheduled);
        var totalLate = lateMinutes.Sum();
        var lateCount = lateMinutes.Count(minutes => minutes > 0);
        // Each scheduled task adds 100, each unscheduled task costs 150, each late task costs 50,
        // each late minute costs 1, and each whole hour of makespan costs 1, with the total
        // floored at 0. Example: 10 scheduled, 1 unscheduled, 2 late for 90 minutes and a
        // 600-minute makespan give 1000 - 150 - 100 - 90 - 10 = 650.
        var score = Math.Max(0, (scheduled.Count * 100) - (unscheduled * 150) - (lateCount * 50) - totalLate - (makespanMinutes / 60));

        return new OptimizationScoreGridRow
        {
            Rule = rule,
            RuleName = GetOptimizationRuleName(rule),
            ScheduledCount = scheduled.Count,
            UnscheduledCount = unscheduled,
            LateCount = lateCount,
            TotalLateMinutes = totalLate,
            MakespanMinutes = makespanMinutes,
            Score = score
        };
    }

    /// <summary>
    /// Any value not listed, including new ones, is shown as "Earliest Start".
    /// </summary>
    private static string GetOptimizationRuleName(OptimizationRuleKind rule)
    {
        return rule switch
        {
            OptimizationRuleKind.PrioritizeDueDate => "Prioritize Due Date",
            OptimizationRuleKind.MinimizeSetup => "Minimize Setup",
            OptimizationRuleKind.MinimizeSetupLookAhead => "Minimize Setup + Look Ahead",
            _ => "Earliest Start"
        };
    }

    /// <summary>
    /// Builds comparison rows from the live workspace; unlike the preview path, the tasks come from
    /// the current schedule.
    /// </summary>
    private void RefreshScenarioComparisonRows()
    {
        var workPackagesById = ScheduleSemantics.BuildWorkPackagesById(_workspaceService.CurrentWorkspace.WorkPackages);
        var currentTasks = _workspaceService.CurrentWorkspace.Tasks
            .Select(task => CreateDisplayTask(task, ScheduleSemantics.BuildTasksById(_workspaceService.CurrentWorkspace.Tasks), workPackagesById))
            .ToList();
        Sync(ScenarioGridRows, BuildScenarioGridRows(currentTasks, workPackagesById));
        RefreshFilteredDataTableRows();
    }

    /// <summary>
    /// A null or blank id clears the selection. An id with no matching row leaves both the tab and
    /// the selection unchanged; a match switches to the Operations tab and selects the row only
    /// when it is a different instance.
    /// </summary>
    private void SelectDataTableOperationForTask(string? taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            SelectedOperationGridRow = null;
            return;
        }

        var row = OperationGridRows.FirstOrDefault(candidate =>
            string.Equals(candidate.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        if (row is not null)
        {
            SelectedDataTableTab = DataTableTab.Operations;
            if (!ReferenceEquals(SelectedOperationGridRow, row))
            {
                SelectedOperationGridRow = row;
            }
        }
    }

    /// <summary>
    /// Makes each command in the task context menu re-query its CanExecute, for use when the
    /// context task changes.
    /// </summary>
    private void NotifyContextTaskCommandsChanged()
    {
        OpenContextTaskDetailsCommand.NotifyCanExecuteChanged();
        FocusContextTaskCommand.NotifyCanExecuteChanged();
        ToggleContextTaskRelatedWorkViewCommand.NotifyCanExecuteChanged();
        UnscheduleContextTaskCommand.NotifyCanExecuteChanged();
        ScheduleContextTaskNowCommand.NotifyCanExecuteChanged();
        ToggleContextTaskPinCommand.NotifyCanExecuteChanged();
        ShowContextTaskUpstreamCommand.NotifyCanExecuteChanged();
        ShowContextTaskDownstreamCommand.NotifyCanExecuteChanged();
        ContextTaskUpdateProgressCommand.NotifyCanExecuteChanged();
        StartContextTaskCommand.NotifyCanExecuteChanged();
        CompleteContextTaskCommand.NotifyCanExecuteChanged();
        ClearContextTaskProgressCommand.NotifyCanExecuteChanged();
    }

    private void SelectRightPanelMode(RightPanelMode mode)
    {
        SelectedRightPanelMode = mode;
    }

    /// <summary>
    /// The category is set before the panel mode changes, so the Setup panel opens on the requested
    /// category.
    /// </summary>
    private void ShowSetupCategory(SetupCategory category)
    {
        SelectedSetupCategory = category;
        SelectedRightPanelMode = RightPanelMode.Setup;
    }

    /// <summary>
    /// The scope is cleared first, so choosing a filter always shows it across all tasks; the list
    /// is then rebuilt to match.
    /// </summary>
    private void ShowWorkQueueFilter(WorkQueueFilter filter)
    {
        ClearWorkQueueScope();
        SelectedRightPanelMode = RightPanelMode.WorkQueue;
        SelectedWorkQueueFilter = filter;
        RefreshFilteredWorkQueueItems();
    }

    /// <summary>
    /// With both fields null, the queue is treated as unscoped.
    /// </summary>
    private void ClearWorkQueueScope()
    {
        _workQueueScopedTaskIds = null;
        _workQueueScopeDescription = null;
    }

    /// <summary>
    /// Chooses the inspector first and then switches the panel to Details.
    /// </summary>
    private void ShowInspector(InspectorKind kind)
    {
        SelectedInspectorKind = kind;
        SelectedRightPanelMode = RightPanelMode.Details;
    }

    /// <summary>
    /// Raises a change notification for each of these names, so bound views re-read the panel's
    /// visibility, title and message.
    /// </summary>
    private void NotifyInspectorVisibilityChanged()
    {
        OnPropertyChanged(nameof(IsRightPanelInfoVisible));
        OnPropertyChanged(nameof(IsNoInspectorVisible));
        OnPropertyChanged(nameof(IsSetupInfoVisible));
        OnPropertyChanged(nameof(IsResourceSetupVisible));
        OnPropertyChanged(nameof(IsTaskInspectorVisible));
        OnPropertyChanged(nameof(IsResourceInspectorVisible));
        OnPropertyChanged(nameof(IsWorkPackageInspectorVisible));
        OnPropertyChanged(nameof(IsWorkPackageSetupVisible));
        OnPropertyChanged(nameof(IsWorkPackageTabVisible));
        OnPropertyChanged(nameof(RightPanelInfoTitle));
        OnPropertyChanged(nameof(RightPanelInfoMessage));
    }

    /// <summary>
    /// Builds the visible list in three steps: match the item kind to the selected filter, where
    /// All and any unlisted filter keep every item; keep only items tied to scoped tasks; then,
    /// under All, add plain items for scoped tasks that have none. Example: scope {A, B} with a
    /// Late item for A gives the Late item plus a plain item for B under All, but only A's item
    /// under Late. While a non-empty scope is set, items with no related task are dropped.
    /// </summary>
    private void RefreshFilteredWorkQueueItems()
    {
        Sync(
            FilteredWorkQueueItems,
            WorkQueueItems.Where(item =>
                SelectedWorkQueueFilter switch
                {
                    WorkQueueFilter.Unscheduled => item.Kind == WorkQueueItemKind.Unscheduled,
                    WorkQueueFilter.Late => item.Kind == WorkQueueItemKind.Late,
                    WorkQueueFilter.Blocked => item.Kind == WorkQueueItemKind.Blocked,
                    WorkQueueFilter.NoCapableResource => item.Kind == WorkQueueItemKind.NoCapableResource,
                    WorkQueueFilter.InProgress => item.Kind == WorkQueueItemKind.InProgress,
                    WorkQueueFilter.StaleProgress => item.Kind == WorkQueueItemKind.StaleProgress,
                    WorkQueueFilter.OnHold => item.Kind == WorkQueueItemKind.OnHold,
                    WorkQueueFilter.DataIssues => item.Kind == WorkQueueItemKind.ValidationIssue,
                    _ => true
                })
            // An empty scope is the starting "All tasks" state, like a cleared one.
            .Where(item => _workQueueScopedTaskIds is null or { Count: 0 } || (item.RelatedTaskId is not null && _workQueueScopedTaskIds.Contains(item.RelatedTaskId)))
            // The queue holds only problem items, so under All a scoped task without one gets a
            // plain item of its own.
            .Concat(_workspaceService.CurrentWorkspace.Tasks
                .Where(task => SelectedWorkQueueFilter == WorkQueueFilter.All && _workQueueScopedTaskIds?.Contains(task.TaskId) == true
                    && !WorkQueueItems.Any(item => item.RelatedTaskId == task.TaskId))
                .Select(task => new WorkQueueItem { Title = task.Name, RelatedTaskId = task.TaskId })));
    }
}
