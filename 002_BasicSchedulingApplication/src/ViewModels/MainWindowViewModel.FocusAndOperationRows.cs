/*
 * Builds the main window's quick-create defaults, command enablement checks, focus actions and
 * grid rows from the current workspace held by _workspaceService. Most actions work the same way:
 * they resolve a task or slot, write VisibleStart, VisibleEnd, FrozenUntil or Filters on the
 * workspace ViewState, set WorkflowStatusText and call Refresh. Selected task and work package
 * values are clones re-read from the workspace by case-insensitive id. The grid builders take
 * tasks whose WorkPackageDisplayName and DueDate are filled the way CreateDisplayTask fills them,
 * and each row reads readiness, lateness and its reason from CreateTaskStatusSummary.
 */
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BasicScheduling.Application.ViewModels
{
    /// <summary>
    /// Main desktop workspace view model for planning/scheduling.
    /// </summary>
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Restores the work package quick-create form to its starting values, leaving exactly one
        /// task row so the form never opens with an empty task list.
        /// </summary>
        private void ResetQuickCreateDraft()
        {
            QuickCreateWorkPackageName = string.Empty;
            // The default due text is five days after the visible start of the schedule view, so a
            // view starting at 08:00 gives a due text five days later at 08:00 in "yyyy-MM-dd
            // HH:mm" form.
            QuickCreateDueDateText = _workspaceService.CurrentWorkspace.ViewState.VisibleStart
                .AddDays(5)
                .ToString("yyyy-MM-dd HH:mm");
            QuickCreateReadyAfterText = string.Empty;
            QuickCreatePriorityText = "0";
            QuickCreateColor = "#355C7D";
            QuickCreateNotes = string.Empty;
            QuickCreateExternalSourceSystem = string.Empty;
            QuickCreateExternalRecordId = string.Empty;
            QuickCreateExternalDisplayCode = string.Empty;
            QuickCreateValidationMessage = string.Empty;
            // The rows are cleared before the starter row is added, so a reset never keeps rows
            // from an earlier draft.
            QuickCreateTaskRows.Clear();
            QuickCreateTaskRows.Add(new QuickCreateTaskRow { Name = "Task 1", DurationMinutes = "60" });
        }

        /// <summary>
        /// Restores the resource quick-create form, with the working hours starting as the text of
        /// the view model's DayStartHour and DayEndHour values.
        /// </summary>
        private void ResetQuickCreateResourceDraft()
        {
            QuickCreateResourceName = string.Empty;
            QuickCreateResourceTeamId = string.Empty;
            QuickCreateResourceNewTeamName = string.Empty;
            QuickCreateResourceCapabilityTags = string.Empty;
            QuickCreateResourceStartHour = DayStartHour.ToString();
            QuickCreateResourceEndHour = DayEndHour.ToString();
            QuickCreateResourceColor = "#5C7CFA";
            QuickCreateResourceIsActive = true;
            QuickCreateResourceNotes = string.Empty;
            QuickCreateResourceValidationMessage = string.Empty;
        }

        /// <summary>
        /// Only whole numbers above zero pass; "15" gives 15, while "0", "-3", "abc" or an empty
        /// string give the fallback.
        /// </summary>
        private static int ParsePositiveIntOrDefault(string value, int fallback)
        {
            return int.TryParse(value, out var parsed) && parsed > 0
                ? parsed
                : fallback;
        }

        /// <summary>
        /// Replaces the selected resource with a clone of itself, so the property receives a new
        /// instance and bound views can react even though the values are the same.
        /// </summary>
        private void RefreshSelectedResource()
        {
            if (SelectedResource is null)
            {
                return;
            }

            SelectedResource = SelectedResource.Clone();
        }

        /// <summary>
        /// An index of -1 means no matching selection, so moving up is enabled only from index 1
        /// onward.
        /// </summary>
        private bool CanMoveSelectedWorkPackageTaskUp()
        {
            return GetSelectedWorkPackageTaskIndex() > 0;
        }

        private bool CanMoveSelectedWorkPackageTaskDown()
        {
            // With three tasks, index 2 is the last row, and 2 < 2 fails, which disables moving
            // down; -1 also fails the first check.
            var index = GetSelectedWorkPackageTaskIndex();
            return index >= 0 && index < SelectedWorkPackageTasks.Count - 1;
        }

        /// <summary>
        /// Gives the selected task's position in SelectedWorkPackageTasks, or -1 when nothing is
        /// selected, the task belongs to a different work package, or its id is not in the list.
        /// </summary>
        private int GetSelectedWorkPackageTaskIndex()
        {
            if (SelectedTask is null
                || SelectedWorkPackage is null
                || !string.Equals(SelectedTask.WorkPackageId, SelectedWorkPackage.WorkPackageId, StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }

            // Pairs each task with its position, keeps the position of the task whose id matches
            // ignoring case, and DefaultIfEmpty turns "no match" into -1 instead of an exception
            // from First.
            return SelectedWorkPackageTasks
                .Select((task, index) => new { task.TaskId, index })
                .Where(item => string.Equals(item.TaskId, SelectedTask.TaskId, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.index)
                .DefaultIfEmpty(-1)
                .First();
        }

        /// <summary>
        /// Unlike the move checks, this does not require the task to be present in
        /// SelectedWorkPackageTasks, only that its work package id matches the selected work
        /// package.
        /// </summary>
        private bool CanDeleteSelectedWorkPackageTask()
        {
            return SelectedTask is not null
                && SelectedWorkPackage is not null
                && string.Equals(SelectedTask.WorkPackageId, SelectedWorkPackage.WorkPackageId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-reads both selections from the workspace by id; if an id no longer exists,
        /// FirstOrDefault yields null and that selection is cleared.
        /// </summary>
        private void RefreshSelectedTaskAndWorkPackage()
        {
            if (SelectedTask is not null)
            {
                SelectedTask = _workspaceService.CurrentWorkspace.Tasks
                    .FirstOrDefault(task => string.Equals(task.TaskId, SelectedTask.TaskId, StringComparison.OrdinalIgnoreCase))
                    ?.Clone();
            }

            if (SelectedWorkPackage is not null)
            {
                SelectedWorkPackage = _workspaceService.CurrentWorkspace.WorkPackages
                    .FirstOrDefault(workPackage => string.Equals(workPackage.WorkPackageId, SelectedWorkPackage.WorkPackageId, StringComparison.OrdinalIgnoreCase))
                    ?.Clone();
            }
        }

        /// <summary>
        /// Blank text clears the freeze boundary, parseable text sets it, and text that does not
        /// parse leaves the stored value unchanged without refreshing or reporting anything.
        /// </summary>
        private void ApplyFrozenUntil()
        {
            if (string.IsNullOrWhiteSpace(FrozenUntilText))
            {
                _workspaceService.CurrentWorkspace.ViewState.FrozenUntil = null;
                Refresh();
                return;
            }

            // DateTimeOffset.TryParse reads the text with the current culture's date formats.
            if (DateTimeOffset.TryParse(FrozenUntilText, out var frozenUntil))
            {
                _workspaceService.CurrentWorkspace.ViewState.FrozenUntil = frozenUntil;
                Refresh();
            }
        }

        private void ClearFrozenUntil()
        {
            _workspaceService.CurrentWorkspace.ViewState.FrozenUntil = null;
            Refresh();
        }

        /// <summary>
        /// Uses the same two conditions that JumpToBlockingTask checks, so the command is enabled
        /// only when the jump can actually select a task.
        /// </summary>
        private bool CanJumpToBlockingTask()
        {
            return SelectedTask is not null && _workspaceService.GetPrimaryBlockingTaskId(SelectedTask.TaskId) is not null;
        }

        /// <summary>
        /// The guards are repeated because the selection or blockers may change between the
        /// enablement check and the call.
        /// </summary>
        private void JumpToBlockingTask()
        {
            if (SelectedTask is null)
            {
                return;
            }

            var blockingTaskId = _workspaceService.GetPrimaryBlockingTaskId(SelectedTask.TaskId);
            if (blockingTaskId is null)
            {
                return;
            }

            SelectTask(blockingTaskId);
        }

        private bool CanFocusEarliestSlot()
        {
            return SelectedTask is not null;
        }

        private bool CanRunScheduleSelectedTaskNow()
        {
            // Needs both a selected task and the CanScheduleSelectedTaskNow flag to be true.
            return SelectedTask is not null && CanScheduleSelectedTaskNow;
        }

        private bool HasContextTask()
        {
            return GetContextTask() is not null;
        }

        private bool CanUnscheduleContextTask()
        {
            // Comparing with true makes a missing context task count as not scheduled.
            return GetContextTask()?.IsScheduled == true;
        }

        /// <summary>
        /// Looks up the task in the workspace itself rather than a clone; a blank ContextTaskId or
        /// an id with no match returns null.
        /// </summary>
        private ScheduledTask? GetContextTask()
        {
            if (string.IsNullOrWhiteSpace(ContextTaskId))
            {
                return null;
            }

            return _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task =>
                string.Equals(task.TaskId, ContextTaskId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Places the selected task into its earliest suggested slot, reselects the moved task, and
        /// centers the view around the new start.
        /// </summary>
        private void ScheduleSelectedTaskNow()
        {
            if (SelectedTask is null)
            {
                return;
            }

            // The id and name are captured up front because SelectedTask is replaced after the
            // move, and the status text must still name the original task.
            var selectedTaskId = SelectedTask.TaskId;
            var selectedTaskName = SelectedTask.Name;
            var slot = _workspaceService.GetEarliestSlotSuggestion(selectedTaskId);
            if (slot is null)
            {
                // On failure the reason comes from SelectedTaskNextActionMessage, and the view
                // still refreshes so the message is shown.
                WorkflowStatusText = $"Could not schedule \"{selectedTaskName}\": {SelectedTaskNextActionMessage}";
                Refresh();
                return;
            }

            // The named arguments ask for no neighbour reordering and for persistence and refresh
            // to happen right away rather than being deferred.
            _workspaceService.MoveTask(
                selectedTaskId,
                slot.ResourceId,
                slot.DisplayStart,
                reorderNeighbors: false,
                deferPersistence: false,
                deferRefresh: false);

            // Re-reading after the move makes the selection show the task's new resource and
            // times; it becomes null if the task cannot be found.
            SelectedTask = _workspaceService.CurrentWorkspace.Tasks
                .FirstOrDefault(task => string.Equals(task.TaskId, selectedTaskId, StringComparison.OrdinalIgnoreCase))
                ?.Clone();
            // The view spans 24 hours, from 4 hours before the slot's display start to 20 hours
            // after it, so a slot at 10:00 shows 06:00 to 06:00 the next day.
            _workspaceService.CurrentWorkspace.ViewState.VisibleStart = slot.DisplayStart.AddHours(-4);
            _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = slot.DisplayStart.AddHours(20);
            // The message shows the slot's RunStart, which can differ from the DisplayStart used
            // to position the view.
            WorkflowStatusText = $"Scheduled \"{selectedTaskName}\" on {slot.ResourceName} at {slot.RunStart:MM/dd HH:mm}.";
            Refresh();
        }

        /// <summary>
        /// Only moves the view to the earliest slot without scheduling the task; when no slot
        /// exists it sets the status text and does not call Refresh.
        /// </summary>
        private void FocusEarliestSlot()
        {
            if (SelectedTask is null)
            {
                return;
            }

            var slot = _workspaceService.GetEarliestSlotSuggestion(SelectedTask.TaskId);
            if (slot is null)
            {
                WorkflowStatusText = $"No feasible slot found for \"{SelectedTask.Name}\".";
                return;
            }

            FocusSlot(SelectedTask, slot);
        }

        /// <summary>
        /// Picks the late scheduled task with the earliest effective due date, breaking ties by
        /// earliest scheduled end; missing values sort last through DateTimeOffset.MaxValue.
        /// </summary>
        private void FocusLateTasks()
        {
            var workPackagesById = ScheduleSemantics.BuildWorkPackagesById(_workspaceService.CurrentWorkspace.WorkPackages);
            var lateTask = _workspaceService.CurrentWorkspace.Tasks
                .Where(task => task.IsScheduled && ScheduleSemantics.IsLate(task, workPackagesById))
                .OrderBy(task => ScheduleSemantics.GetEffectiveDueDate(task, workPackagesById) ?? DateTimeOffset.MaxValue)
                .ThenBy(task => task.ScheduledEnd ?? DateTimeOffset.MaxValue)
                .FirstOrDefault();

            if (lateTask is null)
            {
                WorkflowStatusText = "No late scheduled tasks found.";
                return;
            }

            SelectTask(lateTask.TaskId);
            // The null-forgiving reads rely on a scheduled task having both a start and an end;
            // the view runs from 8 hours before the start to 12 hours after the end.
            _workspaceService.CurrentWorkspace.ViewState.VisibleStart = lateTask.ScheduledStart!.Value.AddHours(-8);
            _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = lateTask.ScheduledEnd!.Value.AddHours(12);
            WorkflowStatusText = $"Focused late task \"{lateTask.Name}\".";
            Refresh();
        }

        private void FocusNextTask()
        {
            // Next-task focus is the same action as focusing the most pressing unscheduled task.
            FocusUnscheduledPressure();
        }

        private void FocusUnscheduledPressure()
        {
            // Orders the unscheduled tasks by the two sort keys and then by name ignoring case,
            // and takes the first one.
            var next = UnscheduledTasks
                .OrderBy(GetUnscheduledSortKeyPrimary)
                .ThenBy(GetUnscheduledSortKeySecondary)
                .ThenBy(task => task.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            if (next is null)
            {
                WorkflowStatusText = "No unscheduled tasks need attention.";
                return;
            }

            SelectTask(next.TaskId);
            // SelectTask may leave SelectedTask null, in which case only the name is reported and
            // no slot is searched.
            var task = SelectedTask;
            if (task is null)
            {
                WorkflowStatusText = $"Focused \"{next.Name}\".";
                return;
            }

            var slot = _workspaceService.GetEarliestSlotSuggestion(next.TaskId);
            if (slot is null)
            {
                // The reason for the missing slot comes from SelectedTaskNextActionMessage, which
                // depends on the task just selected.
                WorkflowStatusText = $"Focused \"{next.Name}\", but Schedule Now is unavailable: {SelectedTaskNextActionMessage}";
                return;
            }

            FocusSlot(task, slot);
        }

        /// <summary>
        /// Clears both the bound filter text and the filter stored in the workspace view state, so
        /// the next Refresh shows every task again.
        /// </summary>
        private void ClearScheduleFilter()
        {
            ScheduleFilterText = string.Empty;
            _workspaceService.CurrentWorkspace.ViewState.Filters = string.Empty;
            WorkflowStatusText = "Cleared filter.";
            Refresh();
        }

        /// <summary>
        /// Uses the same 24-hour window as ScheduleSelectedTaskNow, and the status tells the user
        /// the slot can be taken with Schedule Now.
        /// </summary>
        private void FocusSlot(ScheduledTask task, ScheduleSlotSuggestion slot)
        {
            _workspaceService.CurrentWorkspace.ViewState.VisibleStart = slot.DisplayStart.AddHours(-4);
            _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = slot.DisplayStart.AddHours(20);
            WorkflowStatusText =
                $"Focused \"{task.Name}\" at {slot.ResourceName} on {slot.RunStart:MM/dd HH:mm}. " +
                "Schedule Now is available.";
            Refresh();
        }

        /// <summary>
        /// Runs a scheduling action and reports how the scheduled and unscheduled counts changed,
        /// reading the workspace task list before and after the action.
        /// </summary>
        private void RunSchedulingActionWithFeedback(string actionName, Action action)
        {
            var beforeScheduled = _workspaceService.CurrentWorkspace.Tasks.Count(task => task.IsScheduled);
            var beforeUnscheduled = _workspaceService.CurrentWorkspace.Tasks.Count(task => !task.IsScheduled);

            action();

            var afterScheduled = _workspaceService.CurrentWorkspace.Tasks.Count(task => task.IsScheduled);
            var afterUnscheduled = _workspaceService.CurrentWorkspace.Tasks.Count(task => !task.IsScheduled);
            var scheduledDelta = afterScheduled - beforeScheduled;
            // The two deltas measure growth in scheduled tasks and shrinkage in unscheduled tasks;
            // they match unless the action changes how many tasks exist, and the larger one is
            // reported.
            var unscheduledDelta = beforeUnscheduled - afterUnscheduled;

            // Unschedule All is matched by name, ignoring case, and reports the count of tasks
            // that were scheduled beforehand instead of using the deltas.
            if (string.Equals(actionName, "Unschedule All", StringComparison.OrdinalIgnoreCase))
            {
                WorkflowStatusText = beforeScheduled == 0
                    ? "No scheduled tasks to unschedule."
                    : $"Unscheduled {beforeScheduled} tasks.";
                return;
            }

            // With 5 scheduled and 3 unscheduled before, and 7 and 1 after, both deltas are 2,
            // giving "scheduled 2 tasks. 1 remain unscheduled."
            WorkflowStatusText = scheduledDelta > 0 || unscheduledDelta > 0
                ? $"{actionName}: scheduled {Math.Max(scheduledDelta, unscheduledDelta)} task{Pluralize(Math.Max(scheduledDelta, unscheduledDelta))}. {afterUnscheduled} remain unscheduled."
                : $"{actionName}: no new tasks scheduled. {afterUnscheduled} remain unscheduled.";
        }

        private static string Pluralize(int count)
        {
            // A count of 1 gives no suffix, while 0 or 2 give "s".
            return count == 1 ? string.Empty : "s";
        }

        /// <summary>
        /// Builds a clone for display whose predecessors and due date are replaced by their
        /// effective values, and whose work package name is resolved for showing.
        /// </summary>
        private static ScheduledTask CreateDisplayTask(
            ScheduledTask task,
            IReadOnlyDictionary<string, ScheduledTask> tasksById,
            IReadOnlyDictionary<string, WorkPackage> workPackagesById)
        {
            var displayTask = task.Clone();
            displayTask.PredecessorTaskIds = ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById).ToList();
            displayTask.DueDate = ScheduleSemantics.GetEffectiveDueDate(task, workPackagesById);
            // Tasks without a work package show "Standalone Tasks", tasks with a known package
            // show its name, and tasks with an unknown package id show the raw id.
            displayTask.WorkPackageDisplayName = string.IsNullOrWhiteSpace(task.WorkPackageId)
                ? "Standalone Tasks"
                : workPackagesById.TryGetValue(task.WorkPackageId, out var workPackage)
                    ? workPackage.Name
                    : task.WorkPackageId;
            return displayTask;
        }

        /// <summary>
        /// Name, due date and package name come from the task as passed in, so a display task gives
        /// the resolved values, while readiness, badges and pressure come from the status summary.
        /// </summary>
        private UnscheduledTaskCard CreateUnscheduledTaskCard(
            ScheduledTask task,
            IReadOnlyDictionary<string, ScheduledTask> tasksById,
            IReadOnlyDictionary<string, WorkPackage> workPackagesById,
            DateTimeOffset now)
        {
            var summary = CreateTaskStatusSummary(task, tasksById, workPackagesById, now);
            return new UnscheduledTaskCard
            {
                TaskId = task.TaskId,
                Name = task.Name,
                WorkPackageDisplayName = task.WorkPackageDisplayName,
                OperationNumber = task.OperationNumber,
                DurationMinutes = task.DurationMinutes,
                DueDate = task.DueDate,
                ReadyAfter = summary.ReadyAfter,
                Priority = task.Priority,
                IsPastDue = summary.IsPastDue,
                IsReady = summary.IsReady,
                IsBlocked = summary.IsBlocked,
                HasCapableResource = summary.HasCapableResource,
                PressureScore = summary.PressureScore,
                PrimaryReason = summary.PrimaryReason,
                Badges = summary.Badges
            };
        }

        private IReadOnlyList<OperationGridRow> BuildOperationGridRows(
            IReadOnlyList<ScheduledTask> displayTasks,
            IReadOnlyDictionary<string, ScheduledTask> tasksById,
            IReadOnlyDictionary<string, WorkPackage> workPackagesById,
            DateTimeOffset now)
        {
            // ToDictionary throws if two resources share an id when compared ignoring case.
            var resourcesById = _workspaceService.CurrentWorkspace.Resources.ToDictionary(
                resource => resource.ResourceId,
                StringComparer.OrdinalIgnoreCase);

            return displayTasks
                .Select(task =>
                {
                    var summary = CreateTaskStatusSummary(task, tasksById, workPackagesById, now);
                    // The resource name is empty when the task has no assignment or the assigned
                    // id matches no resource.
                    var assignedName = !string.IsNullOrWhiteSpace(task.AssignedResourceId)
                        && resourcesById.TryGetValue(task.AssignedResourceId, out var assignedResource)
                            ? assignedResource.Name
                            : string.Empty;
                    // Preferred resources appear as a comma-separated list of names, and any id
                    // that matches no resource is shown as the id itself.
                    var preferredNames = task.PreferredResourceIds.Count == 0
                        ? string.Empty
                        : string.Join(", ", task.PreferredResourceIds.Select(resourceId =>
                            resourcesById.TryGetValue(resourceId, out var preferredResource)
                                ? preferredResource.Name
                                : resourceId));
                    // Partial minutes round up and early finishes clamp to zero; an end 30 seconds
                    // past due gives 1 late minute, and an end before due gives 0.
                    var lateMinutes = task.ScheduledEnd.HasValue && task.DueDate.HasValue
                        ? Math.Max(0, (int)Math.Ceiling((task.ScheduledEnd.Value - task.DueDate.Value).TotalMinutes))
                        : 0;

                    return new OperationGridRow
                    {
                        TaskId = task.TaskId,
                        WorkPackageId = task.WorkPackageId ?? string.Empty,
                        WorkPackage = task.WorkPackageDisplayName,
                        Step = task.OperationNumber,
                        TaskCode = task.TaskCode ?? string.Empty,
                        Name = task.Name,
                        Status = task.Status.ToString(),
                        ResourceId = task.AssignedResourceId ?? string.Empty,
                        Resource = assignedName,
                        PreferredResources = preferredNames,
                        Start = task.ScheduledStart,
                        End = task.ScheduledEnd,
                        Due = task.DueDate,
                        DurationMinutes = task.DurationMinutes,
                        Priority = task.Priority,
                        ProgressPercent = task.ProgressPercent,
                        LateMinutes = lateMinutes,
                        IsScheduled = task.IsScheduled,
                        IsLate = summary.IsLate,
                        IsInProgress = task.Status == ScheduledTaskStatus.InProgress,
                        IsStaleProgress = IsStaleProgressTask(task, now),
                        IsOnHold = task.Status == ScheduledTaskStatus.OnHold,
                        HasCapableResource = summary.HasCapableResource,
                        Reason = summary.PrimaryReason
                    };
                })
                .OrderBy(row => row.Due ?? DateTimeOffset.MaxValue)
                .ThenBy(row => row.Priority)
                .ThenBy(row => row.WorkPackage, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Step)
                .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds the dispatch list: each task is given an effective resource, a recommended start
        /// and a reason, then rows are grouped per resource and numbered within each queue.
        /// </summary>
        private IReadOnlyList<DispatchGridRow> BuildDispatchGridRows(
            IReadOnlyList<ScheduledTask> displayTasks,
            IReadOnlyDictionary<string, ScheduledTask> tasksById,
            IReadOnlyDictionary<string, WorkPackage> workPackagesById,
            DateTimeOffset now)
        {
            var resourcesById = _workspaceService.CurrentWorkspace.Resources.ToDictionary(
                resource => resource.ResourceId,
                StringComparer.OrdinalIgnoreCase);
            // Active resources are ordered by name so the suggested resource is the alphabetically
            // first match.
            var activeResources = _workspaceService.CurrentWorkspace.Resources
                .Where(resource => resource.IsActive)
                .OrderBy(resource => resource.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var rows = displayTasks
                .Select(task =>
                {
                    var summary = CreateTaskStatusSummary(task, tasksById, workPackagesById, now);
                    // Only unscheduled tasks get a suggestion, namely the first active resource
                    // whose tags contain every required tag ignoring case; a task with no required
                    // tags matches the first active resource.
                    var suggestedResource = task.IsScheduled
                        ? null
                        : activeResources.FirstOrDefault(resource =>
                            task.RequiredCapabilityTags.All(requiredCapabilityTag =>
                                resource.CapabilityTags.Contains(requiredCapabilityTag, StringComparer.OrdinalIgnoreCase)));
                    // An assigned resource always takes precedence over the suggestion, and an
                    // empty id puts the row in the unassigned group.
                    var effectiveResourceId = task.AssignedResourceId ?? suggestedResource?.ResourceId ?? string.Empty;
                    var resourceName = !string.IsNullOrWhiteSpace(effectiveResourceId)
                        && resourcesById.TryGetValue(effectiveResourceId, out var resource)
                            ? resource.Name
                            : "Unassigned";
                    // Scheduled tasks start at their scheduled start; others fall back to the
                    // ready-after time from the summary.
                    var recommendedStart = task.ScheduledStart ?? summary.ReadyAfter;

                    return new DispatchGridRow
                    {
                        TaskId = task.TaskId,
                        ResourceId = effectiveResourceId,
                        Resource = resourceName,
                        TaskCode = task.TaskCode ?? string.Empty,
                        Name = task.Name,
                        WorkPackage = task.WorkPackageDisplayName,
                        DispatchState = BuildDispatchState(task, summary),
                        // The stale filter reads the reason, so a stale task says so here.
                        Reason = IsStaleProgressTask(task, now)
                            ? "Stale progress update"
                            : task.IsScheduled
                            ? summary.PrimaryReason
                            : suggestedResource is null
                                ? summary.PrimaryReason
                                : summary.IsReady
                                    ? $"Ready for {suggestedResource.Name}"
                                    : summary.PrimaryReason,
                        Start = recommendedStart,
                        Due = task.DueDate,
                        DurationMinutes = task.DurationMinutes,
                        Priority = task.Priority,
                        ProgressPercent = task.ProgressPercent,
                        IsRecommendedNext = !task.IsScheduled && suggestedResource is not null && !summary.IsBlocked && summary.IsReady
                    };
                })
                .OrderBy(row => string.IsNullOrWhiteSpace(row.ResourceId))
                .ThenBy(row => row.Resource, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(row => row.IsRecommendedNext)
                .ThenBy(row => row.Start ?? DateTimeOffset.MaxValue)
                .ThenBy(row => row.Due ?? DateTimeOffset.MaxValue)
                .ThenBy(row => row.Priority)
                .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Numbers rows from 1 within each resource key, with blank ids sharing the
            // "Unassigned" key; because rows are already grouped by resource, two rows for one
            // resource and one unassigned row get positions 1, 2 and 1.
            var queuePositions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                var key = string.IsNullOrWhiteSpace(row.ResourceId) ? "Unassigned" : row.ResourceId;
                // TryGetValue leaves prior at zero for a key seen for the first time, so the first
                // row in each queue gets position 1.
                queuePositions.TryGetValue(key, out var prior);
                queuePositions[key] = prior + 1;
                row.QueuePosition = prior + 1;
            }

            return rows;
        }
    }
}
