/*
 * Backs the data-table, work-queue and task-inspector parts of the main window view model. It
 * filters every grid by one search text and one category filter, and routes work-queue items to
 * selection, timeline focus or scheduling. It works out the selected task's status, next action
 * and slot explanation from the workspace service. It moves the editor's requirement and readiness
 * text into a task and back again. Its parse helpers read editor text and add to a shared error
 * list instead of throwing, so a caller can collect every problem at once.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BasicScheduling.Application.ViewModels;

/// <summary>
/// Main desktop view model for timeline editing, validation, and inspection.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds every Filtered*GridRows collection from its source collection, so call it after the
    /// source rows or either filter changes. The category filter applies only to the operation and
    /// dispatch grids; all other grids are narrowed by the search text alone.
    /// </summary>
    private void RefreshFilteredDataTableRows()
    {
        // The text is trimmed once and reused by every grid; text that is blank after trimming
        // lets every row through the text test.
        var filter = DataTableSearchText.Trim();
        // Operation rows carry boolean flags, so each category maps to one flag; the default arm
        // lets any other filter value show every row.
        Sync(
            FilteredOperationGridRows,
            OperationGridRows
                .Where(row => SelectedDataTableFilter switch
                {
                    DataTableFilter.Unscheduled => !row.IsScheduled,
                    DataTableFilter.Late => row.IsLate,
                    DataTableFilter.InProgress => row.IsInProgress,
                    DataTableFilter.StaleProgress => row.IsStaleProgress,
                    DataTableFilter.OnHold => row.IsOnHold,
                    DataTableFilter.NoCapableResource => !row.HasCapableResource,
                    _ => true
                })
                .Where(row => string.IsNullOrWhiteSpace(filter) || OperationGridRowMatchesFilter(row, filter)));

        // Dispatch rows carry no flags, so categories match case-insensitive substrings of the
        // DispatchState or Reason text, and Unscheduled means a blank ResourceId. A state reading
        // "Late Start" still counts as Late.
        Sync(
            FilteredDispatchGridRows,
            DispatchGridRows
                .Where(row => SelectedDataTableFilter switch
                {
                    DataTableFilter.Unscheduled => string.IsNullOrWhiteSpace(row.ResourceId),
                    DataTableFilter.Late => row.DispatchState.Contains("Late", StringComparison.OrdinalIgnoreCase),
                    DataTableFilter.InProgress => row.DispatchState.Contains("In Progress", StringComparison.OrdinalIgnoreCase),
                    DataTableFilter.StaleProgress => row.Reason.Contains("stale", StringComparison.OrdinalIgnoreCase),
                    DataTableFilter.OnHold => row.DispatchState.Contains("On Hold", StringComparison.OrdinalIgnoreCase),
                    DataTableFilter.NoCapableResource => row.DispatchState.Contains("No Resource", StringComparison.OrdinalIgnoreCase),
                    _ => true
                })
                .Where(row => string.IsNullOrWhiteSpace(filter)
                    || Contains(row.TaskId, filter)
                    || Contains(row.TaskCode, filter)
                    || Contains(row.Name, filter)
                    || Contains(row.WorkPackage, filter)
                    || Contains(row.Resource, filter)
                    || Contains(row.DispatchState, filter)
                    || Contains(row.Reason, filter)));

        // From here on only the search text applies, over each grid's own set of text columns.
        Sync(
            FilteredWorkPackageGridRows,
            WorkPackageGridRows.Where(row =>
                string.IsNullOrWhiteSpace(filter)
                || Contains(row.WorkPackageId, filter)
                || Contains(row.Name, filter)
                || Contains(row.DisplayCode, filter)));

        Sync(
            FilteredResourceGridRows,
            ResourceGridRows.Where(row =>
                string.IsNullOrWhiteSpace(filter)
                || Contains(row.ResourceId, filter)
                || Contains(row.Name, filter)
                || Contains(row.Team, filter)
                || Contains(row.Capabilities, filter)));

        Sync(
            FilteredCapacityGridRows,
            CapacityGridRows.Where(row =>
                string.IsNullOrWhiteSpace(filter)
                || Contains(row.ResourceId, filter)
                || Contains(row.Resource, filter)
                || Contains(row.Team, filter)
                || Contains(row.BottleneckLevel, filter)));

        Sync(
            FilteredScenarioGridRows,
            ScenarioGridRows.Where(row =>
                string.IsNullOrWhiteSpace(filter)
                || Contains(row.TaskId, filter)
                || Contains(row.TaskCode, filter)
                || Contains(row.Name, filter)
                || Contains(row.WorkPackage, filter)
                || Contains(row.ChangeType, filter)
                || Contains(row.BaselineResource, filter)
                || Contains(row.CurrentResource, filter)));

        // Score rows can be found only by rule name.
        Sync(
            FilteredOptimizationScoreGridRows,
            OptimizationScoreGridRows.Where(row =>
                string.IsNullOrWhiteSpace(filter) || Contains(row.RuleName, filter)));

        // Progress rows use the same matcher as the operation grid, so both grids are searched
        // over the same fields.
        Sync(
            FilteredProgressGridRows,
            ProgressGridRows.Where(row =>
                string.IsNullOrWhiteSpace(filter) || OperationGridRowMatchesFilter(row, filter)));

        // Issue rows use the work-queue matcher, the same test any work-queue item gets.
        Sync(
            FilteredIssueGridRows,
            IssueGridRows.Where(row =>
                string.IsNullOrWhiteSpace(filter) || WorkQueueItemMatchesFilter(row, filter)));

        Sync(
            FilteredChangeHistoryGridRows,
            ChangeHistoryGridRows.Where(row =>
                string.IsNullOrWhiteSpace(filter)
                || Contains(row.Action, filter)
                || Contains(row.Summary, filter)
                || Contains(row.Source, filter)
                || Contains(row.TaskId, filter)
                || Contains(row.ResourceId, filter)
                || Contains(row.WorkPackageId, filter)
                || Contains(row.Details, filter)));
    }

    /// <summary>
    /// Opens the first related target the item names, checking task, then resource, then work
    /// package, and shows the Details panel. An item with none of the three changes nothing,
    /// including the status text.
    /// </summary>
    private void OpenWorkQueueItem(WorkQueueItem? item)
    {
        if (item is null)
        {
            return;
        }

        // The task link wins, so an item that names a task and a resource opens the task.
        if (!string.IsNullOrWhiteSpace(item.RelatedTaskId))
        {
            SelectTask(item.RelatedTaskId);
            SelectRightPanelMode(RightPanelMode.Details);
            WorkflowStatusText = $"Opened task \"{item.Title}\" from Work Queue.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(item.RelatedResourceId))
        {
            SelectResource(item.RelatedResourceId);
            SelectRightPanelMode(RightPanelMode.Details);
            WorkflowStatusText = $"Opened resource \"{item.RelatedResourceId}\" from Work Queue.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(item.RelatedWorkPackageId))
        {
            SelectWorkPackage(item.RelatedWorkPackageId);
            SelectRightPanelMode(RightPanelMode.Details);
            WorkflowStatusText = $"Opened work package \"{item.RelatedWorkPackageId}\" from Work Queue.";
        }
    }

    /// <summary>
    /// Only items that carry a task id can be focused; resource and work-package items are ignored
    /// here.
    /// </summary>
    private void FocusWorkQueueItem(WorkQueueItem? item)
    {
        if (item?.RelatedTaskId is null)
        {
            return;
        }

        FocusTaskOnTimeline(item.RelatedTaskId);
    }

    /// <summary>
    /// Moves the timeline to a task. An earliest-slot suggestion is preferred; otherwise the view
    /// is centred on the task's own start.
    /// </summary>
    private void FocusTaskOnTimeline(string taskId)
    {
        SelectTask(taskId);
        // The task is read back from SelectedTask after selection, so an id that selects nothing
        // ends the method quietly.
        var task = SelectedTask;
        if (task is null)
        {
            return;
        }

        var slot = _workspaceService.GetEarliestSlotSuggestion(task.TaskId);
        if (slot is not null)
        {
            FocusSlot(task, slot);
            return;
        }

        // The visible window runs from 4 hours before the start to 20 hours after it, a 24-hour
        // view. A start at 08:00 shows 04:00 to 04:00 the next day. Refresh is called because the
        // view state was written directly.
        if (task.ScheduledStart is { } start)
        {
            _workspaceService.CurrentWorkspace.ViewState.VisibleStart = start.AddHours(-4);
            _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = start.AddHours(20);
            WorkflowStatusText = $"Focused \"{task.Name}\" on the schedule.";
            Refresh();
            return;
        }

        // Reached when there is no slot suggestion and no scheduled start, which is the usual
        // state of an unscheduled task that cannot be placed.
        WorkflowStatusText = $"Opened \"{task.Name}\". No timeline slot is available to focus.";
    }

    /// <summary>
    /// Selects the item's task first, because both the check and the scheduling command work on the
    /// current selection.
    /// </summary>
    private void ScheduleWorkQueueItem(WorkQueueItem? item)
    {
        if (item?.RelatedTaskId is null)
        {
            return;
        }

        SelectTask(item.RelatedTaskId);
        if (CanRunScheduleSelectedTaskNow())
        {
            ScheduleSelectedTaskNow();
            return;
        }

        // On failure the status text borrows the inspector's current next-action message as the
        // reason.
        WorkflowStatusText = $"Could not schedule \"{item.Title}\": {SelectedTaskNextActionMessage}";
    }

    /// <summary>
    /// Writes the zoom to both the view model and the workspace view state so the two do not drift
    /// apart.
    /// </summary>
    public void SetBoardZoomLevel(TimelineZoomLevel value)
    {
        ZoomLevel = value;
        _workspaceService.CurrentWorkspace.ViewState.ZoomLevel = value;
    }

    /// <summary>
    /// Detaches the change handler from the old palette before replacing it with a clone, so later
    /// edits to the old instance no longer save settings.
    /// </summary>
    private void ApplyPalette(TimelinePalette palette)
    {
        TimelinePalette.PropertyChanged -= TimelinePalette_PropertyChanged;
        TimelinePalette = palette.Clone();
    }

    /// <summary>
    /// Every property change on the palette saves the whole palette through the settings store.
    /// </summary>
    private void TimelinePalette_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        PersistTimelinePalette();
    }

    private void PersistTimelinePalette()
    {
        _workspaceService.SettingsStore.SaveTimelinePalette(TimelinePalette);
    }

    /// <summary>
    /// Sets the blocking task, suggested resource and start, and the schedule-now flag for the
    /// selection. All four are cleared when nothing is selected, so no stale hint remains.
    /// </summary>
    private void UpdateSelectedTaskContext()
    {
        if (SelectedTask is null)
        {
            SelectedTaskBlockingTaskId = null;
            SelectedTaskSuggestedResourceId = null;
            SelectedTaskSuggestedDisplayStart = null;
            CanScheduleSelectedTaskNow = false;
            return;
        }

        SelectedTaskBlockingTaskId = _workspaceService.GetPrimaryBlockingTaskId(SelectedTask.TaskId);
        var suggestion = _workspaceService.GetEarliestSlotSuggestion(SelectedTask.TaskId);
        SelectedTaskSuggestedResourceId = suggestion?.ResourceId;
        SelectedTaskSuggestedDisplayStart = suggestion?.DisplayStart;
        // Schedule-now needs both an unscheduled task and a slot suggestion; a scheduled task with
        // a suggestion still reads false.
        CanScheduleSelectedTaskNow = !SelectedTask.IsScheduled && suggestion is not null;
    }

    /// <summary>
    /// Fills the status label, reason, badges and next action for the selected task. Callers that
    /// already built the task and work-package lookups can pass them in to avoid rebuilding; when
    /// omitted they are built from the current workspace. The clock defaults to DateTimeOffset.Now.
    /// </summary>
    private void UpdateSelectedTaskStatusSummary(
        IReadOnlyDictionary<string, ScheduledTask>? tasksById = null,
        IReadOnlyDictionary<string, BasicScheduling.Domain.WorkPackage>? workPackagesById = null,
        DateTimeOffset? now = null)
    {
        if (SelectedTask is null)
        {
            SelectedTaskStatusLabel = "No Task Selected";
            SelectedTaskPrimaryReason = "Select a task to see scheduling status.";
            SelectedTaskNextActionTitle = "Select A Task";
            SelectedTaskNextActionMessage = "Select an unscheduled task to see the next scheduling action.";
            Sync(SelectedTaskStatusBadges, Array.Empty<string>());
            ClearSelectedTaskSlotExplanation();
            return;
        }

        tasksById ??= ScheduleSemantics.BuildTasksById(_workspaceService.CurrentWorkspace.Tasks);
        workPackagesById ??= ScheduleSemantics.BuildWorkPackagesById(_workspaceService.CurrentWorkspace.WorkPackages);
        // The selection is looked up again by case-insensitive id because SelectedTask may
        // describe a task that was since removed or replaced in the workspace.
        var currentTask = _workspaceService.CurrentWorkspace.Tasks
            .FirstOrDefault(task => string.Equals(task.TaskId, SelectedTask.TaskId, StringComparison.OrdinalIgnoreCase));

        if (currentTask is null)
        {
            SelectedTaskStatusLabel = "Task Missing";
            SelectedTaskPrimaryReason = "This task is no longer in the workspace.";
            SelectedTaskNextActionTitle = "Task Missing";
            SelectedTaskNextActionMessage = "This task is no longer available to schedule.";
            Sync(SelectedTaskStatusBadges, Array.Empty<string>());
            ClearSelectedTaskSlotExplanation();
            return;
        }

        // The summary is built from the display form of the task, not the raw workspace object,
        // and that same form is passed on to the next-action step.
        var effectiveTask = CreateDisplayTask(currentTask, tasksById, workPackagesById);
        var summary = CreateTaskStatusSummary(
            effectiveTask,
            tasksById,
            workPackagesById,
            now ?? DateTimeOffset.Now);

        SelectedTaskStatusLabel = summary.StatusLabel;
        SelectedTaskPrimaryReason = summary.PrimaryReason;
        Sync(SelectedTaskStatusBadges, summary.Badges);
        UpdateSelectedTaskNextAction(effectiveTask, summary, tasksById, workPackagesById);
    }

    /// <summary>
    /// Chooses one of three outcomes in order: already scheduled, ready with an earliest slot, or
    /// unavailable with a reason drawn from the summary. Each outcome sets the title, message and
    /// explanation lines and makes the explanation visible.
    /// </summary>
    private void UpdateSelectedTaskNextAction(
        ScheduledTask task,
        SchedulingTaskStatusSummary summary,
        IReadOnlyDictionary<string, ScheduledTask> tasksById,
        IReadOnlyDictionary<string, BasicScheduling.Domain.WorkPackage> workPackagesById)
    {
        var suggestion = _workspaceService.GetEarliestSlotSuggestion(task.TaskId);
        CanScheduleSelectedTaskNow = !task.IsScheduled && suggestion is not null;

        if (task.IsScheduled)
        {
            // The shown name falls back from the resource's Name to the raw assigned id to the
            // words "a resource", so the message always names something.
            var resourceName = _workspaceService.CurrentWorkspace.Resources
                .FirstOrDefault(resource => string.Equals(resource.ResourceId, task.AssignedResourceId, StringComparison.OrdinalIgnoreCase))
                ?.Name
                ?? task.AssignedResourceId
                ?? "a resource";

            SelectedTaskNextActionTitle = "Already Scheduled";
            SelectedTaskNextActionMessage = task.ScheduledStart is null
                ? $"This task is assigned to {resourceName}."
                : $"This task is scheduled on {resourceName} at {task.ScheduledStart:MM/dd HH:mm}.";
            SelectedTaskSlotExplanationTitle = "Scheduled Placement";
            // The first explanation line reuses the message set just above, so that assignment
            // must come before this one.
            Sync(SelectedTaskSlotExplanationLines,
            [
                SelectedTaskNextActionMessage,
                "Use drag/drop, nudge, or reschedule actions if this placement needs to change."
            ]);
            IsSelectedTaskSlotExplanationVisible = true;
            return;
        }

        if (suggestion is not null)
        {
            SelectedTaskNextActionTitle = "Ready To Schedule";
            SelectedTaskNextActionMessage = $"Earliest slot: {suggestion.ResourceName} at {suggestion.RunStart:MM/dd HH:mm}.";
            SelectedTaskSlotExplanationTitle = "Why This Slot";
            Sync(SelectedTaskSlotExplanationLines, BuildFeasibleSlotExplanation(task, suggestion, tasksById, workPackagesById));
            IsSelectedTaskSlotExplanationVisible = true;
            return;
        }

        // These labels must match the StatusLabel strings made by the summary; any other label, or
        // a spelling change, falls to "No Slot Found".
        SelectedTaskNextActionTitle = summary.StatusLabel switch
        {
            "Blocked" => "Resolve Blocker",
            "Not Ready" => "Wait For Readiness",
            "No Resource" => "Add Capable Resource",
            _ => "No Slot Found"
        };
        SelectedTaskNextActionMessage = summary.PrimaryReason;
        SelectedTaskSlotExplanationTitle = "Why Schedule Now Is Unavailable";
        Sync(SelectedTaskSlotExplanationLines, BuildUnavailableSlotExplanation(summary));
        IsSelectedTaskSlotExplanationVisible = true;
    }

    /// <summary>
    /// Lazily yields the lines that say why the suggested slot is valid: resource, predecessors,
    /// readiness or release, and the run window.
    /// </summary>
    private IEnumerable<string> BuildFeasibleSlotExplanation(
        ScheduledTask task,
        ScheduleSlotSuggestion suggestion,
        IReadOnlyDictionary<string, ScheduledTask> tasksById,
        IReadOnlyDictionary<string, BasicScheduling.Domain.WorkPackage> workPackagesById)
    {
        yield return $"Suggested on {suggestion.ResourceName} at {suggestion.RunStart:MM/dd HH:mm}.";
        yield return $"{suggestion.ResourceName} can run this task.";

        var predecessorIds = ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById);
        // Predecessors missing from the lookup are shown by id, and blank names are dropped, so an
        // empty list gives the no-predecessor line.
        var predecessorNames = predecessorIds
            .Select(predecessorTaskId => tasksById.TryGetValue(predecessorTaskId, out var predecessor)
                ? predecessor.Name
                : predecessorTaskId)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();
        yield return predecessorNames.Count == 0
            ? "No predecessor tasks are required first."
            : $"Predecessors are satisfied: {string.Join(", ", predecessorNames)}.";

        var readyAfter = ScheduleSemantics.GetReadyAfter(task, workPackagesById);
        var releaseDate = ScheduleSemantics.GetReleaseDate(task, workPackagesById);
        // Ready After and the release date each get a line when present, and the no-delay line
        // appears only when both are absent.
        if (readyAfter is not null)
        {
            yield return $"Respects Ready After {readyAfter:MM/dd HH:mm}.";
        }

        if (releaseDate is not null)
        {
            yield return $"Respects release date {releaseDate:MM/dd HH:mm}.";
        }

        if (readyAfter is null && releaseDate is null)
        {
            yield return "No readiness or release delay applies.";
        }

        // The end time is the run start plus the task's duration in minutes: a 09:00 start with 90
        // minutes shows 10:30.
        yield return $"Fits working time from {suggestion.RunStart:MM/dd HH:mm} to {suggestion.RunStart.AddMinutes(task.DurationMinutes):MM/dd HH:mm}.";
    }

    /// <summary>
    /// Gives the summary's reason first, then one remedy chosen by the same status labels as the
    /// next-action title; unknown labels get the general capacity advice.
    /// </summary>
    private static IEnumerable<string> BuildUnavailableSlotExplanation(SchedulingTaskStatusSummary summary)
    {
        yield return summary.PrimaryReason;

        if (summary.StatusLabel == "Blocked")
        {
            yield return "Schedule the blocker first, then this task can be placed.";
        }
        else if (summary.StatusLabel == "Not Ready")
        {
            yield return "SequenceBoard will not schedule it before the readiness time.";
        }
        else if (summary.StatusLabel == "No Resource")
        {
            yield return "Add or update a resource with the required capability.";
        }
        else
        {
            yield return "Adjust capacity, dates, or constraints and try again.";
        }
    }

    /// <summary>
    /// Empties the explanation and hides its panel, used when no current task can be explained.
    /// </summary>
    private void ClearSelectedTaskSlotExplanation()
    {
        SelectedTaskSlotExplanationTitle = string.Empty;
        Sync(SelectedTaskSlotExplanationLines, Array.Empty<string>());
        IsSelectedTaskSlotExplanationVisible = false;
    }

    /// <summary>
    /// Writes the editor's section fields into the task's requirements. A section is written only
    /// while its feature flag is on, so hidden sections leave the task's existing data alone. Every
    /// requirement made here is run-only.
    /// </summary>
    private void ApplyTaskEditorSections(ScheduledTask task)
    {
        if (ActiveSchedulingFeatures.ShouldShowSharedItemsSection)
        {
            // Each section owns a fixed requirement id, and blank text removes that requirement
            // rather than storing an empty one.
            UpsertRequirement(
                task,
                WorkerOrSkillRequirementId,
                WorkerOrSkillRequirementText,
                RequirementKind.Worker,
                requirement =>
                {
                    requirement.CapabilityTag = WorkerOrSkillRequirementText.Trim();
                    requirement.Timing = RequirementTiming.RunOnly;
                });
            UpsertRequirement(
                task,
                ToolMoldFixtureRequirementId,
                ToolMoldFixtureRequirementText,
                RequirementKind.Tooling,
                requirement =>
                {
                    requirement.SharedItemId = ToolMoldFixtureRequirementText.Trim();
                    requirement.Timing = RequirementTiming.RunOnly;
                });
            UpsertRequirement(
                task,
                OtherSharedItemRequirementId,
                OtherSharedItemRequirementText,
                RequirementKind.SharedItem,
                requirement =>
                {
                    requirement.SharedItemId = OtherSharedItemRequirementText.Trim();
                    requirement.Timing = RequirementTiming.RunOnly;
                });
        }

        if (ActiveSchedulingFeatures.ShouldShowReadinessSection)
        {
            // Blank or unreadable text sets ReadyAfter to null, so a mistyped date clears the
            // readiness time without raising an error.
            task.ReadyAfter = ParseDateTimeOffsetOrNull(ReadyAfterText);
        }

        if (ActiveSchedulingFeatures.ShouldShowBatchSection)
        {
            UpsertRequirement(
                task,
                BatchRequirementId,
                BatchResourceText,
                RequirementKind.BatchResource,
                requirement =>
                {
                    requirement.SharedItemId = BatchResourceText.Trim();
                    requirement.CompatibilityKey = BatchCompatibilityKeyText.Trim();
                    requirement.Timing = RequirementTiming.RunOnly;
                    // Quantity is read with the invariant culture and must be above zero; "2.5"
                    // gives 2.5, while "0", "-3" or "abc" give 1.
                    requirement.Quantity = decimal.TryParse(BatchQuantityText, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) && quantity > 0
                        ? quantity
                        : 1;
                });
        }
    }

    /// <summary>
    /// The reverse of ApplyTaskEditorSections: each field shows the task's requirement for that
    /// section, or empty text when it has none. A cleared selection leaves the fields as they are.
    /// </summary>
    private void LoadTaskEditorSections(ScheduledTask? task)
    {
        if (task is null)
        {
            return;
        }

        // Each field is found first by its section id and then by any requirement of the listed
        // kinds, so a requirement created elsewhere still shows its value.
        WorkerOrSkillRequirementText = FindRequirement(task, WorkerOrSkillRequirementId, RequirementKind.Worker, RequirementKind.Skill)?.CapabilityTag ?? string.Empty;
        ToolMoldFixtureRequirementText = FindRequirement(task, ToolMoldFixtureRequirementId, RequirementKind.Tooling, RequirementKind.Tool, RequirementKind.Mold, RequirementKind.Fixture)?.SharedItemId ?? string.Empty;
        OtherSharedItemRequirementText = FindRequirement(task, OtherSharedItemRequirementId, RequirementKind.SharedItem)?.SharedItemId ?? string.Empty;
        // Written in an invariant year-month-day format with hours and minutes.
        ReadyAfterText = task.ReadyAfter?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        var batch = FindRequirement(task, BatchRequirementId, RequirementKind.BatchResource);
        BatchResourceText = batch?.SharedItemId ?? string.Empty;
        BatchCompatibilityKeyText = batch?.CompatibilityKey ?? string.Empty;
        // With no batch requirement the quantity shows 1, the same default ApplyTaskEditorSections
        // uses for unreadable input.
        BatchQuantityText = (batch?.Quantity ?? 1m).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matches the requirement id case-insensitively first; only when no id matches does it take
    /// the first requirement whose kind is one of the fallback kinds.
    /// </summary>
    private static OperationRequirement? FindRequirement(ScheduledTask task, string requirementId, params RequirementKind[] fallbackKinds)
    {
        return task.OperationRequirements.FirstOrDefault(requirement => string.Equals(requirement.RequirementId, requirementId, StringComparison.OrdinalIgnoreCase))
               ?? task.OperationRequirements.FirstOrDefault(requirement => fallbackKinds.Contains(requirement.Kind));
    }

    /// <summary>
    /// Adds, updates or removes the requirement with the given id. Unlike FindRequirement it
    /// matches by id only, so a fallback-kind requirement that has a different id is never edited
    /// here.
    /// </summary>
    private static void UpsertRequirement(
        ScheduledTask task,
        string requirementId,
        string value,
        RequirementKind kind,
        Action<OperationRequirement> update)
    {
        var requirement = task.OperationRequirements.FirstOrDefault(item => string.Equals(item.RequirementId, requirementId, StringComparison.OrdinalIgnoreCase));
        // Blank text means the section is cleared, so any existing requirement with this id is
        // removed.
        if (string.IsNullOrWhiteSpace(value))
        {
            if (requirement is not null)
            {
                task.OperationRequirements.Remove(requirement);
            }

            return;
        }

        // A missing requirement is created with this id and added before its fields are set.
        requirement ??= new OperationRequirement { RequirementId = requirementId };
        if (!task.OperationRequirements.Contains(requirement))
        {
            task.OperationRequirements.Add(requirement);
        }

        // Every field is reset before the update callback runs, so moving a requirement to another
        // kind leaves no stale resource, item, tag or key behind. Fields the callback does not set
        // keep these defaults, such as Quantity 1.
        requirement.Kind = kind;
        requirement.ResourceId = null;
        requirement.SharedItemId = null;
        requirement.CapabilityTag = null;
        requirement.CompatibilityKey = null;
        requirement.Quantity = 1m;
        update(requirement);
    }

    /// <summary>
    /// Parses with the current culture and default styles; unreadable text gives null with no error
    /// recorded.
    /// </summary>
    private static DateTimeOffset? ParseDateTimeOffsetOrNull(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : DateTimeOffset.TryParse(value, out var parsed)
                ? parsed
                : null;
    }

    /// <summary>
    /// Returns null for blank text with no error. Text is tried with the invariant culture and then
    /// the current culture, and text without an offset takes the local offset.
    /// </summary>
    private DateTimeOffset? ParseOptionalDateTime(string value, string label, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            || DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed))
        {
            return parsed;
        }

        // The label names the field in the message; parsing goes on so the caller can report every
        // bad field at once.
        errors.Add($"{label} must be a valid date.");
        return null;
    }

    /// <summary>
    /// Like ParseOptionalDateTime but the value is required and is cut to midnight of its day with
    /// the parsed offset kept, so a 14:30 entry becomes 00:00 on the same day.
    /// </summary>
    private static DateTimeOffset? ParseRequiredDate(string value, string label, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            errors.Add($"{label} is required.");
            return null;
        }

        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            || DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed))
        {
            return new DateTimeOffset(parsed.Year, parsed.Month, parsed.Day, 0, 0, 0, parsed.Offset);
        }

        errors.Add($"{label} must be a valid date.");
        return null;
    }

    /// <summary>
    /// Blank text gives the fallback silently; text that is not a whole number also gives the
    /// fallback, but records an error.
    /// </summary>
    private static int ParseIntegerOrDefault(string value, int fallback, string label, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        if (int.TryParse(value, out var parsed))
        {
            return parsed;
        }

        errors.Add($"{label} must be a whole number.");
        return fallback;
    }

    /// <summary>
    /// Negative numbers are raised to zero: "-5" gives 0 with no error. The invariant culture is
    /// tried before the current one.
    /// </summary>
    private static decimal? ParseOptionalDecimal(string value, string label, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            || decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
        {
            return Math.Max(0m, parsed);
        }

        errors.Add($"{label} must be a number.");
        return null;
    }

    /// <summary>
    /// Same parsing and zero floor as ParseOptionalDecimal, but blank or bad text gives the
    /// fallback rather than null.
    /// </summary>
    private static decimal ParseDecimalOrDefault(string value, decimal fallback, string label, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            || decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
        {
            return Math.Max(0m, parsed);
        }

        errors.Add($"{label} must be a number.");
        return fallback;
    }

    /// <summary>
    /// Blank text is an error here, unlike the optional parsers; "0" and "-1" also fail and give
    /// null.
    /// </summary>
    private static int? ParsePositiveInteger(string value, string label, List<string> errors)
    {
        if (int.TryParse(value, out var parsed) && parsed > 0)
        {
            return parsed;
        }

        errors.Add($"{label} must be greater than zero.");
        return null;
    }

    /// <summary>
    /// Accepts 0 through 23 only, so "24" fails and records an error.
    /// </summary>
    private static int? ParseHour(string value, string label, List<string> errors)
    {
        if (int.TryParse(value, out var parsed) && parsed is >= 0 and <= 23)
        {
            return parsed;
        }

        errors.Add($"{label} must be an hour from 0 to 23.");
        return null;
    }
}
