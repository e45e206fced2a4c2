/*
 * Handles task progress edits and a set of smaller main-window commands: data-table row actions,
 * import preview, work-package and resource edits, timeline zoom and horizon, and status or prompt
 * text. Every progress change follows the same path. GetTaskClone fetches a clone of the task by
 * ID, the caller sets status, quantities and times on it, and SaveProgressTask saves it through
 * the workspace service, re-reads SelectedTask if it is the same task, sets the status text and
 * refreshes. The progress dialog must be opened by OpenContextTaskProgressDialog before it is
 * saved, because that call records the task ID that SaveTaskProgressDialog reads back. Data-table
 * commands turn the selected grid row into a task ID and then reuse the selection, context-task
 * and dialog paths.
 */
namespace BasicScheduling.Application.ViewModels;

using System.Globalization;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BasicScheduling.Domain;

public partial class MainWindowViewModel : ObservableObject
{
    private void SaveSelectedTask()
    {
        if (SelectedTask is null)
        {
            return;
        }

        // Editor section values are copied onto SelectedTask first, so the save includes whatever
        // the user has typed but not yet applied.
        ApplyTaskEditorSections(SelectedTask);
        _workspaceService.SaveTask(SelectedTask);
        // The ID is read from the old SelectedTask before the assignment replaces it. If the saved
        // task can no longer be found, SelectedTask becomes null and the status message falls back
        // to the word "task".
        SelectedTask = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task =>
            string.Equals(task.TaskId, SelectedTask.TaskId, StringComparison.OrdinalIgnoreCase))?.Clone();
        WorkflowStatusText = $"Saved progress and task details for {SelectedTask?.Name ?? "task"}.";
    }

    private void MarkSelectedTaskInProgress()
    {
        if (SelectedTask is null)
        {
            return;
        }

        MarkTaskInProgress(SelectedTask.TaskId);
    }

    private void MarkSelectedTaskComplete()
    {
        if (SelectedTask is null)
        {
            return;
        }

        MarkTaskComplete(SelectedTask.TaskId);
    }

    private void ClearSelectedTaskProgress()
    {
        if (SelectedTask is null)
        {
            return;
        }

        ClearTaskProgress(SelectedTask.TaskId);
    }

    private void OpenContextTaskProgressDialog()
    {
        // The dialog works on the current context task, so callers such as
        // UpdateSelectedDataTableProgress set ContextTaskId before calling this.
        var task = GetContextTask();
        if (task is null)
        {
            return;
        }

        // The ID is kept so that the save step can fetch a fresh copy of the task instead of
        // holding onto this instance.
        TaskProgressDialogTaskId = task.TaskId;
        // With a code of "A10" and a name of "Weld", the title reads "Update Progress: A10 -
        // Weld". A blank code gives "Update Progress: Weld".
        TaskProgressDialogTitle = string.IsNullOrWhiteSpace(task.TaskCode)
            ? $"Update Progress: {task.Name}"
            : $"Update Progress: {task.TaskCode} - {task.Name}";
        TaskProgressDialogStatus = task.Status;
        // Numbers and times use the invariant culture and a fixed "yyyy-MM-dd HH:mm" pattern, so
        // the text does not depend on the user's locale. An unset planned quantity, start or end
        // shows as empty text.
        TaskProgressPlannedQuantityText = task.PlannedQuantity?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        TaskProgressCompletedQuantityText = task.CompletedQuantity.ToString(CultureInfo.InvariantCulture);
        TaskProgressCompletedMinutesText = task.CompletedMinutes.ToString(CultureInfo.InvariantCulture);
        TaskProgressActualStartText = task.ActualStart?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        TaskProgressActualEndText = task.ActualEnd?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        TaskProgressSourceText = string.IsNullOrWhiteSpace(task.ProgressSource) ? "Manual" : task.ProgressSource;
        TaskProgressNotesText = task.Notes;
        TaskProgressValidationMessage = string.Empty;
        IsTaskProgressDialogOpen = true;
        // The Save command's enabled state is re-evaluated now that the dialog fields have been
        // filled.
        SaveTaskProgressDialogCommand.NotifyCanExecuteChanged();
    }

    private void SaveTaskProgressDialog()
    {
        // The task may have been deleted while the dialog was open. In that case the dialog closes
        // without a message.
        var task = GetTaskClone(TaskProgressDialogTaskId);
        if (task is null)
        {
            IsTaskProgressDialogOpen = false;
            return;
        }

        // Each parse helper receives its field label and this shared list. All fields are parsed
        // before the list is checked, so the user sees every problem at once.
        var errors = new List<string>();
        task.Status = TaskProgressDialogStatus;
        task.PlannedQuantity = ParseOptionalDecimal(TaskProgressPlannedQuantityText, "Planned quantity", errors);
        task.CompletedQuantity = ParseDecimalOrDefault(TaskProgressCompletedQuantityText, 0m, "Completed quantity", errors);
        // Negative minutes are clamped, so "-15" is stored as 0.
        task.CompletedMinutes = Math.Max(
            0,
            ParseIntegerOrDefault(TaskProgressCompletedMinutesText, 0, "Completed minutes", errors));
        task.ActualStart = ParseOptionalDateTime(TaskProgressActualStartText, "Actual start", errors);
        task.ActualEnd = ParseOptionalDateTime(TaskProgressActualEndText, "Actual end", errors);
        task.ProgressSource = string.IsNullOrWhiteSpace(TaskProgressSourceText) ? "Manual" : TaskProgressSourceText.Trim();
        task.Notes = TaskProgressNotesText;

        // The status-specific defaults below match MarkTaskInProgress and MarkTaskComplete, so the
        // dialog and the quick commands leave a task in the same shape.
        if (task.Status == ScheduledTaskStatus.InProgress)
        {
            // An existing actual start is kept. Only a missing one is set to the current time.
            task.ActualStart ??= DateTimeOffset.Now;
            task.IsPinned = true;
        }
        else if (task.Status == ScheduledTaskStatus.Complete)
        {
            // A completed task with no logged minutes takes its full duration. For example,
            // duration 90 and logged 0 gives 90, while a logged 45 stays 45.
            task.CompletedMinutes = task.CompletedMinutes <= 0 ? task.DurationMinutes : task.CompletedMinutes;
            // This matches only a planned quantity above zero, so a null or zero plan leaves the
            // completed quantity alone.
            if (task.PlannedQuantity is > 0)
            {
                // With planned 10 and completed 7, completed becomes 10. With completed 12, it
                // stays 12.
                task.CompletedQuantity = Math.Max(task.CompletedQuantity, task.PlannedQuantity.Value);
            }

            // A missing actual start falls back to the scheduled start, and then to the current
            // time.
            task.ActualStart ??= task.ScheduledStart ?? DateTimeOffset.Now;
            task.ActualEnd ??= DateTimeOffset.Now;
        }

        // Nothing has been passed to the workspace service yet, so on an error the method returns
        // without saving and the dialog stays open showing the messages. Distinct drops repeated
        // messages.
        if (errors.Count > 0)
        {
            TaskProgressValidationMessage = string.Join(" ", errors.Distinct());
            return;
        }

        // The update time is stamped only when the dialog save goes through.
        task.LastProgressUpdate = DateTimeOffset.Now;
        SaveProgressTask(task, $"Updated progress for \"{task.Name}\".");
        IsTaskProgressDialogOpen = false;
        TaskProgressValidationMessage = string.Empty;
    }

    private void CancelTaskProgressDialog()
    {
        // Closing discards the field values without saving. The validation message is cleared so
        // it does not show the next time the dialog opens.
        IsTaskProgressDialogOpen = false;
        TaskProgressValidationMessage = string.Empty;
    }

    public void OpenImportPreview(ImportPreviewResult preview)
    {
        ArgumentNullException.ThrowIfNull(preview);

        ImportPreviewSourceLabel = preview.SourceLabel;
        ImportPreviewSummaryText = preview.SummaryText;
        // The stronger warning text is shown only when the preview reports at least one warning.
        ImportPreviewWarningText = preview.WarningCount > 0
            ? "Review warnings before applying. Existing records missing from import files will not be deleted."
            : "Review the import summary before applying changes.";
        Sync(ImportPreviewSections, preview.Sections);
        IsImportPreviewOpen = true;
        // Both command states are refreshed after the sections are loaded and the preview is
        // marked open.
        ApplyImportPreviewCommand.NotifyCanExecuteChanged();
        CancelImportPreviewCommand.NotifyCanExecuteChanged();
    }

    public void CloseImportPreview()
    {
        IsImportPreviewOpen = false;
        ImportPreviewSourceLabel = string.Empty;
        ImportPreviewSummaryText = string.Empty;
        ImportPreviewWarningText = string.Empty;
        ImportPreviewSections.Clear();
        // Clearing the sections can change whether apply is allowed, so the command states are
        // refreshed last.
        ApplyImportPreviewCommand.NotifyCanExecuteChanged();
        CancelImportPreviewCommand.NotifyCanExecuteChanged();
    }

    private void CancelImportPreview()
    {
        // CloseImportPreview clears the preview state. The cancel message is set only on this
        // user-cancel path.
        CloseImportPreview();
        WorkflowStatusText = "Import canceled. No workspace data was changed.";
    }

    private void OpenSelectedDataTableRow()
    {
        // Each task-based tab selects the row's task and leaves table mode. With no row selected,
        // nothing changes and the table stays open.
        switch (SelectedDataTableTab)
        {
            case DataTableTab.Operations:
                if (SelectedOperationGridRow is not null)
                {
                    SelectTask(SelectedOperationGridRow.TaskId);
                    IsDataTableMode = false;
                }

                break;
            case DataTableTab.Dispatch:
                if (SelectedDispatchGridRow is not null)
                {
                    SelectTask(SelectedDispatchGridRow.TaskId);
                    IsDataTableMode = false;
                }

                break;
            case DataTableTab.Scenarios:
                if (SelectedScenarioGridRow is not null)
                {
                    SelectTask(SelectedScenarioGridRow.TaskId);
                    IsDataTableMode = false;
                }

                break;
            case DataTableTab.WorkPackages:
                if (SelectedWorkPackageGridRow is not null)
                {
                    // Work packages and resources are looked up by ID, ignoring case, and the
                    // selection holds a clone of the match. If no match is found, the inspector is
                    // set to None.
                    SelectedWorkPackage = _workspaceService.CurrentWorkspace.WorkPackages.FirstOrDefault(workPackage =>
                        string.Equals(workPackage.WorkPackageId, SelectedWorkPackageGridRow.WorkPackageId, StringComparison.OrdinalIgnoreCase))?.Clone();
                    ShowInspector(SelectedWorkPackage is null ? InspectorKind.None : InspectorKind.WorkPackage);
                    IsDataTableMode = false;
                }

                break;
            case DataTableTab.Resources:
                if (SelectedResourceGridRow is not null)
                {
                    SelectedResource = _workspaceService.CurrentWorkspace.Resources.FirstOrDefault(resource =>
                        string.Equals(resource.ResourceId, SelectedResourceGridRow.ResourceId, StringComparison.OrdinalIgnoreCase))?.Clone();
                    ShowInspector(SelectedResource is null ? InspectorKind.None : InspectorKind.Resource);
                    IsDataTableMode = false;
                }

                break;
            case DataTableTab.Progress:
                if (SelectedProgressGridRow is not null)
                {
                    SelectTask(SelectedProgressGridRow.TaskId);
                    IsDataTableMode = false;
                }

                break;
            case DataTableTab.Issues:
                if (SelectedIssueGridRow is not null)
                {
                    // Issue rows go through the work-queue handler instead of selecting a task
                    // directly.
                    OpenWorkQueueItem(SelectedIssueGridRow);
                    IsDataTableMode = false;
                }

                break;
            // Capacity and Optimization rows have no open action.
            case DataTableTab.Capacity:
            case DataTableTab.Optimization:
                break;
        }
    }

    private void FocusSelectedDataTableRow()
    {
        // Issue rows supply their related task ID, which can be empty. Tabs that are not listed
        // give null, and the whitespace check then skips the focus.
        var taskId = SelectedDataTableTab switch
        {
            DataTableTab.Operations => SelectedOperationGridRow?.TaskId,
            DataTableTab.Dispatch => SelectedDispatchGridRow?.TaskId,
            DataTableTab.Scenarios => SelectedScenarioGridRow?.TaskId,
            DataTableTab.Progress => SelectedProgressGridRow?.TaskId,
            DataTableTab.Issues => SelectedIssueGridRow?.RelatedTaskId,
            _ => null
        };

        if (!string.IsNullOrWhiteSpace(taskId))
        {
            FocusTaskOnTimeline(taskId);
        }
    }

    private void ScheduleSelectedDataTableOperation()
    {
        if (SelectedOperationGridRow is null)
        {
            return;
        }

        // Setting ContextTaskId lets this reuse the context-menu scheduling path for the chosen
        // row.
        ContextTaskId = SelectedOperationGridRow.TaskId;
        ScheduleContextTaskNow();
    }

    private void UnscheduleSelectedDataTableOperation()
    {
        if (SelectedOperationGridRow is null)
        {
            return;
        }

        HandleUnschedule(SelectedOperationGridRow.TaskId);
        // The unscheduled task stays selected on the board.
        BoardSelectedTaskId = SelectedOperationGridRow.TaskId;
    }

    private void UpdateSelectedDataTableProgress()
    {
        // Any tab not listed, including Issues, falls back to the Operations row. The result can
        // then be an unrelated row or none.
        var taskId = SelectedDataTableTab switch
        {
            DataTableTab.Progress => SelectedProgressGridRow?.TaskId,
            DataTableTab.Dispatch => SelectedDispatchGridRow?.TaskId,
            DataTableTab.Scenarios => SelectedScenarioGridRow?.TaskId,
            _ => SelectedOperationGridRow?.TaskId
        };
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        ContextTaskId = taskId;
        OpenContextTaskProgressDialog();
    }

    private void StartContextTask()
    {
        // Only null is screened here. A blank ID is caught by GetTaskClone, which returns null for
        // it.
        if (ContextTaskId is not null)
        {
            MarkTaskInProgress(ContextTaskId);
        }
    }

    private void CompleteContextTask()
    {
        if (ContextTaskId is not null)
        {
            MarkTaskComplete(ContextTaskId);
        }
    }

    private void ClearContextTaskProgress()
    {
        if (ContextTaskId is not null)
        {
            ClearTaskProgress(ContextTaskId);
        }
    }

    private void MarkTaskInProgress(string taskId)
    {
        var task = GetTaskClone(taskId);
        if (task is null)
        {
            return;
        }

        task.Status = ScheduledTaskStatus.InProgress;
        // An actual start that is already set is kept, so starting a task again does not reset its
        // recorded start.
        task.ActualStart ??= DateTimeOffset.Now;
        task.LastProgressUpdate = DateTimeOffset.Now;
        task.ProgressSource = "Manual";
        // An in-progress task is pinned, just as in the dialog path.
        task.IsPinned = true;
        SaveProgressTask(task, $"Started \"{task.Name}\".");
    }

    private void MarkTaskComplete(string taskId)
    {
        var task = GetTaskClone(taskId);
        if (task is null)
        {
            return;
        }

        task.Status = ScheduledTaskStatus.Complete;
        task.CompletedMinutes = task.CompletedMinutes <= 0 ? task.DurationMinutes : task.CompletedMinutes;
        if (task.PlannedQuantity is > 0)
        {
            task.CompletedQuantity = Math.Max(task.CompletedQuantity, task.PlannedQuantity.Value);
        }
        task.ActualStart ??= task.ScheduledStart ?? DateTimeOffset.Now;
        task.ActualEnd ??= DateTimeOffset.Now;
        task.LastProgressUpdate = DateTimeOffset.Now;
        // Unlike the dialog, this quick command always records the progress source as "Manual".
        task.ProgressSource = "Manual";
        SaveProgressTask(task, $"Marked \"{task.Name}\" complete.");
    }

    private void ClearTaskProgress(string taskId)
    {
        var task = GetTaskClone(taskId);
        if (task is null)
        {
            return;
        }

        // Clearing progress returns the task to Scheduled or Unscheduled depending on whether it is
        // on the board. Pinning is left as it was.
        task.Status = task.IsScheduled ? ScheduledTaskStatus.Scheduled : ScheduledTaskStatus.Unscheduled;
        // Quantities, minutes and actual times are all reset, so the task has no recorded progress
        // afterwards.
        task.PlannedQuantity = null;
        task.CompletedQuantity = 0m;
        task.CompletedMinutes = 0;
        task.ActualStart = null;
        task.ActualEnd = null;
        task.LastProgressUpdate = DateTimeOffset.Now;
        task.ProgressSource = "Manual";
        SaveProgressTask(task, $"Cleared progress for \"{task.Name}\".");
    }

    private ScheduledTask? GetTaskClone(string? taskId)
    {
        // A null or blank ID gives null without a lookup. Otherwise the first task whose ID
        // matches, ignoring case, is cloned, or null comes back if none matches.
        return string.IsNullOrWhiteSpace(taskId)
            ? null
            : _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task =>
                string.Equals(task.TaskId, taskId, StringComparison.OrdinalIgnoreCase))?.Clone();
    }

    private void SaveProgressTask(ScheduledTask task, string statusText)
    {
        // The task is saved first so that the re-read below picks up the stored version.
        _workspaceService.SaveTask(task);
        // SelectedTask is refreshed only when it is the task that was just saved. This keeps an
        // open editor from showing stale values.
        if (SelectedTask is not null && string.Equals(SelectedTask.TaskId, task.TaskId, StringComparison.OrdinalIgnoreCase))
        {
            SelectedTask = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(candidate =>
                string.Equals(candidate.TaskId, task.TaskId, StringComparison.OrdinalIgnoreCase))?.Clone();
        }

        WorkflowStatusText = statusText;
        // The status text is set before Refresh so the refreshed view shows the new message.
        Refresh();
    }

    private void ClearSelections()
    {
        SelectedTask = null;
        BoardSelectedTaskId = null;
        SelectedResource = null;
        SelectedTeam = null;
        SelectedWorkPackage = null;
        SelectedInspectorKind = InspectorKind.None;
        // Every selection, dialog flag and validation message is reset together, so no editor or
        // dialog from the previous state stays open.
        DeactivateRelatedWorkView();
        IsQuickCreateWorkPackageOpen = false;
        IsQuickCreateResourceOpen = false;
        IsScheduleSettingsOpen = false;
        IsBoardAppearanceOpen = false;
        IsTaskProgressDialogOpen = false;
        IsImportPreviewOpen = false;
        // A baseline or preview belongs to the previous workspace, so Revert or Apply must not
        // write it over this one.
        _scenarioBaseline = null;
        _scenarioBaselineCapturedAt = null;
        _pendingReschedulePreview = null;
        IsScenarioBaselineActive = false;
        IsReschedulePreviewActive = false;
        QuickCreateValidationMessage = string.Empty;
        QuickCreateResourceValidationMessage = string.Empty;
        ScheduleSettingsValidationMessage = string.Empty;
        TaskProgressValidationMessage = string.Empty;
        ImportPreviewSections.Clear();
        QuickTaskName = string.Empty;
        // The quick-create fields go back to their defaults of 60 minutes and a count of 1.
        QuickTaskDurationMinutes = "60";
        QuickTaskCount = "1";
    }

    private void SaveSelectedResource()
    {
        if (SelectedResource is null)
        {
            return;
        }

        _workspaceService.SaveResource(SelectedResource);
    }

    private void SaveSelectedTeam()
    {
        if (SelectedTeam is null)
        {
            return;
        }

        _workspaceService.SaveTeam(SelectedTeam);
    }

    private void SaveSelectedWorkPackage()
    {
        if (SelectedWorkPackage is null)
        {
            return;
        }

        _workspaceService.SaveWorkPackage(SelectedWorkPackage);
    }

    private void AddTaskToSelectedWorkPackage()
    {
        if (SelectedWorkPackage is null)
        {
            return;
        }

        // The ID is captured here because SelectedWorkPackage is replaced after the loop.
        var workPackageId = SelectedWorkPackage.WorkPackageId;
        var taskName = QuickTaskName.Trim();
        var duration = ParsePositiveIntOrDefault(QuickTaskDurationMinutes, 60);
        // The count is kept between 1 and 20, so "50" creates 20 tasks. Invalid duration text
        // falls back to 60 minutes.
        var taskCount = Math.Clamp(ParsePositiveIntOrDefault(QuickTaskCount, 1), 1, 20);
        ScheduledTask? createdTask = null;

        for (var index = 0; index < taskCount; index++)
        {
            var task = _workspaceService.AddTask(workPackageId);
            task.DurationMinutes = duration;
            if (!string.IsNullOrWhiteSpace(taskName))
            {
                // With name "Drill" and a count of 3, the tasks are "Drill 1", "Drill 2" and
                // "Drill 3". A count of 1 gives just "Drill". A blank name keeps whatever name
                // AddTask assigned.
                task.Name = taskCount == 1 ? taskName : $"{taskName} {index + 1}";
            }

            _workspaceService.SaveTask(task);
            // The first task created becomes the selected one.
            createdTask ??= task;
        }

        SelectedTask = createdTask?.Clone();
        SelectedWorkPackage = _workspaceService.CurrentWorkspace.WorkPackages.FirstOrDefault(workPackage =>
            string.Equals(workPackage.WorkPackageId, workPackageId, StringComparison.OrdinalIgnoreCase))?.Clone();

        // The name and count are reset for the next entry, while the duration is kept.
        QuickTaskName = string.Empty;
        QuickTaskCount = "1";
    }

    private void MoveSelectedWorkPackageTaskUp()
    {
        if (SelectedTask is null)
        {
            return;
        }

        // The offset is -1 to move up and +1 to move down within the work package.
        _workspaceService.MoveWorkPackageTask(SelectedTask.TaskId, -1);
        RefreshSelectedTaskAndWorkPackage();
    }

    private void MoveSelectedWorkPackageTaskDown()
    {
        if (SelectedTask is null)
        {
            return;
        }

        _workspaceService.MoveWorkPackageTask(SelectedTask.TaskId, 1);
        RefreshSelectedTaskAndWorkPackage();
    }

    private void DeleteSelectedWorkPackageTask()
    {
        // A delete goes ahead only when the selected task belongs to the selected work package,
        // comparing IDs without regard to case.
        if (SelectedTask is null || SelectedWorkPackage is null || !string.Equals(SelectedTask.WorkPackageId, SelectedWorkPackage.WorkPackageId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The ID is captured before the delete so that the work package can be re-read afterwards
        // to show its updated task list.
        var selectedWorkPackageId = SelectedWorkPackage.WorkPackageId;
        _workspaceService.DeleteTask(SelectedTask.TaskId);
        SelectedTask = null;
        SelectedWorkPackage = _workspaceService.CurrentWorkspace.WorkPackages.FirstOrDefault(workPackage =>
            string.Equals(workPackage.WorkPackageId, selectedWorkPackageId, StringComparison.OrdinalIgnoreCase))?.Clone();
    }

    private void RescheduleSelectedWorkPackage()
    {
        if (SelectedWorkPackage is null)
        {
            return;
        }

        _workspaceService.RescheduleWorkPackage(SelectedWorkPackage.WorkPackageId);
        RefreshSelectedTaskAndWorkPackage();
    }

    private void AddResourceException()
    {
        if (SelectedResource is null)
        {
            return;
        }

        // A new exception is placed on the day after the latest existing one. For example, a last
        // exception on the 10th puts the new one on the 11th. With no exceptions, it goes on the
        // first visible day.
        var lastException = SelectedResource.GetOrderedDateExceptions().LastOrDefault();
        var start = lastException?.Date.Date.AddDays(1) ?? VisibleStart.Date;
        // The new entry starts as a non-working day with preset hours of 8 to 17. It changes only
        // SelectedResource, which SaveSelectedResource writes later.
        SelectedResource.DateExceptions.Add(new ResourceDateException
        {
            Date = start.Date,
            IsWorkingDay = false,
            StartHour = 8,
            EndHour = 17
        });
        RefreshSelectedResource();
    }

    private void RemoveResourceException(ResourceDateException dateException)
    {
        if (SelectedResource is null || dateException is null)
        {
            return;
        }

        // The entry passed in by the caller is removed from the selected resource's list.
        SelectedResource.DateExceptions.Remove(dateException);
        RefreshSelectedResource();
    }

    private void ZoomIn()
    {
        // Zoom steps through Weekly, Daily, Hourly; any other level snaps to the end of the range.
        // The choice is stored in the workspace view state so it is kept with the workspace.
        ZoomLevel = ZoomLevel switch
        {
            TimelineZoomLevel.Weekly => TimelineZoomLevel.Daily,
            TimelineZoomLevel.Daily => TimelineZoomLevel.Hourly,
            _ => TimelineZoomLevel.Hourly
        };
        _workspaceService.CurrentWorkspace.ViewState.ZoomLevel = ZoomLevel;
        Refresh();
    }

    private void ZoomOut()
    {
        // This mirrors ZoomIn: Hourly goes to Daily, Daily goes to Weekly, and any other level
        // goes to Weekly.
        ZoomLevel = ZoomLevel switch
        {
            TimelineZoomLevel.Hourly => TimelineZoomLevel.Daily,
            TimelineZoomLevel.Daily => TimelineZoomLevel.Weekly,
            _ => TimelineZoomLevel.Weekly
        };
        _workspaceService.CurrentWorkspace.ViewState.ZoomLevel = ZoomLevel;
        Refresh();
    }

    private void ShiftHorizon(int days)
    {
        // Both ends move by the same number of days, so the window keeps its width. A negative
        // value moves it back.
        _workspaceService.CurrentWorkspace.ViewState.VisibleStart = _workspaceService.CurrentWorkspace.ViewState.VisibleStart.AddDays(days);
        _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = _workspaceService.CurrentWorkspace.ViewState.VisibleEnd.AddDays(days);
        // The message uses the absolute value, so -7 reads "back 7 days".
        WorkflowStatusText = days > 0
            ? $"Moved schedule window forward {days} days."
            : $"Moved schedule window back {Math.Abs(days)} days.";
        Refresh();
    }

    private void ExtendHorizon(int days)
    {
        // Only the end moves, so the window widens instead of sliding.
        _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = _workspaceService.CurrentWorkspace.ViewState.VisibleEnd.AddDays(days);
        WorkflowStatusText = $"Extended schedule window {days} days to the right.";
        Refresh();
    }

    private static string BuildValidationSummaryText(int errorCount, int warningCount)
    {
        if (errorCount == 0 && warningCount == 0)
        {
            return "No validation issues";
        }

        if (errorCount == 0)
        {
            return $"{warningCount} warning{(warningCount == 1 ? string.Empty : "s")}";
        }

        if (warningCount == 0)
        {
            return $"{errorCount} error{(errorCount == 1 ? string.Empty : "s")}";
        }

        // One error and three warnings give "1 error, 3 warnings". A count of 1 drops the plural
        // "s".
        return $"{errorCount} error{(errorCount == 1 ? string.Empty : "s")}, {warningCount} warning{(warningCount == 1 ? string.Empty : "s")}";
    }

    private static string BuildValidationGuidanceText(int errorCount, int warningCount)
    {
        // Errors take precedence, so any error shows the error guidance whatever the warning
        // count.
        if (errorCount > 0)
        {
            return "Fix errors before trusting the schedule.";
        }

        if (warningCount > 0)
        {
            return "Schedule can continue, but review warnings first.";
        }

        return "Ready to schedule.";
    }

    private string GetWorkspaceLocationText()
    {
        return string.IsNullOrWhiteSpace(_workspaceService.CurrentWorkspacePath)
            ? "Unsaved schedule - use Save As to choose a workspace file."
            : $"Workspace: {_workspaceService.CurrentWorkspacePath}";
    }

    private static string GetWorkspaceDisplayName(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? "Unsaved Schedule"
            : Path.GetFileName(path);
    }

    private void UpdateUnscheduledQueuePrompt(
        int totalTaskCount,
        int unscheduledTaskCount,
        int visibleUnscheduledTaskCount,
        bool hasFilter)
    {
        // All three action flags are reset first, so each outcome below turns on at most one of
        // them.
        ShowQueueAddWorkPackageAction = false;
        ShowQueueFocusNextAction = false;
        ShowQueueClearFilterAction = false;

        // While any unscheduled task is visible, the prompt is hidden.
        if (visibleUnscheduledTaskCount > 0)
        {
            IsUnscheduledQueuePromptVisible = false;
            UnscheduledQueuePromptTitle = string.Empty;
            UnscheduledQueuePromptMessage = string.Empty;
            return;
        }

        IsUnscheduledQueuePromptVisible = true;
        if (totalTaskCount == 0)
        {
            UnscheduledQueuePromptTitle = "No Work To Schedule";
            UnscheduledQueuePromptMessage = "Add a work package with tasks to start filling the queue.";
            ShowQueueAddWorkPackageAction = true;
            return;
        }

        // This is checked before the "all scheduled" case. Unscheduled tasks that exist but are
        // hidden by a filter lead to the clear-filter action.
        if (hasFilter && unscheduledTaskCount > 0)
        {
            UnscheduledQueuePromptTitle = "No Unscheduled Tasks Match";
            UnscheduledQueuePromptMessage = "Clear the filter to see the waiting tasks again.";
            ShowQueueClearFilterAction = true;
            return;
        }

        if (unscheduledTaskCount == 0)
        {
            UnscheduledQueuePromptTitle = "Everything Is Scheduled";
            UnscheduledQueuePromptMessage = "All tasks are already on the board.";
            ShowQueueAddWorkPackageAction = true;
            return;
        }

        // Reached when unscheduled tasks exist but none are visible and no filter explains why,
        // for example 4 unscheduled, 0 visible and no filter.
        UnscheduledQueuePromptTitle = "Unscheduled Tasks Are Waiting";
        UnscheduledQueuePromptMessage = "Use Focus Next Task to jump to the highest-pressure task.";
        ShowQueueFocusNextAction = true;
    }
}
