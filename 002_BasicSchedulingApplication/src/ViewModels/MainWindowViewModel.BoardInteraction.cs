/*
 * Rebuilds the view model's bound lists, counts and panels from the workspace service's current
 * workspace, and handles board actions such as selecting, unscheduling, nudging, context-menu
 * commands and the Related Work View. Refresh is the main rebuild: it derives display tasks,
 * applies the schedule filter text, then syncs counts, validation, resource lanes, timeline bars,
 * unscheduled cards and grid tables before rerunning the selection panels. RefreshTimeline
 * rebuilds tasks and bars on its own but reads the Rows collection, so it depends on Rows being
 * synced first. Selections hold clones of workspace items, and changes reach the workspace only
 * through service calls such as MoveTask, UnscheduleTask and SaveTask. Many handlers end with
 * Refresh so the derived collections match the workspace again.
 */
using System.Text.Json;
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds every list, count and panel from the current workspace. Selections keep their
    /// clones, so unsaved inspector edits survive; only the panels that describe them are rebuilt.
    /// </summary>
    private void Refresh()
    {
        // Every list below is derived from this one workspace snapshot and the two id lookups
        // built from it.
        var workspace = _workspaceService.CurrentWorkspace;
        // One instant is captured so every overdue and stale-progress check in this pass uses the
        // same time.
        var now = DateTimeOffset.Now;
        var workPackagesById = ScheduleSemantics.BuildWorkPackagesById(workspace.WorkPackages);
        var tasksById = ScheduleSemantics.BuildTasksById(workspace.Tasks);
        // Display tasks are built with both lookups so they carry derived values, such as the
        // effective due date, that the stored tasks lack.
        var tasks = workspace.Tasks
            .Select(item => CreateDisplayTask(item, tasksById, workPackagesById))
            .ToList();
        // The text is trimmed first, and whitespace alone counts as no filter; with no filter,
        // filteredTasks is the same list as tasks.
        var filter = ScheduleFilterText.Trim();
        var hasFilter = !string.IsNullOrWhiteSpace(filter);
        var filteredTasks = hasFilter ? tasks.Where(task => TaskMatchesFilter(task, filter)).ToList() : tasks;

        // Bound collections get clones, so editing a row never changes the workspace's own
        // objects.
        Sync(Resources, workspace.Resources.Select(resource => resource.Clone()));
        Sync(Teams, workspace.Teams.Select(team => team.Clone()));
        Sync(WorkPackages, workspace.WorkPackages.Select(workPackage => workPackage.Clone()));
        Sync(TeamOptions, BuildTeamOptions());
        WorkPackageCount = workspace.WorkPackages.Count;
        ResourceCount = workspace.Resources.Count;
        TaskCount = workspace.Tasks.Count;
        // True only when all three counts are zero; a workspace with one resource and no tasks is
        // not empty.
        IsWorkspaceEmpty = WorkPackageCount == 0 && ResourceCount == 0 && TaskCount == 0;
        // All counts here use the unfiltered task list, so the schedule filter never changes the
        // totals.
        PinnedTaskCount = tasks.Count(task => task.IsPinned);
        // Display tasks carry the effective due date, so IsLate includes the work package date.
        LateScheduledCount = tasks.Count(task => task.IsScheduled && task.IsLate);
        OverdueUnscheduledCount = tasks.Count(task => ScheduleSemantics.IsPastDue(task, workPackagesById, now));
        InProgressTaskCount = tasks.Count(task => task.Status == ScheduledTaskStatus.InProgress);
        StaleProgressTaskCount = tasks.Count(task => IsStaleProgressTask(task, now));
        OnHoldTaskCount = tasks.Count(task => task.Status == ScheduledTaskStatus.OnHold);
        // Each flag is derived straight from the count set just above, so a flag and its count
        // always agree.
        HasInProgressTasks = InProgressTaskCount > 0;
        HasStaleProgressTasks = StaleProgressTaskCount > 0;
        HasOnHoldTasks = OnHoldTaskCount > 0;
        HasLateScheduledIssues = LateScheduledCount > 0;
        HasOverdueUnscheduledIssues = OverdueUnscheduledCount > 0;

        var validation = _workspaceService.Validation;
        // The issue items are built once and reused for the work queue below, so the validation
        // panel and the queue describe the same messages.
        var issues = validation.Messages.Select(CreateValidationIssueItem).ToList();
        Sync(ValidationMessages, validation.Messages);
        Sync(ValidationIssueItems, issues);
        ValidationMessageCount = validation.Messages.Count;
        ValidationErrorCount = validation.ErrorCount;
        ValidationWarningCount = validation.WarningCount;
        HasValidationIssues = ValidationMessageCount > 0;
        HasValidationErrors = ValidationErrorCount > 0;
        ValidationSummaryText = BuildValidationSummaryText(ValidationErrorCount, ValidationWarningCount);
        ValidationGuidanceText = BuildValidationGuidanceText(ValidationErrorCount, ValidationWarningCount);

        // The view state is copied on every refresh, so window changes written by FocusContextTask
        // or ScheduleContextTaskNow appear here.
        ZoomLevel = workspace.ViewState.ZoomLevel;
        VisibleStart = workspace.ViewState.VisibleStart;
        VisibleEnd = workspace.ViewState.VisibleEnd;
        // The timeline reaches at least the latest scheduled end, so work beyond the window stays
        // reachable.
        TimelineEnd = tasks.Select(task => task.ScheduledEnd ?? VisibleEnd).Append(VisibleEnd).Max();
        HasFrozenZone = workspace.ViewState.FrozenUntil.HasValue;
        // Shows the freeze boundary as month/day and 24-hour time, or a fixed text when no freeze
        // is set.
        FrozenZoneStatus = workspace.ViewState.FrozenUntil is { } frozenUntil ? $"Frozen until {frozenUntil:MM/dd HH:mm}" : "No freeze window";
        WorkspaceLocationText = GetWorkspaceLocationText();
        // The scheduled count comes from the unfiltered list, so a filter does not change this
        // status line.
        StatusText = $"{GetWorkspaceDisplayName(_workspaceService.CurrentWorkspacePath)}: {tasks.Count(task => task.IsScheduled)} of {TaskCount} tasks scheduled.";

        // With grouping on, lanes are ordered by team name; the workspace order is kept inside a
        // team.
        var rows = workspace.Resources
            .Select(resource => new ScheduleRowModel
            {
                ResourceId = resource.ResourceId,
                ResourceName = resource.Name,
                TeamName = workspace.Teams.FirstOrDefault(team => string.Equals(team.TeamId, resource.TeamId, StringComparison.OrdinalIgnoreCase))?.Name ?? "Ungrouped",
                IsActive = resource.IsActive,
                CapabilityTags = resource.CapabilityTags.ToList()
            })
            .OrderBy(row => GroupTimelineByTeam ? row.TeamName : string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Under a text filter a lane stays when it matches itself, holds a matching task, or can
        // take a matching unscheduled task.
        var relatedFilter = BuildRelatedWorkViewFilter(tasks, rows);
        // OrderBy is stable, so when grouping is off the constant key keeps the workspace order of
        // resources. A resource whose team id matches no team is labeled Ungrouped. A lane must
        // pass the Related Work View filter when that filter exists. Under a text filter,
        // scheduled tasks match a lane by assigned resource id, ignoring case, and unscheduled
        // tasks match by CanResourceRowRunTask.
        Sync(Rows, rows.Where(row =>
            (relatedFilter is null || relatedFilter.ResourceIds.Contains(row.ResourceId))
            && (!hasFilter
                || RowMatchesFilter(row, filter)
                || filteredTasks.Any(task => task.IsScheduled
                    ? string.Equals(task.AssignedResourceId, row.ResourceId, StringComparison.OrdinalIgnoreCase)
                    : CanResourceRowRunTask(row, task)))));
        // RefreshTimeline reads Rows, so it must run after the sync above. Its bars are limited to
        // the lanes just kept.
        RefreshTimeline();

        // Cards are grouped by work package name only when that toggle is on. Then the two
        // configurable sort keys apply, and the card name breaks any remaining ties.
        var unscheduledCards = filteredTasks
            .Where(task => !task.IsScheduled)
            .Select(task => CreateUnscheduledTaskCard(task, tasksById, workPackagesById, now))
            .OrderBy(card => GroupUnscheduledByWorkPackage ? card.WorkPackageDisplayName : string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(GetUnscheduledSortKeyPrimary)
            .ThenBy(GetUnscheduledSortKeySecondary)
            .ThenBy(card => card.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        Sync(UnscheduledTasks, unscheduledCards);
        // The prompt receives the total task count, the unfiltered unscheduled count, the number
        // of cards actually shown, and whether a filter is active.
        UpdateUnscheduledQueuePrompt(TaskCount, tasks.Count(task => !task.IsScheduled), unscheduledCards.Count, hasFilter);
        // Triage follows the filter, while the work queue on the next line is built from all
        // tasks.
        Sync(TriageTasks, BuildTriageItems(filteredTasks, workPackagesById));
        Sync(WorkQueueItems, BuildWorkQueueItems(tasks, tasksById, workPackagesById, issues, now));
        RefreshFilteredWorkQueueItems();

        // Operation rows are built once and reused as the source of the progress table below.
        var operationRows = BuildOperationGridRows(tasks, tasksById, workPackagesById, now);
        Sync(OperationGridRows, operationRows);
        Sync(DispatchGridRows, BuildDispatchGridRows(tasks, tasksById, workPackagesById, now));
        Sync(WorkPackageGridRows, BuildWorkPackageGridRows(tasks, workPackagesById));
        Sync(ResourceGridRows, BuildResourceGridRows(tasks, rows));
        Sync(CapacityGridRows, BuildCapacityGridRows(tasks));
        // The progress table lists the operations that are on the board or have progress to report.
        Sync(ProgressGridRows, operationRows.Where(row => row.IsScheduled || row.IsInProgress || row.IsOnHold || row.ProgressPercent > 0));
        // The issue grid mirrors the work queue items synced just above.
        Sync(IssueGridRows, WorkQueueItems);
        // History is listed newest first, and missing ids are shown as empty strings.
        Sync(ChangeHistoryGridRows, workspace.ChangeHistory
            .OrderByDescending(entry => entry.Timestamp)
            .Select(entry => new ChangeHistoryGridRow
            {
                Action = entry.Action,
                Summary = entry.Summary,
                Source = entry.Source,
                TaskId = entry.TaskId ?? string.Empty,
                ResourceId = entry.ResourceId ?? string.Empty,
                WorkPackageId = entry.WorkPackageId ?? string.Empty,
                Details = entry.Details
            }));
        // A pending reschedule preview keeps its own comparison rows until it is applied or
        // canceled.
        if (IsScenarioBaselineActive && _pendingReschedulePreview is null)
        {
            RefreshScenarioComparisonRows();
        }
        else
        {
            // Without a baseline, or while a preview owns the comparison rows, only the ordinary
            // filtered table rows are rebuilt.
            RefreshFilteredDataTableRows();
        }

        // The selection panels run last, after every collection is current.
        UpdateBoardSetupPrompt();
        // These change handlers are called directly so they rebuild their panels for the clones
        // Refresh left in place.
        OnSelectedWorkPackageChanged(SelectedWorkPackage);
        OnSelectedResourceChanged(SelectedResource);
        // Messages are fetched from the service by task id. With no selection the list is emptied.
        Sync(SelectedTaskMessages, SelectedTask is null ? Array.Empty<ValidationMessage>() : _workspaceService.BuildTaskMessages(SelectedTask.TaskId));
        UpdateSelectedTaskContext();
        UpdateSelectedTaskStatusSummary(tasksById, workPackagesById, now);
        NotifyContextTaskCommandsChanged();
        // Can-execute is re-evaluated on each refresh because the filter text may have changed.
        ClearScheduleFilterCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Recomputes display tasks and filter ids here instead of taking them from Refresh, so this
    /// method also works when called alone. Lanes come from whatever Rows last held.
    /// </summary>
    private void RefreshTimeline()
    {
        var workPackages = ScheduleSemantics.BuildWorkPackagesById(_workspaceService.CurrentWorkspace.WorkPackages);
        var tasksById = ScheduleSemantics.BuildTasksById(_workspaceService.CurrentWorkspace.Tasks);
        var tasks = _workspaceService.CurrentWorkspace.Tasks
            .Select(item => CreateDisplayTask(item, tasksById, workPackages))
            .ToList();
        var filter = ScheduleFilterText.Trim();
        var hasFilter = !string.IsNullOrWhiteSpace(filter);
        // The set is null when there is no filter. The null-forgiving use below is reached only
        // when hasFilter is true.
        var filteredTaskIds = hasFilter
            ? tasks
                .Where(task => TaskMatchesFilter(task, filter))
                .Select(task => task.TaskId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        var relatedFilter = BuildRelatedWorkViewFilter(tasks, Rows);

        Sync(Tasks, tasks);
        // A bar is kept only if it passes the text filter, the Related Work View filter and the
        // board toggles, and its resource still has a visible lane. The toggle check looks up the
        // task by exact id; when nothing matches, it receives null.
        Sync(Bars, _workspaceService.BuildBars()
            .Where(bar =>
                (!hasFilter || filteredTaskIds!.Contains(bar.TaskId)) &&
                (relatedFilter is null || relatedFilter.TaskIds.Contains(bar.TaskId)) &&
                PassesBoardToggles(tasks.FirstOrDefault(task => task.TaskId == bar.TaskId), workPackages))
            .Where(bar => Rows.Any(row => string.Equals(row.ResourceId, bar.ResourceId, StringComparison.OrdinalIgnoreCase))));

        // Save, undo and redo availability is re-evaluated after every timeline rebuild.
        SaveWorkspaceCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    public void HandleUnschedule(string taskId)
    {
        // The name is read before unscheduling; when the task is missing, the id is used in the
        // message instead.
        var taskName = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task => task.TaskId == taskId)?.Name ?? taskId;
        _workspaceService.UnscheduleTask(taskId);
        // Reselecting after the change gives the inspector a fresh clone showing the task as
        // unscheduled. This lookup compares ids exactly.
        SelectedTask = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task => task.TaskId == taskId)?.Clone();
        SelectedResource = null;
        SelectedTeam = null;
        // Null when the task has no work package or no package id matches, ignoring case.
        SelectedWorkPackage = SelectedTask?.WorkPackageId is null
            ? null
            : _workspaceService.CurrentWorkspace.WorkPackages.FirstOrDefault(workPackage => string.Equals(workPackage.WorkPackageId, SelectedTask.WorkPackageId, StringComparison.OrdinalIgnoreCase))?.Clone();
        ShowInspector(SelectedTask is null ? InspectorKind.None : InspectorKind.Task);
        // Unlike the bulk path, this handler does not call Refresh itself.
        WorkflowStatusText = $"Moved \"{taskName}\" back to Unscheduled.";
    }

    public void HandleUnscheduleTasks(IEnumerable<string> taskIds)
    {
        // Blank ids are dropped and duplicates are merged ignoring case; ["A1", "a1", " "] becomes
        // one id.
        var normalizedTaskIds = taskIds
            .Where(taskId => !string.IsNullOrWhiteSpace(taskId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Nothing to do: selection and status are left untouched.
        if (normalizedTaskIds.Count == 0)
        {
            return;
        }

        foreach (var taskId in normalizedTaskIds)
        {
            var task = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(candidate => string.Equals(candidate.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
            // Only scheduled tasks are passed to the service. Missing or already unscheduled ids
            // are skipped quietly.
            if (task?.IsScheduled == true)
            {
                _workspaceService.UnscheduleTask(taskId);
            }
        }

        // The selection is cleared rather than reselected, and a single Refresh follows all the
        // moves.
        SelectedTask = null;
        BoardSelectedTaskId = null;
        // The count covers every normalized id, including ones skipped above.
        WorkflowStatusText = normalizedTaskIds.Count == 1
            ? "Moved 1 task back to Unscheduled."
            : $"Moved {normalizedTaskIds.Count} tasks back to Unscheduled.";
        Refresh();
    }

    public void HandleUnscheduleWorkPackageForTask(string taskId)
    {
        // The anchor task is found ignoring case. An unknown id does nothing.
        var anchorTask = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task => string.Equals(task.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        if (anchorTask is null)
        {
            return;
        }

        // Without a work package only the anchor is sent, and HandleUnscheduleTasks skips it if it
        // is not scheduled. Otherwise every scheduled task sharing the package id, ignoring case,
        // is sent.
        var taskIds = string.IsNullOrWhiteSpace(anchorTask.WorkPackageId)
            ? [anchorTask.TaskId]
            : _workspaceService.CurrentWorkspace.Tasks
                .Where(task => string.Equals(task.WorkPackageId, anchorTask.WorkPackageId, StringComparison.OrdinalIgnoreCase))
                .Where(task => task.IsScheduled)
                .Select(task => task.TaskId)
                .ToList();

        HandleUnscheduleTasks(taskIds);
        // This message is set after HandleUnscheduleTasks has refreshed, so it replaces that
        // method's count message. If the package is not found, its id is shown instead of its
        // name.
        WorkflowStatusText = string.IsNullOrWhiteSpace(anchorTask.WorkPackageId)
            ? $"Moved \"{anchorTask.Name}\" back to Unscheduled."
            : $"Moved work package \"{_workspaceService.CurrentWorkspace.WorkPackages.FirstOrDefault(item => string.Equals(item.WorkPackageId, anchorTask.WorkPackageId, StringComparison.OrdinalIgnoreCase))?.Name ?? anchorTask.WorkPackageId}\" back to Unscheduled.";
    }

    public void NudgeSelectedTaskByMinutes(int minutes)
    {
        // Nudging needs a selected task that is scheduled and assigned to a resource.
        if (SelectedTask is null || !SelectedTask.IsScheduled || string.IsNullOrWhiteSpace(SelectedTask.AssignedResourceId))
        {
            return;
        }

        // The start comes from the displayed bar, so a task whose bar is hidden by filters or
        // toggles cannot be nudged.
        var bar = Bars.FirstOrDefault(item => string.Equals(item.TaskId, SelectedTask.TaskId, StringComparison.OrdinalIgnoreCase));
        if (bar is null)
        {
            return;
        }

        // The task stays on the same resource. With a bar at 10:00 and minutes = -15, the new
        // start is 09:45. Neighbors are not reordered, and both defer flags are false.
        _workspaceService.MoveTask(
            SelectedTask.TaskId,
            SelectedTask.AssignedResourceId,
            bar.Start.AddMinutes(minutes),
            reorderNeighbors: false,
            deferPersistence: false,
            deferRefresh: false);

        // SelectedTask.TaskId is read inside the lookup, before the assignment, so the fresh clone
        // replaces the stale one.
        SelectedTask = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task => string.Equals(task.TaskId, SelectedTask.TaskId, StringComparison.OrdinalIgnoreCase))?.Clone();
    }

    public void SelectTask(string taskId)
    {
        // This lookup compares ids exactly. An unknown id clears the selection and the inspector.
        SelectedTask = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task => task.TaskId == taskId)?.Clone();
        BoardSelectedTaskId = SelectedTask?.TaskId;
        var disabledRelatedWorkView = false;
        // If the new task falls outside an active Related Work View, the view is switched off.
        // That is the only path here that refreshes.
        if (SelectedTask is not null && IsRelatedWorkViewActive && !IsTaskInRelatedWorkView(SelectedTask))
        {
            DeactivateRelatedWorkView();
            WorkflowStatusText = "Related Work View off.";
            disabledRelatedWorkView = true;
        }

        SelectedResource = null;
        SelectedTeam = null;
        // The task's work package is selected alongside it, matched ignoring case.
        SelectedWorkPackage = SelectedTask?.WorkPackageId is null
            ? null
            : _workspaceService.CurrentWorkspace.WorkPackages.FirstOrDefault(workPackage => string.Equals(workPackage.WorkPackageId, SelectedTask.WorkPackageId, StringComparison.OrdinalIgnoreCase))?.Clone();
        ShowInspector(SelectedTask is null ? InspectorKind.None : InspectorKind.Task);
        if (disabledRelatedWorkView)
        {
            Refresh();
        }
    }

    public void SelectBoardTask(string taskId)
    {
        // Only moves the board highlight; the inspector and selections stay as they are. Blank ids
        // are ignored.
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        BoardSelectedTaskId = taskId;
        UpdateDependencyPreviewRelationFeedback(taskId);
    }

    public void SelectWorkQueuePreview(WorkQueueItem? item)
    {
        // The item is stored even when it has no matching task; in that case the preview is
        // cleared.
        SelectedWorkQueueItem = item;
        var task = item?.RelatedTaskId is null
            ? null
            : _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(candidate => string.Equals(candidate.TaskId, item.RelatedTaskId, StringComparison.OrdinalIgnoreCase));
        if (task is null)
        {
            ClearDependencyPreview();
            return;
        }

        var tasksById = ScheduleSemantics.BuildTasksById(_workspaceService.CurrentWorkspace.Tasks);
        // Both sets are transitive, so they hold indirect predecessors and successors too.
        Sync(DependencyPreviewUpstreamTaskIds, GetTransitiveUpstreamTaskIds(task.TaskId, tasksById));
        Sync(DependencyPreviewDownstreamTaskIds, GetTransitiveDownstreamTaskIds(task.TaskId, tasksById));
        // A resource is capable when it is active and has every required tag, ignoring case. A
        // task with no required tags matches every active resource.
        Sync(DependencyPreviewCapableResourceIds, _workspaceService.CurrentWorkspace.Resources
            .Where(resource => resource.IsActive && task.RequiredCapabilityTags.All(requiredCapabilityTag =>
                resource.CapabilityTags.Contains(requiredCapabilityTag, StringComparer.OrdinalIgnoreCase)))
            .Select(resource => resource.ResourceId));
        DependencyPreviewTitle = $"Dependency Preview: {task.Name}";
        WorkflowStatusText = $"Previewing dependencies for \"{task.Name}\". Blue tasks come before it; green tasks come after it.";
    }

    private void ClearDependencyPreview()
    {
        Sync(DependencyPreviewUpstreamTaskIds, Array.Empty<string>());
        Sync(DependencyPreviewDownstreamTaskIds, Array.Empty<string>());
        Sync(DependencyPreviewCapableResourceIds, Array.Empty<string>());
        DependencyPreviewTitle = string.Empty;
    }

    private void UpdateDependencyPreviewRelationFeedback(string clickedTaskId)
    {
        var previewTaskId = SelectedWorkQueueItem?.RelatedTaskId;
        // Feedback applies only while a preview is open and the clicked task is not the preview
        // task itself.
        if (previewTaskId is null || string.Equals(clickedTaskId, previewTaskId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var clickedTask = _workspaceService.CurrentWorkspace.Tasks
            .FirstOrDefault(task => string.Equals(task.TaskId, clickedTaskId, StringComparison.OrdinalIgnoreCase));
        var previewTask = _workspaceService.CurrentWorkspace.Tasks
            .FirstOrDefault(task => string.Equals(task.TaskId, previewTaskId, StringComparison.OrdinalIgnoreCase));
        if (clickedTask is null || previewTask is null)
        {
            return;
        }

        // Upstream is checked first. Any task outside both transitive sets gets the unrelated
        // message.
        if (DependencyPreviewUpstreamTaskIds.Contains(clickedTaskId))
        {
            WorkflowStatusText = $"\"{clickedTask.Name}\" must be scheduled before \"{previewTask.Name}\".";
        }
        else if (DependencyPreviewDownstreamTaskIds.Contains(clickedTaskId))
        {
            WorkflowStatusText = $"\"{clickedTask.Name}\" is downstream and should be scheduled after \"{previewTask.Name}\".";
        }
        else
        {
            WorkflowStatusText = $"\"{clickedTask.Name}\" is not directly related to \"{previewTask.Name}\".";
        }
    }

    public bool PrepareTaskContextMenu(string taskId)
    {
        var task = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(item => string.Equals(item.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
        // Returning false leaves the context state untouched, so the menu is prepared only for
        // scheduled tasks.
        if (task is null || !task.IsScheduled)
        {
            return false;
        }

        var tasksById = ScheduleSemantics.BuildTasksById(_workspaceService.CurrentWorkspace.Tasks);
        var upstreamTaskIds = GetTransitiveUpstreamTaskIds(task.TaskId, tasksById);
        var downstreamTaskIds = GetTransitiveDownstreamTaskIds(task.TaskId, tasksById);
        var resource = _workspaceService.CurrentWorkspace.Resources.FirstOrDefault(item => string.Equals(item.ResourceId, task.AssignedResourceId, StringComparison.OrdinalIgnoreCase));

        ContextTaskId = task.TaskId;
        BoardSelectedTaskId = task.TaskId;
        // A task code is prefixed when present: code "OP-10" and name "Drill" give "OP-10 -
        // Drill".
        ContextTaskName = !string.IsNullOrWhiteSpace(task.TaskCode) ? $"{task.TaskCode} - {task.Name}" : task.Name;
        var scheduleText = task.ScheduledStart is null || task.ScheduledEnd is null
            ? "Unscheduled"
            : $"{task.ScheduledStart:MM/dd HH:mm} - {task.ScheduledEnd:MM/dd HH:mm}";
        // The resource name falls back to the assigned id and then to "No resource".
        ContextTaskStatusText = $"{task.Status} | {resource?.Name ?? task.AssignedResourceId ?? "No resource"} | {scheduleText}";
        ContextTaskUpstreamSummaryText = FormatDependencySummary("Upstream", upstreamTaskIds, tasksById);
        ContextTaskDownstreamSummaryText = FormatDependencySummary("Downstream", downstreamTaskIds, tasksById);
        ContextTaskDependencySummaryText = ContextTaskUpstreamSummaryText + " | " + ContextTaskDownstreamSummaryText;
        ContextTaskPinCommandText = task.IsPinned ? "Unpin During Reschedule" : "Pin During Reschedule";
        CanScheduleContextTaskNow = !task.IsScheduled && _workspaceService.GetEarliestSlotSuggestion(task.TaskId) is not null;
        NotifyContextTaskCommandsChanged();
        return true;
    }

    private void OpenContextTaskDetails()
    {
        // Opening details goes through SelectTask, so it can also turn off a Related Work View
        // that excludes the task.
        if (ContextTaskId is not null)
        {
            SelectTask(ContextTaskId);
        }
    }

    private void FocusContextTask()
    {
        var task = GetContextTask();
        if (task is null)
        {
            return;
        }

        // The window runs from four hours before the start to twenty hours after, 24 hours in all;
        // a start at 08:00 gives 04:00 to 04:00 the next day. Unscheduled tasks get only the
        // highlight.
        BoardSelectedTaskId = task.TaskId;
        if (task.ScheduledStart is not null)
        {
            _workspaceService.CurrentWorkspace.ViewState.VisibleStart = task.ScheduledStart.Value.AddHours(-4);
            _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = task.ScheduledStart.Value.AddHours(20);
        }

        WorkflowStatusText = $"Focused \"{task.Name}\" on the schedule.";
        // Refresh copies the edited view state into VisibleStart and VisibleEnd.
        Refresh();
    }

    private void ToggleContextTaskRelatedWorkView()
    {
        if (ContextTaskId is null)
        {
            return;
        }

        // Selecting the context task makes it the anchor; ToggleRelatedWorkView prefers the
        // inspector's task over the board highlight.
        SelectTask(ContextTaskId);
        // Closing any open view first ensures the toggle below opens a new view anchored on the
        // context task instead of just closing the current one.
        if (IsRelatedWorkViewActive)
        {
            ExitRelatedWorkView();
        }

        ToggleRelatedWorkView();
    }

    private void UnscheduleContextTask()
    {
        if (ContextTaskId is not null)
        {
            // HandleUnschedule does not touch the board highlight, so it is set back to the
            // context task afterward.
            HandleUnschedule(ContextTaskId);
            BoardSelectedTaskId = ContextTaskId;
        }
    }

    private void ScheduleContextTaskNow()
    {
        var task = GetContextTask();
        if (task is null)
        {
            return;
        }

        var suggestion = _workspaceService.GetEarliestSlotSuggestion(task.TaskId);
        // With no slot found, only a message is shown before the refresh.
        if (suggestion is null)
        {
            WorkflowStatusText = $"Could not schedule \"{task.Name}\": no feasible slot found.";
            Refresh();
            return;
        }

        // The task moves to the suggested resource at DisplayStart, while the message reports
        // RunStart. The view is then framed around DisplayStart with the same 24-hour window as
        // FocusContextTask.
        _workspaceService.MoveTask(task.TaskId, suggestion.ResourceId, suggestion.DisplayStart, reorderNeighbors: false, deferPersistence: false, deferRefresh: false);
        BoardSelectedTaskId = task.TaskId;
        _workspaceService.CurrentWorkspace.ViewState.VisibleStart = suggestion.DisplayStart.AddHours(-4);
        _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = suggestion.DisplayStart.AddHours(20);
        WorkflowStatusText = $"Scheduled \"{task.Name}\" on {suggestion.ResourceName} at {suggestion.RunStart:MM/dd HH:mm}.";
        Refresh();
    }

    private void ToggleContextTaskPin()
    {
        // The pin flag is flipped on a clone, and SaveTask writes it back to the workspace.
        var task = GetContextTask()?.Clone();
        if (task is null)
        {
            return;
        }

        task.IsPinned = !task.IsPinned;
        _workspaceService.SaveTask(task);
        ContextTaskPinCommandText = task.IsPinned ? "Unpin During Reschedule" : "Pin During Reschedule";
        WorkflowStatusText = task.IsPinned
            ? $"Pinned \"{task.Name}\" during reschedule."
            : $"Unpinned \"{task.Name}\" during reschedule.";
        Refresh();
    }

    private void ShowContextDependencyTasks(bool upstream)
    {
        var task = GetContextTask();
        if (task is null)
        {
            return;
        }

        var tasksById = ScheduleSemantics.BuildTasksById(_workspaceService.CurrentWorkspace.Tasks);
        var relatedIds = upstream
            ? GetTransitiveUpstreamTaskIds(task.TaskId, tasksById)
            : GetTransitiveDownstreamTaskIds(task.TaskId, tasksById);
        // Opens the work queue with its filter reset to All, then scopes it to the related ids,
        // ignoring case.
        SelectedRightPanelMode = RightPanelMode.WorkQueue;
        SelectedWorkQueueFilter = WorkQueueFilter.All;
        _workQueueScopedTaskIds = relatedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _workQueueScopeDescription = $"{(upstream ? "upstream" : "downstream")} tasks for \"{task.Name}\"";
        RefreshFilteredWorkQueueItems();
        // The message reports the size of the transitive set: zero gives the "has no" text,
        // otherwise the scope description and count.
        WorkflowStatusText = relatedIds.Count == 0
            ? $"\"{task.Name}\" has no {(upstream ? "upstream" : "downstream")} tasks."
            : $"Showing {_workQueueScopeDescription}: {relatedIds.Count}.";
    }

    public void SelectResource(string resourceId)
    {
        // This lookup compares ids exactly. Selecting a resource clears every other selection.
        SelectedResource = _workspaceService.CurrentWorkspace.Resources.FirstOrDefault(resource => resource.ResourceId == resourceId)?.Clone();
        SelectedTask = null;
        SelectedTeam = null;
        SelectedWorkPackage = null;
        ShowInspector(SelectedResource is null ? InspectorKind.None : InspectorKind.Resource);
    }

    public void SelectTeam(string teamId)
    {
        SelectedTeam = _workspaceService.CurrentWorkspace.Teams.FirstOrDefault(team => team.TeamId == teamId)?.Clone();
        SelectedTask = null;
        SelectedResource = null;
        SelectedWorkPackage = null;
        // A selected team opens no inspector, even when it is found.
        ShowInspector(InspectorKind.None);
    }

    public void SelectWorkPackage(string workPackageId)
    {
        SelectedWorkPackage = _workspaceService.CurrentWorkspace.WorkPackages.FirstOrDefault(workPackage => workPackage.WorkPackageId == workPackageId)?.Clone();
        SelectedTask = null;
        SelectedResource = null;
        SelectedTeam = null;
        // The inspector opens only when the work package is found.
        ShowInspector(SelectedWorkPackage is null ? InspectorKind.None : InspectorKind.WorkPackage);
    }

    public void SelectWorkPackageTask(string taskId)
    {
        // Unlike SelectTask, this keeps the current work package selected and matches ids ignoring
        // case.
        SelectedTask = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task => string.Equals(task.TaskId, taskId, StringComparison.OrdinalIgnoreCase))?.Clone();
        SelectedResource = null;
        SelectedTeam = null;
        ShowInspector(SelectedTask is null ? InspectorKind.None : InspectorKind.Task);
    }

    public void ToggleRelatedWorkView()
    {
        if (IsRelatedWorkViewActive)
        {
            ExitRelatedWorkView();
            return;
        }

        // The inspector's task wins over the board highlight. The highlighted task is cloned so
        // the anchor is never the workspace object.
        var anchor = SelectedTask
            ?? _workspaceService.CurrentWorkspace.Tasks
                .FirstOrDefault(item => string.Equals(item.TaskId, BoardSelectedTaskId, StringComparison.OrdinalIgnoreCase))?.Clone();
        if (anchor is null)
        {
            WorkflowStatusText = "Select a task, then press P to open Related Work View.";
            return;
        }

        RelatedWorkViewTaskId = anchor.TaskId;
        // A blank package id is stored as null, and then the view title uses the task's own name.
        RelatedWorkViewWorkPackageId = string.IsNullOrWhiteSpace(anchor.WorkPackageId) ? null : anchor.WorkPackageId;
        var workPackageName = anchor.Name;
        if (!string.IsNullOrWhiteSpace(RelatedWorkViewWorkPackageId))
        {
            // The package name falls back to the task's display name for its package and then to
            // the raw id.
            workPackageName = _workspaceService.CurrentWorkspace.WorkPackages
                .FirstOrDefault(item => string.Equals(item.WorkPackageId, RelatedWorkViewWorkPackageId, StringComparison.OrdinalIgnoreCase))
                ?.Name
                ?? anchor.WorkPackageDisplayName
                ?? RelatedWorkViewWorkPackageId;
        }

        RelatedWorkViewTitle = $"Related Work View: {workPackageName}";
        IsRelatedWorkViewActive = true;
        WorkflowStatusText = RelatedWorkViewTitle;
        Refresh();
    }

    public void ExitRelatedWorkView()
    {
        // When the view is already off, this returns before any message or Refresh.
        if (!IsRelatedWorkViewActive)
        {
            return;
        }

        DeactivateRelatedWorkView();
        WorkflowStatusText = "Related Work View off.";
        Refresh();
    }

    public void ClearBoardSelection()
    {
        BoardSelectedTaskId = null;
        SelectedTask = null;
        SelectedResource = null;
        SelectedTeam = null;
        SelectedWorkPackage = null;
        // The inspector kind is set directly instead of through ShowInspector.
        SelectedInspectorKind = InspectorKind.None;
        // ExitRelatedWorkView refreshes only when the view was active, so a plain clear does not
        // rebuild the lists.
        ExitRelatedWorkView();
    }
}
