using BasicScheduling.Domain;

namespace BasicScheduling.Application;

/// <summary>
/// Scheduling, board moves, reschedule previews and board queries. Every automatic placement goes
/// through PlaceTasks, so all of them follow the same placement rules.
/// </summary>
public sealed partial class SchedulingWorkspaceService
{
    private const int SearchHorizonDays = 366;
    private const int BackwardSearchDays = 30;
    private static readonly IReservationChecker SharedItemChecker = new ReservationChecker();

    private sealed record PlacementSlot(Resource Resource, DateTimeOffset DisplayStart, DateTimeOffset RunStart, DateTimeOffset End, ScheduledTask? Previous, ScheduledTask? Next);

    public void ScheduleAll() => ScheduleUnscheduled("Schedule All", OptimizationRuleKind.EarliestStart);

    public void ScheduleAllPrioritizeDueDate() => ScheduleUnscheduled("Prioritize Due Date", OptimizationRuleKind.PrioritizeDueDate);

    public void ScheduleAllMinimizeSetup() => ScheduleUnscheduled("Minimize Setup", OptimizationRuleKind.MinimizeSetup);

    public void ScheduleAllMinimizeSetupLookAhead() => ScheduleUnscheduled("Minimize Setup + Look Ahead", OptimizationRuleKind.MinimizeSetupLookAhead);

    public void RescheduleAll() =>
        Change("Reschedule All", "Re-placed every task that may move.", () => Reschedule(CurrentWorkspace, _ => true, OptimizationRuleKind.EarliestStart));

    public void RescheduleWorkPackage(string workPackageId) =>
        Change("Reschedule Work Package", $"Re-placed the tasks of work package '{workPackageId}'.",
            () => Reschedule(CurrentWorkspace, task => IsSameId(task.WorkPackageId, workPackageId), OptimizationRuleKind.EarliestStart),
            workPackageId: workPackageId);

    /// <summary>
    /// Every scheduled task is unscheduled, kept ones (pinned, in progress, frozen) too.
    /// </summary>
    public void UnscheduleAll() =>
        Change("Unschedule All", "Moved every scheduled task back to Unscheduled.", () =>
            CurrentWorkspace.Tasks.Where(task => task.IsScheduled).ToList().ForEach(SchedulingEngine.UnscheduleTask));

    public void UnscheduleTask(string taskId)
    {
        var task = RequireTask(taskId);
        Change("Unschedule Task", $"Moved '{task.Name}' back to Unscheduled.", () => SchedulingEngine.UnscheduleTask(task),
            taskId: task.TaskId, resourceId: task.AssignedResourceId, workPackageId: task.WorkPackageId);
    }

    /// <summary>
    /// A rescheduled copy of the workspace; the current workspace, undo and history stay untouched.
    /// </summary>
    public ScheduleWorkspace PreviewRescheduleAll(OptimizationRuleKind rule = OptimizationRuleKind.EarliestStart)
    {
        var preview = CurrentWorkspace.Clone();
        Reschedule(preview, _ => true, rule);
        return preview;
    }

    public void ApplySchedulePreview(ScheduleWorkspace preview)
    {
        var plannedTasks = ScheduleSemantics.BuildTasksById(preview.Tasks);
        Change("Apply Schedule Preview", "Applied a reschedule preview.", () =>
        {
            foreach (var task in CurrentWorkspace.Tasks)
            {
                if (plannedTasks.TryGetValue(task.TaskId, out var planned))
                {
                    task.AssignedResourceId = planned.AssignedResourceId;
                    task.ScheduledStart = planned.ScheduledStart;
                    task.ScheduledEnd = planned.ScheduledEnd;
                    task.Status = planned.Status;
                    task.Sequence = planned.Sequence;
                }
            }
        });
    }

    public void MoveTask(string taskId, string resourceId, DateTimeOffset displayStart, bool reorderNeighbors, bool deferPersistence = false, bool deferRefresh = false)
    {
        var task = RequireTask(taskId);
        var resource = RequireMoveTarget([task], resourceId, displayStart);
        Change("Move Task", $"Moved '{task.Name}' to {resource.Name}.", () =>
        {
            PlaceAt(CurrentWorkspace, task, resource, displayStart);
            if (reorderNeighbors)
            {
                SchedulingEngine.ReorderRun(CurrentWorkspace, resource, task.TaskId);
            }
        }, deferPersistence, deferRefresh, task.TaskId, resource.ResourceId, task.WorkPackageId);
    }

    /// <summary>
    /// The dragged task goes to the drop point and the others keep the distance between their
    /// display starts and the dragged task's; a task with no distance (unscheduled) follows the
    /// task placed before it.
    /// </summary>
    public void MoveTaskGroup(IReadOnlyList<string> taskIds, string draggedTaskId, string resourceId, DateTimeOffset draggedDisplayStart, bool deferPersistence = false, bool deferRefresh = false)
    {
        var dragged = RequireTask(draggedTaskId);
        var tasks = taskIds.Select(RequireTask).Append(dragged).Distinct().ToList();
        var draggedStart = dragged.IsScheduled ? GetDisplayStart(CurrentWorkspace, dragged) : (DateTimeOffset?)null;
        var offsets = tasks.ToDictionary(task => task, task => task == dragged
            ? TimeSpan.Zero
            : task.IsScheduled ? GetDisplayStart(CurrentWorkspace, task) - draggedStart : null);
        var resource = RequireMoveTarget(tasks, resourceId, draggedDisplayStart + offsets.Values.Min()!.Value);
        Change("Move Tasks", $"Moved {tasks.Count} tasks with '{dragged.Name}' to {resource.Name}.", () =>
        {
            tasks.ForEach(Lift);
            DateTimeOffset? previousEnd = null;
            foreach (var task in tasks.OrderBy(task => offsets[task] is null).ThenBy(task => offsets[task]))
            {
                PlaceAt(CurrentWorkspace, task, resource, offsets[task] is { } offset ? draggedDisplayStart + offset : previousEnd!.Value);
                previousEnd = task.ScheduledEnd;
            }
        }, deferPersistence, deferRefresh, dragged.TaskId, resource.ResourceId, dragged.WorkPackageId);
    }

    /// <summary>
    /// ForwardFromStart re-places the later operations of the package after the moved one;
    /// BackwardFromFinish places the earlier ones, last first, to finish before the operation after
    /// them. Kept tasks stay; a task without a package moves alone.
    /// </summary>
    public void MoveWorkPackage(string taskId, string resourceId, DateTimeOffset displayStart, ChainMoveMode mode, bool deferPersistence = false, bool deferRefresh = false)
    {
        var task = RequireTask(taskId);
        if (task.WorkPackageId is null)
        {
            MoveTask(taskId, resourceId, displayStart, false, deferPersistence, deferRefresh);
            return;
        }

        var resource = RequireMoveTarget([task], resourceId, displayStart);
        var forward = mode == ChainMoveMode.ForwardFromStart;
        var chain = CurrentWorkspace.Tasks
            .Where(other => IsSameId(other.WorkPackageId, task.WorkPackageId)
                && (forward ? other.OperationNumber > task.OperationNumber : other.OperationNumber < task.OperationNumber)
                && CanMove(CurrentWorkspace, other))
            .OrderBy(other => forward ? other.OperationNumber : -other.OperationNumber)
            .ToList();
        Change("Move Work Package", $"Moved work package '{task.WorkPackageId}' with '{task.Name}' to {resource.Name}.", () =>
        {
            chain.ForEach(Lift);
            PlaceAt(CurrentWorkspace, task, resource, displayStart);
            if (forward)
            {
                PlaceTasks(CurrentWorkspace, chain, OptimizationRuleKind.EarliestStart);
                return;
            }

            var finishBy = task.ScheduledStart!.Value;
            foreach (var earlier in chain)
            {
                var slot = FindLatestSlot(CurrentWorkspace, earlier, finishBy);
                if (slot is null)
                {
                    break;
                }

                SchedulingEngine.ScheduleOnResource(earlier, slot.Resource, slot.DisplayStart, slot.Previous);
                finishBy = slot.RunStart;
            }
        }, deferPersistence, deferRefresh, task.TaskId, resource.ResourceId, task.WorkPackageId);
    }

    /// <summary>
    /// Null for an unknown, scheduled, kept or blocked task, or when no capable resource has room.
    /// </summary>
    public ScheduleSlotSuggestion? GetEarliestSlotSuggestion(string taskId)
    {
        var tasksById = ScheduleSemantics.BuildTasksById(CurrentWorkspace.Tasks);
        if (!tasksById.TryGetValue(taskId, out var task) || task.IsScheduled || !CanMove(CurrentWorkspace, task))
        {
            return null;
        }

        var predecessorIds = ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById);
        var slot = GetBlockingTaskId(predecessorIds, tasksById) is null
            ? FindEarliestSlot(CurrentWorkspace, task, predecessorIds, tasksById, ScheduleSemantics.BuildWorkPackagesById(CurrentWorkspace.WorkPackages))
            : null;
        return slot is null
            ? null
            : new ScheduleSlotSuggestion { ResourceId = slot.Resource.ResourceId, ResourceName = slot.Resource.Name, DisplayStart = slot.DisplayStart, RunStart = slot.RunStart };
    }

    public string? GetPrimaryBlockingTaskId(string taskId)
    {
        var tasksById = ScheduleSemantics.BuildTasksById(CurrentWorkspace.Tasks);
        return tasksById.TryGetValue(taskId, out var task)
            ? GetBlockingTaskId(ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById), tasksById)
            : null;
    }

    public IReadOnlyList<ScheduleBarModel> BuildBars()
    {
        var workPackagesById = ScheduleSemantics.BuildWorkPackagesById(CurrentWorkspace.WorkPackages);
        return CurrentWorkspace.Tasks
            .Where(task => task.IsScheduled)
            .Select(task => new ScheduleBarModel
            {
                TaskId = task.TaskId,
                ResourceId = task.AssignedResourceId ?? string.Empty,
                Start = GetDisplayStart(CurrentWorkspace, task),
                RunStart = task.ScheduledStart!.Value,
                End = task.ScheduledEnd!.Value,
                Label = task.Name,
                Color = task.Color,
                IsLate = ScheduleSemantics.IsLate(task, workPackagesById)
            })
            .ToList();
    }

    public IReadOnlyList<ValidationMessage> BuildTaskMessages(string taskId) =>
        Validation.Messages.Where(message => message.Message.Contains($"'{taskId}'", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The messages naming the package and those naming one of its tasks.
    /// </summary>
    public IReadOnlyList<ValidationMessage> BuildWorkPackageMessages(string workPackageId)
    {
        var references = CurrentWorkspace.Tasks
            .Where(task => IsSameId(task.WorkPackageId, workPackageId))
            .Select(task => $"'{task.TaskId}'")
            .Prepend($"WorkPackage '{workPackageId}'")
            .ToList();
        return Validation.Messages
            .Where(message => references.Any(reference => message.Message.Contains(reference, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    public IReadOnlyList<WorkPackageKpiLine> BuildWorkPackageKpiLines(string workPackageId)
    {
        var workPackagesById = ScheduleSemantics.BuildWorkPackagesById(CurrentWorkspace.WorkPackages);
        var tasks = CurrentWorkspace.Tasks
            .Where(task => IsSameId(task.WorkPackageId, workPackageId))
            .ToList();
        var dueDate = workPackagesById.TryGetValue(workPackageId, out var workPackage) ? workPackage.DueDate : null;
        return
        [
            new("Operations", tasks.Count.ToString()),
            new("Scheduled", $"{tasks.Count(task => task.IsScheduled)} of {tasks.Count}"),
            new("Late", tasks.Count(task => ScheduleSemantics.IsLate(task, workPackagesById)).ToString()),
            new("Progress", (tasks.Count == 0 ? 0 : tasks.Average(task => task.ProgressPercent)).ToString("P0")),
            new("Planned Finish", tasks.Max(task => task.ScheduledEnd)?.ToString("MM/dd HH:mm") ?? "Not scheduled"),
            new("Due", dueDate?.ToString("MM/dd HH:mm") ?? "None")
        ];
    }

    private void ScheduleUnscheduled(string action, OptimizationRuleKind rule) =>
        Change(action, $"Placed the unscheduled tasks ({rule}).", () => Reschedule(CurrentWorkspace, task => !task.IsScheduled, rule));

    private ScheduledTask RequireTask(string taskId) =>
        CurrentWorkspace.Tasks.FirstOrDefault(task => IsSameId(task.TaskId, taskId))
        ?? throw new InvalidOperationException($"Task '{taskId}' does not exist.");

    /// <summary>
    /// A move must land on an existing, active resource with every capability the tasks require,
    /// and not start inside the frozen zone.
    /// </summary>
    private Resource RequireMoveTarget(IEnumerable<ScheduledTask> tasks, string resourceId, DateTimeOffset displayStart)
    {
        var resource = CurrentWorkspace.Resources.FirstOrDefault(candidate => IsSameId(candidate.ResourceId, resourceId))
            ?? throw new InvalidOperationException($"Resource '{resourceId}' does not exist.");
        if (!resource.IsActive)
        {
            throw new InvalidOperationException($"Resource '{resource.Name}' is inactive.");
        }

        foreach (var task in tasks)
        {
            var missing = GetMissingCapability(resource, task);
            if (missing is not null)
            {
                throw new InvalidOperationException($"Resource '{resource.Name}' lacks capability '{missing}' required by task '{task.Name}'.");
            }
        }

        var frozenUntil = CurrentWorkspace.ViewState.FrozenUntil;
        if (SchedulingEngine.AlignToWorkingTime(resource, displayStart) < frozenUntil)
        {
            throw new InvalidOperationException($"The start {displayStart:MM/dd HH:mm} is inside the frozen zone, which ends at {frozenUntil:MM/dd HH:mm}.");
        }

        return resource;
    }

    /// <summary>
    /// Complete tasks are never placed; pinned and in-progress tasks and tasks starting inside the
    /// frozen zone keep their places.
    /// </summary>
    private static bool CanMove(ScheduleWorkspace workspace, ScheduledTask task) =>
        task.Status != ScheduledTaskStatus.Complete
        && !(task.IsScheduled && (task.IsPinned || task.Status == ScheduledTaskStatus.InProgress || task.ScheduledStart < workspace.ViewState.FrozenUntil));

    /// <summary>
    /// Unschedules a task that is about to be placed again; any status but Scheduled is kept, so
    /// ScheduleOnResource leaves InProgress and OnHold as they were.
    /// </summary>
    private static void Lift(ScheduledTask task)
    {
        var status = task.Status;
        SchedulingEngine.UnscheduleTask(task);
        task.Status = status == ScheduledTaskStatus.Scheduled ? ScheduledTaskStatus.Unscheduled : status;
    }

    private static void Reschedule(ScheduleWorkspace workspace, Func<ScheduledTask, bool> select, OptimizationRuleKind rule)
    {
        var tasks = workspace.Tasks.Where(task => select(task) && CanMove(workspace, task)).ToList();
        tasks.Where(task => task.IsScheduled).ToList().ForEach(Lift);
        PlaceTasks(workspace, tasks, rule);
    }

    /// <summary>
    /// The shared placement routine. Each round takes the tasks whose predecessors are placed, finds
    /// each one's earliest slot, and places the one the rule puts first; ties go to the earlier run
    /// start, then the higher priority, then workspace order. A task without a slot stays
    /// unscheduled, and so do the tasks waiting for it.
    /// </summary>
    private static void PlaceTasks(ScheduleWorkspace workspace, IEnumerable<ScheduledTask> tasks, OptimizationRuleKind rule)
    {
        var pending = tasks.ToList();
        var tasksById = ScheduleSemantics.BuildTasksById(workspace.Tasks);
        var workPackagesById = ScheduleSemantics.BuildWorkPackagesById(workspace.WorkPackages);
        var predecessorIds = pending.ToDictionary(task => task, task => ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById));
        // A slot stays valid until something is placed on its resource, or anywhere when both
        // tasks need shared items.
        var slots = new Dictionary<ScheduledTask, PlacementSlot?>();
        while (true)
        {
            var ready = pending.Where(task => GetBlockingTaskId(predecessorIds[task], tasksById) is null).ToList();
            foreach (var task in ready.Where(task => !slots.ContainsKey(task)))
            {
                slots[task] = FindEarliestSlot(workspace, task, predecessorIds[task], tasksById, workPackagesById);
            }

            pending.RemoveAll(task => slots.TryGetValue(task, out var slot) && slot is null);
            var choice = ready
                .Where(task => slots[task] is not null)
                .OrderBy(task => GetRuleCost(rule, task, slots[task]!, pending, workPackagesById))
                .ThenBy(task => slots[task]!.RunStart)
                .ThenByDescending(task => task.Priority)
                .FirstOrDefault();
            if (choice is null)
            {
                return;
            }

            var chosen = slots[choice]!;
            SchedulingEngine.ScheduleOnResource(choice, chosen.Resource, chosen.DisplayStart, chosen.Previous);
            pending.Remove(choice);
            foreach (var stale in slots.Where(entry => entry.Value?.Resource == chosen.Resource || (GetSharedItemNeeds(choice).Any() && GetSharedItemNeeds(entry.Key).Any())).Select(entry => entry.Key).ToList())
            {
                slots.Remove(stale);
            }
        }
    }

    /// <summary>
    /// Lower goes first. The look-ahead counts the changeover after the task too: against the task
    /// already following the slot, else against a waiting task with the same setup code if any.
    /// </summary>
    private static long GetRuleCost(OptimizationRuleKind rule, ScheduledTask task, PlacementSlot slot, IReadOnlyList<ScheduledTask> pending, IReadOnlyDictionary<string, WorkPackage> workPackagesById) =>
        rule switch
        {
            OptimizationRuleKind.PrioritizeDueDate => (ScheduleSemantics.GetEffectiveDueDate(task, workPackagesById) ?? DateTimeOffset.MaxValue).UtcTicks,
            OptimizationRuleKind.MinimizeSetup => SchedulingEngine.GetSetupMinutes(slot.Previous, task),
            OptimizationRuleKind.MinimizeSetupLookAhead => SchedulingEngine.GetInsertionSetupTransitions(
                slot.Previous,
                task,
                slot.Next ?? pending.Where(other => other != task).MinBy(other => SchedulingEngine.GetSetupMinutes(task, other))),
            _ => 0
        };

    /// <summary>
    /// The first effective predecessor that is unknown, or neither scheduled nor complete.
    /// </summary>
    private static string? GetBlockingTaskId(IReadOnlyList<string> predecessorIds, IReadOnlyDictionary<string, ScheduledTask> tasksById) =>
        predecessorIds.FirstOrDefault(predecessorId =>
            !tasksById.TryGetValue(predecessorId, out var predecessor)
            || (!predecessor.IsScheduled && predecessor.Status != ScheduledTaskStatus.Complete));

    /// <summary>
    /// The earliest run start over the capable active resources, preferred resources first so they
    /// win ties. The task starts no earlier than the visible window, the frozen zone, its ready-after
    /// and release dates and the end of every scheduled predecessor.
    /// </summary>
    private static PlacementSlot? FindEarliestSlot(
        ScheduleWorkspace workspace,
        ScheduledTask task,
        IReadOnlyList<string> predecessorIds,
        IReadOnlyDictionary<string, ScheduledTask> tasksById,
        IReadOnlyDictionary<string, WorkPackage> workPackagesById)
    {
        var earliest = GetEarliestStart(workspace, task, predecessorIds, tasksById, workPackagesById);
        return GetCapableResources(workspace, task)
            .Select(resource => FindSlot(workspace, task, resource, earliest, earliest.AddDays(SearchHorizonDays)))
            .OfType<PlacementSlot>()
            .MinBy(slot => slot.RunStart);
    }

    private static DateTimeOffset GetEarliestStart(
        ScheduleWorkspace workspace,
        ScheduledTask task,
        IReadOnlyList<string> predecessorIds,
        IReadOnlyDictionary<string, ScheduledTask> tasksById,
        IReadOnlyDictionary<string, WorkPackage> workPackagesById) =>
        predecessorIds
            .Select(predecessorId => tasksById.TryGetValue(predecessorId, out var predecessor) ? predecessor.ScheduledEnd : null)
            .Append(workspace.ViewState.VisibleStart)
            .Append(workspace.ViewState.FrozenUntil)
            .Append(ScheduleSemantics.GetReadyAfter(task, workPackagesById))
            .Append(ScheduleSemantics.GetReleaseDate(task, workPackagesById))
            .Max()!.Value;

    /// <summary>
    /// Steps back from finishBy a quarter hour at a time, not before the task's earliest start,
    /// until a capable resource has a slot that ends in time.
    /// </summary>
    private static PlacementSlot? FindLatestSlot(ScheduleWorkspace workspace, ScheduledTask task, DateTimeOffset finishBy)
    {
        var tasksById = ScheduleSemantics.BuildTasksById(workspace.Tasks);
        var earliestStart = GetEarliestStart(workspace, task, ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById), tasksById, ScheduleSemantics.BuildWorkPackagesById(workspace.WorkPackages));
        var floor = new[] { finishBy.AddDays(-BackwardSearchDays), earliestStart }.Max();
        for (var earliest = finishBy.AddMinutes(-task.DurationMinutes); earliest >= floor; earliest = earliest.AddMinutes(-15))
        {
            var slot = GetCapableResources(workspace, task)
                .Select(resource => FindSlot(workspace, task, resource, earliest, finishBy))
                .OfType<PlacementSlot>()
                .Where(candidate => candidate.End <= finishBy)
                .MaxBy(candidate => candidate.End);
            if (slot is not null)
            {
                return slot;
            }
        }

        return null;
    }

    private static IEnumerable<Resource> GetCapableResources(ScheduleWorkspace workspace, ScheduledTask task) =>
        workspace.Resources
            .Where(resource => resource.IsActive && GetMissingCapability(resource, task) is null)
            .OrderBy(resource => task.PreferredResourceIds.Contains(resource.ResourceId, StringComparer.OrdinalIgnoreCase) ? 0 : 1);

    private static string? GetMissingCapability(Resource resource, ScheduledTask task) =>
        task.RequiredCapabilityTags.FirstOrDefault(tag => !resource.CapabilityTags.Contains(tag, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The earliest slot on one resource from a given time: in working time, inside one day, with
    /// the setup after the task before it, ending before the task after it needs its own setup,
    /// and with room on every shared item the task needs while it runs.
    /// </summary>
    private static PlacementSlot? FindSlot(ScheduleWorkspace workspace, ScheduledTask task, Resource resource, DateTimeOffset earliest, DateTimeOffset until)
    {
        var run = GetResourceRun(workspace, task, resource.ResourceId);
        var candidate = SchedulingEngine.AlignToWorkingTime(resource, earliest);
        // The candidate only moves forward, so the tasks started by it are counted once.
        var startedCount = 0;
        DateTimeOffset? busyUntil = null;
        while (candidate <= until)
        {
            for (; startedCount < run.Count && run[startedCount].ScheduledStart <= candidate; startedCount++)
            {
                if (busyUntil is null || run[startedCount].ScheduledEnd > busyUntil)
                {
                    busyUntil = run[startedCount].ScheduledEnd;
                }
            }

            var previous = startedCount == 0 ? null : run[startedCount - 1];
            var next = startedCount < run.Count ? run[startedCount] : null;
            var setupMinutes = SchedulingEngine.GetSetupMinutes(previous, task);
            var end = candidate.AddMinutes(setupMinutes + task.DurationMinutes);
            DateTimeOffset later;
            // The calendar is asked only once the resource is free at the candidate.
            if (busyUntil > candidate)
            {
                later = busyUntil.Value;
            }
            else if (next is not null && end > next.ScheduledStart!.Value.AddMinutes(-SchedulingEngine.GetSetupMinutes(task, next)))
            {
                later = next.ScheduledEnd!.Value;
            }
            else if (SchedulingEngine.AlignToWorkingTime(resource, candidate) is var aligned && aligned != candidate)
            {
                later = aligned;
            }
            else if (!SchedulingEngine.CanResourceFit(resource, candidate, setupMinutes + task.DurationMinutes))
            {
                later = new DateTimeOffset(candidate.Date.AddDays(1), candidate.Offset);
            }
            else if (GetSharedItemFreedAt(workspace, task, candidate.AddMinutes(setupMinutes), end) is { } freedAt)
            {
                later = freedAt.AddMinutes(-setupMinutes);
            }
            else
            {
                return new PlacementSlot(resource, candidate, candidate.AddMinutes(setupMinutes), end, previous, next);
            }

            // Candidates stay on whole minutes and always move on, even past odd data such as an
            // end that is not after its start.
            later = SchedulingEngine.Snap(later);
            candidate = later > candidate ? later : candidate.AddMinutes(1);
        }

        return null;
    }

    private static IEnumerable<OperationRequirement> GetSharedItemNeeds(ScheduledTask task) =>
        task.OperationRequirements.Where(requirement => !string.IsNullOrWhiteSpace(requirement.SharedItemId));

    /// <summary>
    /// Null when every shared item the task needs from runStart to end fits its capacity beside
    /// the other placed tasks' runs; else the earliest end of a run in the way.
    /// </summary>
    private static DateTimeOffset? GetSharedItemFreedAt(ScheduleWorkspace workspace, ScheduledTask task, DateTimeOffset runStart, DateTimeOffset end)
    {
        // A run of no length holds no shared item.
        if (end <= runStart)
        {
            return null;
        }

        var held = workspace.Tasks
            .Where(other => other != task && other.IsScheduled)
            .SelectMany(other => GetSharedItemNeeds(other).Select(need => new ScheduleReservation { ConstrainedItemId = need.SharedItemId!, Start = other.ScheduledStart!.Value, End = other.ScheduledEnd!.Value, Quantity = need.Quantity }));
        return GetSharedItemNeeds(task)
            .SelectMany(need => SharedItemChecker.FindConflicts(
                new ScheduleReservation { ConstrainedItemId = need.SharedItemId!, Start = runStart, End = end, Quantity = need.Quantity },
                held,
                workspace.SharedItems.FirstOrDefault(item => IsSameId(item.SharedItemId, need.SharedItemId))?.Capacity ?? 1m))
            .Min(conflict => (DateTimeOffset?)conflict.End);
    }

    /// <summary>
    /// Moves to the target resource at the aligned start; work that does not fit the rest of that
    /// day moves to the next working day, as in ReorderRun.
    /// </summary>
    private static void PlaceAt(ScheduleWorkspace workspace, ScheduledTask task, Resource resource, DateTimeOffset displayStart)
    {
        var run = GetResourceRun(workspace, task, resource.ResourceId);
        var start = SchedulingEngine.AlignToWorkingTime(resource, displayStart);
        if (!SchedulingEngine.CanResourceFit(resource, start, SchedulingEngine.GetSetupMinutes(run.LastOrDefault(other => other.ScheduledStart <= start), task) + task.DurationMinutes))
        {
            start = SchedulingEngine.AlignToWorkingTime(resource, new DateTimeOffset(start.Date.AddDays(1), start.Offset));
        }

        SchedulingEngine.ScheduleOnResource(task, resource, start, run.LastOrDefault(other => other.ScheduledStart <= start));
    }

    private static DateTimeOffset GetDisplayStart(ScheduleWorkspace workspace, ScheduledTask task) =>
        SchedulingEngine.GetDisplayStart(
            GetResourceRun(workspace, task, task.AssignedResourceId).LastOrDefault(other => other.ScheduledStart <= task.ScheduledStart),
            task);

    /// <summary>
    /// The other scheduled tasks on a resource, in the order ReorderRun and the validator use.
    /// </summary>
    private static List<ScheduledTask> GetResourceRun(ScheduleWorkspace workspace, ScheduledTask task, string? resourceId) =>
        workspace.Tasks
            .Where(other => other != task && other.IsScheduled && IsSameId(other.AssignedResourceId, resourceId))
            .OrderBy(other => other.ScheduledStart)
            .ThenBy(other => other.Sequence)
            .ToList();
}
