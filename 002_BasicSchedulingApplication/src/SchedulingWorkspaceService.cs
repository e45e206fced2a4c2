/*
 * Keeps one live ScheduleWorkspace and sends every edit through Change. Change clones the
 * workspace onto the undo stack, runs the edit, clears redo and appends a ChangeHistoryEntry.
 * Unless deferred, it then writes to CurrentWorkspacePath when one is set and raises
 * WorkspaceChanged. Undo and Redo swap whole workspace copies between the two stacks, while
 * opening or creating a workspace empties both. The import preview applies the same Apply*Row
 * functions to a clone that the Import* methods apply to the live workspace. Repository writes
 * from any thread are serialized by _saveLock.
 */
using System.Text.Json;
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

/// <summary>
/// The path and a deep copy of the workspace, taken on the UI thread so the copy can be written
/// from another thread.
/// </summary>
public readonly record struct WorkspacePersistenceSnapshot(string WorkspacePath, ScheduleWorkspace Workspace);

/// <summary>
/// Holds the live workspace and is the only place that changes it. Every change that is not
/// deferred is recorded for undo, added to the change history, written to the current file when
/// there is one, and announced through WorkspaceChanged.
/// </summary>
public sealed partial class SchedulingWorkspaceService : IWorkspaceService, IWorkPackageService, IResourceService, ITaskService, ITeamService
{
    /// <summary>
    /// Loads and saves workspace files; every save in this class goes through
    /// SaveWorkspaceSnapshot, so it is made under _saveLock.
    /// </summary>
    private readonly IWorkspaceRepository _repository;
    /// <summary>
    /// Serializes repository writes, so a snapshot written from another thread and a save made on
    /// the UI thread never write at the same time.
    /// </summary>
    private readonly object _saveLock = new();
    /// <summary>
    /// Holds one clone taken before each change, with the most recent on top; Undo pops from here.
    /// </summary>
    private readonly Stack<ScheduleWorkspace> _undoStack = new();
    /// <summary>
    /// Filled only by Undo, and emptied by any new change and by ReplaceWorkspace.
    /// </summary>
    private readonly Stack<ScheduleWorkspace> _redoStack = new();

    public SchedulingWorkspaceService(IWorkspaceRepository repository, IAppSettingsStore settingsStore)
    {
        _repository = repository;
        SettingsStore = settingsStore;
        // A new service starts with a blank workspace and no path, so edits stay in memory until
        // Save As or Open.
        CurrentWorkspace = CreateBlankWorkspace();
    }

    public event EventHandler? WorkspaceChanged;

    public ScheduleWorkspace CurrentWorkspace { get; private set; }
    public string? CurrentWorkspacePath { get; private set; }
    public IAppSettingsStore SettingsStore { get; }
    /// <summary>
    /// Recomputed against the live workspace on every read; nothing is cached.
    /// </summary>
    public ValidationResult Validation => ScheduleValidator.ValidateWorkspace(CurrentWorkspace);
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    public void CreateNewWorkspace(string? path = null)
    {
        // ReplaceWorkspace clears both stacks and raises the event; with a path, SaveWorkspaceAs
        // then writes the file, records the path and raises the event a second time.
        ReplaceWorkspace(CreateBlankWorkspace(), null);
        if (!string.IsNullOrWhiteSpace(path))
        {
            SaveWorkspaceAs(path);
        }
    }

    public void OpenWorkspace(string path)
    {
        // Load runs before ReplaceWorkspace, so if it throws, the current workspace and path
        // remain and the path is not recorded as last used.
        ReplaceWorkspace(_repository.Load(path), path);
        SettingsStore.SaveLastWorkspacePath(path);
    }

    public void SaveWorkspace()
    {
        // A blank or whitespace-only path counts as no file.
        if (string.IsNullOrWhiteSpace(CurrentWorkspacePath))
        {
            throw new InvalidOperationException("This schedule has no workspace file yet. Use Save As first.");
        }

        // Saving adds no undo step and no history entry; the event is still raised even though the
        // data did not change.
        SaveWorkspaceSnapshot(CurrentWorkspacePath, CurrentWorkspace);
        RaiseWorkspaceChanged();
    }

    public void SaveWorkspaceAs(string path)
    {
        // The path is taken over only after the write returns, so a failing save keeps the
        // previous path.
        SaveWorkspaceSnapshot(path, CurrentWorkspace);
        CurrentWorkspacePath = path;
        SettingsStore.SaveLastWorkspacePath(path);
        RaiseWorkspaceChanged();
    }

    /// <summary>
    /// Returns null when there is no file. Otherwise the clone is taken here on the calling thread,
    /// so edits made after this call do not reach the snapshot, which can later be passed to
    /// SaveWorkspaceSnapshot.
    /// </summary>
    public WorkspacePersistenceSnapshot? CreatePersistenceSnapshot() =>
        string.IsNullOrWhiteSpace(CurrentWorkspacePath)
            ? null
            : new WorkspacePersistenceSnapshot(CurrentWorkspacePath, CurrentWorkspace.Clone());

    public void SaveWorkspaceSnapshot(string path, ScheduleWorkspace workspace)
    {
        lock (_saveLock)
        {
            // The lock is held for the whole write.
            _repository.Save(path, workspace);
        }
    }

    /// <summary>
    /// Undo and Redo do nothing when the stack they pop from is empty.
    /// </summary>
    public void Undo() => Restore(_undoStack, _redoStack);

    public void Redo() => Restore(_redoStack, _undoStack);

    public WorkPackage AddWorkPackage()
    {
        // NextId looks at the existing IDs: with wp-001 and wp-003 present this yields wp-004.
        var workPackage = new WorkPackage { WorkPackageId = NextId("wp-", CurrentWorkspace.WorkPackages.Select(item => item.WorkPackageId)), Name = "New Work Package" };
        // The stored instance stays inside the workspace; the caller gets a clone, whose edits
        // reach the workspace only through SaveWorkPackage.
        Change("Add work package", $"Added work package \"{workPackage.Name}\".", () => CurrentWorkspace.WorkPackages.Add(workPackage), workPackageId: workPackage.WorkPackageId);
        return workPackage.Clone();
    }

    /// <summary>
    /// The package and its tasks are stored in one step; the tasks take operation numbers 1..n in
    /// draft order.
    /// </summary>
    public WorkPackage CreateWorkPackageWithTasks(WorkPackageDraft draft)
    {
        var workPackage = new WorkPackage
        {
            WorkPackageId = NextId("wp-", CurrentWorkspace.WorkPackages.Select(item => item.WorkPackageId)),
            Name = draft.Name,
            Color = draft.Color,
            ReleaseDate = draft.ReleaseDate,
            ReadyAfter = draft.ReadyAfter,
            DueDate = draft.DueDate,
            Priority = draft.Priority,
            Notes = draft.Notes,
            ExternalSourceSystem = draft.ExternalSourceSystem,
            ExternalRecordId = draft.ExternalRecordId,
            ExternalDisplayCode = draft.ExternalDisplayCode
        };

        // The package and all its tasks are added inside one Change, so a single Undo removes them
        // together.
        Change("Create work package", $"Created work package \"{workPackage.Name}\" with {draft.Tasks.Count} task(s).", () =>
        {
            CurrentWorkspace.WorkPackages.Add(workPackage);
            // Each task ID is computed inside the loop from a list that already holds the tasks
            // added before it, so the IDs follow one another, e.g. task-005 then task-006.
            for (var index = 0; index < draft.Tasks.Count; index++)
            {
                // Each task copies the package name and colour at creation; SaveWorkPackage does
                // not update them later.
                CurrentWorkspace.Tasks.Add(new ScheduledTask
                {
                    TaskId = NextId("task-", CurrentWorkspace.Tasks.Select(item => item.TaskId)),
                    WorkPackageId = workPackage.WorkPackageId,
                    WorkPackageDisplayName = workPackage.Name,
                    OperationNumber = index + 1,
                    Name = draft.Tasks[index].Name,
                    DurationMinutes = draft.Tasks[index].DurationMinutes,
                    Color = workPackage.Color
                });
            }
        }, workPackageId: workPackage.WorkPackageId);
        return workPackage.Clone();
    }

    /// <summary>
    /// An unknown ID adds the package. A package that serializes the same as the stored one leaves
    /// the list as it is, but an undo step and a history entry are still recorded.
    /// </summary>
    public void SaveWorkPackage(WorkPackage workPackage) =>
        Change("Edit work package", $"Saved work package \"{workPackage.Name}\".", () => Upsert(CurrentWorkspace.WorkPackages, workPackage.Clone(), (left, right) => IsSameId(left.WorkPackageId, right.WorkPackageId)), workPackageId: workPackage.WorkPackageId);

    public Resource AddResource()
    {
        var resource = new Resource { ResourceId = NextId("res-", CurrentWorkspace.Resources.Select(item => item.ResourceId)), Name = "New Resource" };
        Change("Add resource", $"Added resource \"{resource.Name}\".", () => CurrentWorkspace.Resources.Add(resource), resourceId: resource.ResourceId);
        return resource.Clone();
    }

    /// <summary>
    /// A NewTeamName makes a team only when no TeamId is chosen; with neither the resource stays
    /// ungrouped.
    /// </summary>
    public Resource CreateResource(ResourceDraft draft)
    {
        // A team is made only when TeamId is blank and NewTeamName is not blank; its name is
        // trimmed.
        var team = string.IsNullOrWhiteSpace(draft.TeamId) && !string.IsNullOrWhiteSpace(draft.NewTeamName)
            ? new Team { TeamId = NextId("team-", CurrentWorkspace.Teams.Select(item => item.TeamId)), Name = draft.NewTeamName.Trim() }
            : null;
        var resource = new Resource
        {
            ResourceId = NextId("res-", CurrentWorkspace.Resources.Select(item => item.ResourceId)),
            Name = draft.Name,
            TeamId = team?.TeamId ?? (string.IsNullOrWhiteSpace(draft.TeamId) ? null : draft.TeamId),
            CapabilityTagsText = draft.CapabilityTagsText,
            WorkdayStartHour = draft.WorkdayStartHour,
            WorkdayEndHour = draft.WorkdayEndHour,
            WeeklySchedule = Resource.CreateDefaultWeeklySchedule(draft.WorkdayStartHour, draft.WorkdayEndHour),
            Color = draft.Color,
            IsActive = draft.IsActive,
            Notes = draft.Notes
        };

        // The team is added before the resource inside one Change, so one Undo removes both.
        Change("Create resource", $"Created resource \"{resource.Name}\"{(team is null ? string.Empty : $" in new team \"{team.Name}\"")}.", () =>
        {
            if (team is not null)
            {
                CurrentWorkspace.Teams.Add(team);
            }

            CurrentWorkspace.Resources.Add(resource);
        }, resourceId: resource.ResourceId);
        return resource.Clone();
    }

    /// <summary>
    /// Weekly days still on the stored workday hours take the saved ones; days with hours of their
    /// own keep them.
    /// </summary>
    public void SaveResource(Resource resource) =>
        Change("Edit resource", $"Saved resource \"{resource.Name}\".", () => Upsert(CurrentWorkspace.Resources, resource.Clone(), (left, right) => IsSameId(left.ResourceId, right.ResourceId), (stored, saved) =>
            saved.WeeklySchedule.ForEach(day => (day.StartHour, day.EndHour) = (
                day.StartHour == stored.WorkdayStartHour ? saved.WorkdayStartHour : day.StartHour,
                day.EndHour == stored.WorkdayEndHour ? saved.WorkdayEndHour : day.EndHour))), resourceId: resource.ResourceId);

    public void ArchiveResource(string resourceId)
    {
        // First throws if no resource matches, and it runs before Change, so nothing is recorded
        // then.
        var resource = CurrentWorkspace.Resources.First(item => IsSameId(item.ResourceId, resourceId));
        // Archiving only clears IsActive; the resource stays in the list.
        Change("Archive resource", $"Archived resource \"{resource.Name}\".", () => resource.IsActive = false, resourceId: resource.ResourceId);
    }

    public Team AddTeam()
    {
        var team = new Team { TeamId = NextId("team-", CurrentWorkspace.Teams.Select(item => item.TeamId)), Name = "New Team" };
        // The history entry for a team carries no task, resource or package ID.
        Change("Add team", $"Added team \"{team.Name}\".", () => CurrentWorkspace.Teams.Add(team));
        return team.Clone();
    }

    public void SaveTeam(Team team) =>
        Change("Edit team", $"Saved team \"{team.Name}\".", () => Upsert(CurrentWorkspace.Teams, team.Clone(), (left, right) => IsSameId(left.TeamId, right.TeamId)));

    /// <summary>
    /// The new task comes last in its package (or among the standalone tasks) and is returned as a
    /// clone for the caller to edit and pass to SaveTask.
    /// </summary>
    public ScheduledTask AddTask(string? workPackageId = null)
    {
        // The operation number is one more than the highest in the same package. With operations
        // 1, 2 and 5 the new task gets 6, and with none DefaultIfEmpty gives 0, so it gets 1. A
        // null package ID matches the other standalone tasks, because IsSameId treats two nulls as
        // equal.
        var task = new ScheduledTask
        {
            TaskId = NextId("task-", CurrentWorkspace.Tasks.Select(item => item.TaskId)),
            Name = "New Task",
            WorkPackageId = workPackageId,
            OperationNumber = CurrentWorkspace.Tasks.Where(item => IsSameId(item.WorkPackageId, workPackageId)).Select(item => item.OperationNumber).DefaultIfEmpty().Max() + 1
        };
        Change("Add task", $"Added task \"{task.Name}\".", () => CurrentWorkspace.Tasks.Add(task), taskId: task.TaskId, workPackageId: workPackageId);
        return task.Clone();
    }

    public void SaveTask(ScheduledTask task)
    {
        // The caller's object is never stored, so edits the caller makes after saving bypass
        // neither undo nor history.
        var stored = task.Clone();
        // A scheduled task keeps its start, so a changed duration moves its end.
        if (stored.ScheduledStart is { } start && stored.ScheduledEnd.HasValue)
        {
            // Only a task with both a start and an end is touched: start 08:00 with 90 minutes
            // gives an end of 09:30. Unscheduled tasks keep their empty end.
            stored.ScheduledEnd = start.AddMinutes(stored.DurationMinutes);
        }

        // Matched by TaskId; an ID not yet present adds the task.
        Change("Edit task", $"Saved task \"{stored.Name}\".", () => Upsert(CurrentWorkspace.Tasks, stored, (left, right) => IsSameId(left.TaskId, right.TaskId)), taskId: stored.TaskId, workPackageId: stored.WorkPackageId);
    }

    /// <summary>
    /// Also drops the task from predecessor lists and batch runs, and closes the gap in its
    /// package's operation numbers.
    /// </summary>
    public void DeleteTask(string taskId)
    {
        var task = RequireTask(taskId);
        Change("Delete task", $"Deleted task \"{task.Name}\".", () =>
        {
            // All removal and renumbering happen inside one Change, so a single Undo restores the
            // task and every reference to it.
            CurrentWorkspace.Tasks.Remove(task);
            foreach (var other in CurrentWorkspace.Tasks)
            {
                // The deleted ID is removed from the predecessor lists of all remaining tasks.
                other.PredecessorTaskIds.RemoveAll(id => IsSameId(id, task.TaskId));
                // Renumbering applies only to packaged tasks. Deleting operation 2 of 1 to 4 turns
                // 3 and 4 into 2 and 3; standalone tasks are not renumbered.
                if (task.WorkPackageId is not null && IsSameId(other.WorkPackageId, task.WorkPackageId) && other.OperationNumber > task.OperationNumber)
                {
                    other.OperationNumber--;
                }
            }

            foreach (var batchRun in CurrentWorkspace.BatchRuns)
            {
                // Batch operations for the task are removed; a batch run left with no operations
                // stays in the list.
                batchRun.Operations.RemoveAll(operation => IsSameId(operation.TaskId, task.TaskId));
            }
        }, taskId: task.TaskId, workPackageId: task.WorkPackageId);
    }

    /// <summary>
    /// Swaps operation numbers with the neighbour in package order (-1 up, +1 down); without a
    /// neighbour nothing changes.
    /// </summary>
    public void MoveWorkPackageTask(string taskId, int direction)
    {
        var task = RequireTask(taskId);
        // Sequence breaks ties between equal operation numbers. For a standalone task the list is
        // empty, so IndexOf gives -1 and both directions fall outside the range and return.
        var packageTasks = CurrentWorkspace.Tasks
            .Where(item => item.WorkPackageId is not null && IsSameId(item.WorkPackageId, task.WorkPackageId))
            .OrderBy(item => item.OperationNumber)
            .ThenBy(item => item.Sequence)
            .ToList();
        // The direction is added to the index as it stands, so a value of 2 would swap with the
        // task two places away.
        var neighbourIndex = packageTasks.IndexOf(task) + direction;
        if (neighbourIndex < 0 || neighbourIndex >= packageTasks.Count)
        {
            return;
        }

        var neighbour = packageTasks[neighbourIndex];
        // Only the two numbers are exchanged; the tasks keep their place in the list.
        Change("Move operation", $"Moved \"{task.Name}\" {(direction < 0 ? "up" : "down")}.", () =>
        {
            (task.OperationNumber, neighbour.OperationNumber) = (neighbour.OperationNumber, task.OperationNumber);
        }, taskId: task.TaskId, workPackageId: task.WorkPackageId);
    }

    /// <summary>
    /// Applies the rows to a copy in the import order, so later kinds see items added earlier in
    /// the same import, and the live workspace stays untouched.
    /// </summary>
    public ImportPreviewResult BuildImportPreview(SequenceWorkbookImportData data, string sourceLabel)
    {
        // All preview rows are applied to this clone, never to CurrentWorkspace.
        var workspace = CurrentWorkspace.Clone();
        var sections = new List<ImportPreviewSection>();
        // Resources go first so that calendar rows for resources in the same import are not
        // reported as unknown. Work packages come before tasks for the same reason. Teams are not
        // imported, so only teams already present count as known.
        PreviewRows(sections, "Resources", workspace, data.Resources, ApplyResourceRow, row =>
            row.TeamId is null || workspace.Teams.Any(team => IsSameId(team.TeamId, row.TeamId)) ? null : $"Resource '{row.ResourceId}' names unknown team '{row.TeamId}'.");
        PreviewRows(sections, "Resource calendars", workspace, data.ResourceCalendars, ApplyCalendarRow, row => UnknownResourceWarning(workspace, row.ResourceId));
        PreviewRows(sections, "Calendar exceptions", workspace, data.ResourceCalendarExceptions, ApplyCalendarExceptionRow, row => UnknownResourceWarning(workspace, row.ResourceId));
        PreviewRows(sections, "Work packages", workspace, data.WorkPackages, ApplyWorkPackageRow, _ => null);
        PreviewRows(sections, "Tasks", workspace, data.Tasks, ApplyTaskRow, row =>
        {
            // Collects every unknown reference of the row; the null entries for known references
            // are dropped by OfType<string>.
            var unknown = new[]
                {
                    row.WorkPackageId is null || workspace.WorkPackages.Any(item => IsSameId(item.WorkPackageId, row.WorkPackageId)) ? null : $"work package '{row.WorkPackageId}'",
                    row.AssignedResourceId is null || workspace.Resources.Any(item => IsSameId(item.ResourceId, row.AssignedResourceId)) ? null : $"resource '{row.AssignedResourceId}'"
                }
                .Concat(row.PredecessorTaskIds.Where(id => !workspace.Tasks.Any(item => IsSameId(item.TaskId, id))).Select(id => $"task '{id}'"))
                .OfType<string>()
                .ToList();
            // Example: "Task 't1' names unknown work package 'wp-9', task 't0'."
            return unknown.Count == 0 ? null : $"Task '{row.TaskId}' names unknown {string.Join(", ", unknown)}.";
        });
        // Checked after the tasks section has been applied, so progress for tasks added in the
        // same import counts as known.
        PreviewRows(sections, "Task progress", workspace, data.TaskProgress, ApplyProgressRow, row =>
            workspace.Tasks.Any(task => IsSameId(task.TaskId, row.TaskId)) ? null : $"Progress row names unknown task '{row.TaskId}' and is skipped.");
        return new ImportPreviewResult { SourceLabel = sourceLabel, Sections = sections };
    }

    /// <summary>
    /// Each Import* call is its own Change and undo step. The count includes Unchanged rows but not
    /// Skipped ones, while the history summary states the full number of rows.
    /// </summary>
    public int ImportResources(IEnumerable<Resource> resources) => ImportRows("resource", resources, ApplyResourceRow);

    public int ImportResourceCalendars(IEnumerable<ResourceCalendarImportRow> rows) => ImportRows("calendar", rows, ApplyCalendarRow);

    public int ImportResourceCalendarExceptions(IEnumerable<ResourceCalendarExceptionImportRow> rows) => ImportRows("calendar exception", rows, ApplyCalendarExceptionRow);

    public int ImportWorkPackages(IEnumerable<WorkPackage> workPackages) => ImportRows("work package", workPackages, ApplyWorkPackageRow);

    public int ImportTasks(IEnumerable<ScheduledTask> tasks) => ImportRows("task", tasks, ApplyTaskRow);

    public int ImportTaskProgress(IEnumerable<TaskProgressImportRow> rows) => ImportRows("progress", rows, ApplyProgressRow);

    private void Restore(Stack<ScheduleWorkspace> from, Stack<ScheduleWorkspace> to)
    {
        if (from.Count == 0)
        {
            return;
        }

        // The live state is cloned onto the opposite stack first, so the step can be reversed
        // again.
        to.Push(CurrentWorkspace.Clone());
        // The board window stays where the user is looking; only the schedule data goes back.
        var viewState = CurrentWorkspace.ViewState;
        // The popped workspace is already a clone made by Change or by an earlier Restore, so it
        // becomes live directly.
        CurrentWorkspace = from.Pop();
        CurrentWorkspace.ViewState = viewState;
        // The restored state is written to the file, when there is one, before listeners are told.
        Persist();
        RaiseWorkspaceChanged();
    }

    /// <summary>
    /// Runs one change as one undo step: snapshot, mutate, history entry, then save and event
    /// unless deferred.
    /// </summary>
    private T Change<T>(string action, string summary, Func<T> mutate, bool deferPersistence = false, bool deferRefresh = false, string? taskId = null, string? resourceId = null, string? workPackageId = null)
    {
        // The snapshot is taken before the edit. If mutate throws, the exception propagates before
        // the push and the history entry.
        var before = CurrentWorkspace.Clone();
        var result = mutate();
        _undoStack.Push(before);
        // Any new change invalidates the redo path.
        _redoStack.Clear();
        // The entry is added after the snapshot, so the pushed copy lacks it and Undo also removes
        // the entry.
        CurrentWorkspace.ChangeHistory.Add(new ChangeHistoryEntry
        {
            ChangeId = Guid.NewGuid().ToString("N"),
            Action = action,
            Summary = summary,
            TaskId = taskId,
            ResourceId = resourceId,
            WorkPackageId = workPackageId
        });

        // A deferred change is still on the undo stack and in the history; only the file write is
        // held back.
        if (!deferPersistence)
        {
            Persist();
        }

        if (!deferRefresh)
        {
            RaiseWorkspaceChanged();
        }

        return result;
    }

    /// <summary>
    /// Wraps an Action as a Func whose result is discarded.
    /// </summary>
    private void Change(string action, string summary, Action mutate, bool deferPersistence = false, bool deferRefresh = false, string? taskId = null, string? resourceId = null, string? workPackageId = null) =>
        Change(action, summary, () => { mutate(); return true; }, deferPersistence, deferRefresh, taskId, resourceId, workPackageId);

    private void Persist()
    {
        // Without a path the change stays in memory only.
        if (!string.IsNullOrWhiteSpace(CurrentWorkspacePath))
        {
            SaveWorkspaceSnapshot(CurrentWorkspacePath, CurrentWorkspace);
        }
    }

    /// <summary>
    /// Both stacks are cleared, so Undo can never bring back the data of a previously loaded
    /// workspace.
    /// </summary>
    private void ReplaceWorkspace(ScheduleWorkspace workspace, string? path)
    {
        CurrentWorkspace = workspace;
        CurrentWorkspacePath = path;
        _undoStack.Clear();
        _redoStack.Clear();
        RaiseWorkspaceChanged();
    }

    private void RaiseWorkspaceChanged() => WorkspaceChanged?.Invoke(this, EventArgs.Empty);

    private static ScheduleWorkspace CreateBlankWorkspace()
    {
        // A blank workspace shows a daily timeline from today's local midnight to seven days
        // later.
        var today = new DateTimeOffset(DateTime.Today);
        return new ScheduleWorkspace
        {
            ViewState = new ScheduleViewState
            {
                ZoomLevel = TimelineZoomLevel.Daily,
                VisibleStart = today,
                VisibleEnd = today.AddDays(7)
            }
        };
    }

    /// <summary>
    /// The comparison ignores case, so TASK-001 matches task-001, and two nulls count as the same.
    /// </summary>
    private static bool IsSameId(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The prefix followed by one more than the highest number in use with it, e.g. task-004.
    /// </summary>
    private static string NextId(string prefix, IEnumerable<string> ids) =>
        $"{prefix}{ids.Select(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(id[prefix.Length..], out var number) ? number : 0).DefaultIfEmpty().Max() + 1:000}";

    /// <summary>
    /// Adds the item, or replaces the matching one unless both serialize alike; keep copies what
    /// the incoming item does not carry from the stored one first.
    /// </summary>
    private static ImportPreviewChangeKind Upsert<T>(List<T> items, T item, Func<T, T, bool> matches, Action<T, T>? keep = null)
    {
        // Only the first match is considered.
        var index = items.FindIndex(existing => matches(existing, item));
        if (index < 0)
        {
            items.Add(item);
            return ImportPreviewChangeKind.Added;
        }

        // Keep runs on the incoming item before the comparison, so fields carried over from the
        // stored item never count as a change.
        keep?.Invoke(items[index], item);
        // Equality is decided by comparing the System.Text.Json output of both items.
        if (JsonSerializer.Serialize(items[index]) == JsonSerializer.Serialize(item))
        {
            return ImportPreviewChangeKind.Unchanged;
        }

        // The stored instance is replaced by the incoming one rather than updated in place.
        items[index] = item;
        return ImportPreviewChangeKind.Updated;
    }

    private int ImportRows<T>(string kind, IEnumerable<T> rows, Func<ScheduleWorkspace, T, ImportPreviewChangeKind> apply)
    {
        // The rows are materialized so they are enumerated once, both for the count in the summary
        // and for applying them.
        var list = rows.ToList();
        // Count runs apply on every row as a side effect and counts those not Skipped.
        return Change("Import", $"Imported {list.Count} {kind} row(s).", () => list.Count(row => apply(CurrentWorkspace, row) != ImportPreviewChangeKind.Skipped));
    }

    /// <summary>
    /// Warnings are read after the whole kind is applied, so rows may refer to each other.
    /// </summary>
    private static void PreviewRows<T>(List<ImportPreviewSection> sections, string title, ScheduleWorkspace workspace, IReadOnlyList<T> rows, Func<ScheduleWorkspace, T, ImportPreviewChangeKind> apply, Func<T, string?> warning)
    {
        if (rows.Count == 0)
        {
            return;
        }

        // ToList forces every row to be applied before any warning is read.
        var kinds = rows.Select(row => apply(workspace, row)).ToList();
        var section = new ImportPreviewSection { Title = title };
        for (var index = 0; index < rows.Count; index++)
        {
            section.Add(kinds[index], warning(rows[index]));
        }

        sections.Add(section);
    }

    /// <summary>
    /// The message says the row is skipped, matching the Skipped result of the apply functions.
    /// </summary>
    private static string? UnknownResourceWarning(ScheduleWorkspace workspace, string resourceId) =>
        workspace.Resources.Any(resource => IsSameId(resource.ResourceId, resourceId)) ? null : $"Calendar row names unknown resource '{resourceId}' and is skipped.";

    /// <summary>
    /// Resource rows carry no calendar, so an update keeps the stored hours, week and exceptions.
    /// </summary>
    private static ImportPreviewChangeKind ApplyResourceRow(ScheduleWorkspace workspace, Resource row) =>
        Upsert(workspace.Resources, row.Clone(), (left, right) => IsSameId(left.ResourceId, right.ResourceId), (existing, imported) =>
        {
            // The imported resource takes over the stored hours, weekly schedule and date
            // exceptions unchanged.
            imported.WorkdayStartHour = existing.WorkdayStartHour;
            imported.WorkdayEndHour = existing.WorkdayEndHour;
            imported.WeeklySchedule = existing.WeeklySchedule;
            imported.DateExceptions = existing.DateExceptions;
        });

    private static ImportPreviewChangeKind ApplyCalendarRow(ScheduleWorkspace workspace, ResourceCalendarImportRow row)
    {
        // A row for an unknown resource is reported as Skipped and changes nothing.
        var resource = workspace.Resources.FirstOrDefault(item => IsSameId(item.ResourceId, row.ResourceId));
        // Days are matched by DayOfWeek, so the schedule keeps one entry per day and a second row
        // for the same day replaces the first.
        return resource is null
            ? ImportPreviewChangeKind.Skipped
            : Upsert(resource.WeeklySchedule, new ResourceDailySchedule { DayOfWeek = row.DayOfWeek, IsWorkingDay = row.IsWorkingDay, StartHour = row.StartHour, EndHour = row.EndHour }, (left, right) => left.DayOfWeek == right.DayOfWeek);
    }

    private static ImportPreviewChangeKind ApplyCalendarExceptionRow(ScheduleWorkspace workspace, ResourceCalendarExceptionImportRow row)
    {
        var resource = workspace.Resources.FirstOrDefault(item => IsSameId(item.ResourceId, row.ResourceId));
        // Both sides are cut to their Date, so exceptions are matched per calendar day and the
        // time of day in the row is dropped.
        return resource is null
            ? ImportPreviewChangeKind.Skipped
            : Upsert(resource.DateExceptions, new ResourceDateException { Date = row.Date.Date, IsWorkingDay = row.IsWorkingDay, StartHour = row.StartHour, EndHour = row.EndHour }, (left, right) => left.Date.Date == right.Date.Date);
    }

    /// <summary>
    /// Nothing is kept, so the imported row replaces the whole stored package.
    /// </summary>
    private static ImportPreviewChangeKind ApplyWorkPackageRow(ScheduleWorkspace workspace, WorkPackage row) =>
        Upsert(workspace.WorkPackages, row.Clone(), (left, right) => IsSameId(left.WorkPackageId, right.WorkPackageId));

    /// <summary>
    /// Task rows carry no requirements, duration rule or ready-after, so an update keeps the stored
    /// ones.
    /// </summary>
    private static ImportPreviewChangeKind ApplyTaskRow(ScheduleWorkspace workspace, ScheduledTask row) =>
        Upsert(workspace.Tasks, row.Clone(), (left, right) => IsSameId(left.TaskId, right.TaskId), (existing, imported) =>
        {
            // The stored requirements, duration rule and ReadyAfter are copied onto the imported
            // task before comparing.
            imported.OperationRequirements = existing.OperationRequirements;
            imported.DurationRule = existing.DurationRule;
            imported.ReadyAfter = existing.ReadyAfter;
        });

    /// <summary>
    /// Only the values the row gives are written; a row without a time stamps the update now.
    /// </summary>
    private static ImportPreviewChangeKind ApplyProgressRow(ScheduleWorkspace workspace, TaskProgressImportRow row)
    {
        // A clone is edited because editing the stored task in place would make Upsert compare the
        // object with itself and always report Unchanged.
        var task = workspace.Tasks.FirstOrDefault(item => IsSameId(item.TaskId, row.TaskId))?.Clone();
        if (task is null)
        {
            return ImportPreviewChangeKind.Skipped;
        }

        task.Status = row.Status ?? task.Status;
        task.PlannedQuantity = row.PlannedQuantity ?? task.PlannedQuantity;
        task.CompletedQuantity = row.CompletedQuantity ?? task.CompletedQuantity;
        task.CompletedMinutes = row.CompletedMinutes ?? task.CompletedMinutes;
        task.ActualStart = row.ActualStart ?? task.ActualStart;
        task.ActualEnd = row.ActualEnd ?? task.ActualEnd;
        task.ProgressSource = row.ProgressSource ?? task.ProgressSource;
        task.Notes = row.Notes ?? task.Notes;
        // A row without a time stamps the current moment, so in practice such a row reports
        // Updated even when no other value differs.
        task.LastProgressUpdate = row.ProgressUpdatedAt ?? DateTimeOffset.Now;
        return Upsert(workspace.Tasks, task, (left, right) => IsSameId(left.TaskId, right.TaskId));
    }
}
