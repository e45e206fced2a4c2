/*
 * Checks a scheduling workspace of work packages, resources, teams and tasks, and collects hard
 * errors and softer warnings into one ValidationResult. ValidateWorkspace builds its
 * case-insensitive ID and capability lookups once, then runs the per-entity checks and the
 * cross-task checks for operation numbering and dependency cycles. It finishes with per-resource
 * overlap detection. No check stops the run; each one appends to the same result, so the caller
 * gets the full list. Predecessors are always read through
 * ScheduleSemantics.GetEffectivePredecessorTaskIds, so the duplicate, unknown, ordering and cycle
 * checks all see the same dependencies.
 */
namespace BasicScheduling.Domain;

public static class ScheduleValidator
{
    public static ValidationResult ValidateWorkspace(ScheduleWorkspace workspace)
    {
        var result = new ValidationResult();
        // Blank IDs are left out, so a task whose WorkPackageId is empty or whitespace still fails
        // the unknown-WorkPackage check in ValidateTask.
        var workPackageIds = workspace.WorkPackages
            .Select(workPackage => workPackage.WorkPackageId)
            .Where(workPackageId => !string.IsNullOrWhiteSpace(workPackageId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var resourceIds = workspace.Resources.Select(resource => resource.ResourceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var teamIds = workspace.Teams.Select(team => team.TeamId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tasksById = ScheduleSemantics.BuildTasksById(workspace.Tasks);
        // Tags come from every resource, whether active or not, so the capability warning in
        // ValidateTask fires only when no resource at all carries the tag.
        var availableCapabilities = workspace.Resources
            .SelectMany(resource => resource.CapabilityTags)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var workPackage in workspace.WorkPackages)
        {
            ValidateWorkPackage(workPackage, result);
        }

        foreach (var resource in workspace.Resources)
        {
            if (string.IsNullOrWhiteSpace(resource.ResourceId))
            {
                result.AddError("Every resource must have a unique ID.");
            }

            if (string.IsNullOrWhiteSpace(resource.Name))
            {
                result.AddError($"Resource '{resource.ResourceId}' is missing a name.");
            }

            // A null TeamId means the resource has no team and is accepted. Any non-null value,
            // even an empty one, must match a team ID, ignoring case.
            if (resource.TeamId is not null && !teamIds.Contains(resource.TeamId))
            {
                result.AddError($"Resource '{resource.ResourceId}' references an unknown team.");
            }

            ValidateWeeklySchedule(resource, result);
            ValidateDateExceptions(resource, result);
            ValidateResourceCapabilities(resource, result);
        }

        foreach (var task in workspace.Tasks)
        {
            ValidateTask(task, workPackageIds, resourceIds, workspace.Resources, tasksById, availableCapabilities, result);
        }

        // Runs after the per-task pass. Tasks with non-positive operation numbers or unknown
        // packages were already reported there, and this pass skips them.
        ValidateWorkPackageOperationSequences(workspace.WorkPackages, workspace.Tasks, result);
        ValidateTaskDependencyCycles(tasksById, result);

        // Overlaps are reported as warnings, not errors, so a workspace with double-booked
        // resources can still come out free of errors.
        foreach (var overlap in DetectOverlaps(workspace.Tasks))
        {
            result.AddWarning($"Tasks '{overlap.FirstTaskId}' and '{overlap.SecondTaskId}' overlap on resource '{overlap.ResourceId}'.");
        }

        return result;
    }

    /// <summary>
    /// Checks one task against lookups prepared as in ValidateWorkspace. The sets should use a
    /// case-insensitive comparer, or the ID checks here will behave differently from the
    /// workspace-level ones.
    /// </summary>
    public static void ValidateTask(
        ScheduledTask task,
        ISet<string> workPackageIds,
        ISet<string> resourceIds,
        IEnumerable<Resource> resources,
        IReadOnlyDictionary<string, ScheduledTask> tasksById,
        ISet<string> availableCapabilities,
        ValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(task.TaskId))
        {
            result.AddError("Every task must have a unique ID.");
        }

        if (task.WorkPackageId is not null && !workPackageIds.Contains(task.WorkPackageId))
        {
            result.AddError($"Task '{task.TaskId}' references unknown WorkPackage '{task.WorkPackageId}'.");
        }

        if (task.WorkPackageId is not null && task.OperationNumber <= 0)
        {
            result.AddError($"Task '{task.TaskId}' must have a positive operation number when assigned to a WorkPackage.");
        }

        if (string.IsNullOrWhiteSpace(task.Name))
        {
            result.AddError($"Task '{task.TaskId}' is missing a name.");
        }

        if (task.DurationMinutes <= 0)
        {
            result.AddError($"Task '{task.TaskId}' must have a positive duration.");
        }

        // A repeated predecessor is reported once for each extra occurrence, ignoring case. For
        // example, the list A, a, A gives two duplicate errors.
        var seenPredecessors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var predecessor in ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById))
        {
            if (!seenPredecessors.Add(predecessor))
            {
                result.AddError($"Task '{task.TaskId}' has duplicate predecessor '{predecessor}'.");
            }

            // The self-reference test comes before the existence test. A task that lists itself
            // therefore gets the self-dependency error rather than the unknown-predecessor one.
            if (string.Equals(task.TaskId, predecessor, StringComparison.OrdinalIgnoreCase))
            {
                result.AddError($"Task '{task.TaskId}' cannot depend on itself.");
            }
            else if (!tasksById.ContainsKey(predecessor))
            {
                result.AddError($"Task '{task.TaskId}' references unknown predecessor '{predecessor}'.");
            }
        }

        var seenCapabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var requiredCapability in task.RequiredCapabilityTags)
        {
            if (!seenCapabilities.Add(requiredCapability))
            {
                result.AddError($"Task '{task.TaskId}' has duplicate required capability '{requiredCapability}'.");
            }

            // A missing provider is only a warning, because the task can still be kept and planned
            // once a capable resource is added.
            if (!availableCapabilities.Contains(requiredCapability))
            {
                result.AddWarning($"Task '{task.TaskId}' requires capability '{requiredCapability}', but no resource currently provides it.");
            }
        }

        // The checks below apply only to scheduled tasks. Unscheduled tasks are never tested for
        // resource, times, working hours, predecessor order or lateness.
        if (task.IsScheduled)
        {
            // A scheduled task with no assigned resource is reported the same way as one pointing
            // at an ID that does not exist.
            if (task.AssignedResourceId is null || !resourceIds.Contains(task.AssignedResourceId))
            {
                result.AddError($"Task '{task.TaskId}' references an unknown resource.");
            }

            if (task.ScheduledStart is null || task.ScheduledEnd is null)
            {
                result.AddError($"Task '{task.TaskId}' must have both start and end times when scheduled.");
            }
            else if (task.ScheduledEnd <= task.ScheduledStart)
            {
                result.AddError($"Task '{task.TaskId}' must end after it starts.");
            }

            if (task.AssignedResourceId is not null)
            {
                // A linear search; when several resources share an ID, only the first match is
                // used for the active and working-hour checks.
                var assignedResource = resources.FirstOrDefault(item => string.Equals(item.ResourceId, task.AssignedResourceId, StringComparison.OrdinalIgnoreCase));
                if (assignedResource is not null && !assignedResource.IsActive)
                {
                    result.AddWarning($"Task '{task.TaskId}' is assigned to inactive resource '{assignedResource.ResourceId}'.");
                }

                if (assignedResource is not null && task.ScheduledStart is not null && task.ScheduledEnd is not null)
                {
                    // Only the start date's schedule is consulted. The date-equality check below
                    // flags any task that ends on a different calendar date, unless it ends right
                    // at an EndHour of 24.
                    var dailySchedule = assignedResource.GetScheduleForDate(task.ScheduledStart.Value);
                    if (!dailySchedule.IsWorkingDay)
                    {
                        result.AddWarning($"Task '{task.TaskId}' falls outside resource '{assignedResource.ResourceId}' working hours.");
                    }
                    else
                    {
                        // Example: with StartHour 8 and EndHour 17, a task from 09:00 to 18:00 on
                        // the same day passes workdayEnd and is warned. With EndHour 24,
                        // workdayEnd is the next midnight, so a task ending exactly then passes.
                        var workdayStart = CreateDayBoundary(task.ScheduledStart.Value, dailySchedule.StartHour);
                        var workdayEnd = CreateDayBoundary(task.ScheduledStart.Value, dailySchedule.EndHour);
                        if (task.ScheduledStart < workdayStart || task.ScheduledEnd > workdayEnd || (task.ScheduledStart.Value.Date != task.ScheduledEnd.Value.Date && task.ScheduledEnd != workdayEnd))
                        {
                            result.AddWarning($"Task '{task.TaskId}' falls outside resource '{assignedResource.ResourceId}' working hours.");
                        }
                    }
                }
            }

            // Unknown predecessor IDs were already reported as errors above, so this second pass
            // just skips them.
            foreach (var predecessorId in ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById))
            {
                if (!tasksById.TryGetValue(predecessorId, out var predecessor))
                {
                    continue;
                }

                // Without a predecessor end time there is nothing to compare against, so the
                // timing check is skipped after the warning.
                if (!predecessor.IsScheduled || predecessor.ScheduledEnd is null)
                {
                    result.AddWarning($"Task '{task.TaskId}' is scheduled before predecessor '{predecessorId}' has been scheduled.");
                    continue;
                }

                // A start exactly equal to the predecessor's end is allowed; only a strictly
                // earlier start is warned.
                if (task.ScheduledStart is not null && task.ScheduledStart < predecessor.ScheduledEnd)
                {
                    result.AddWarning($"Task '{task.TaskId}' starts before predecessor '{predecessorId}' completes.");
                }
            }

            if (task.DueDate is not null && task.ScheduledEnd is not null && task.ScheduledEnd > task.DueDate)
            {
                // Any part of a minute is rounded up. For example, finishing 90 seconds late gives
                // 1.5 minutes, which is reported as 2 minutes.
                var lateMinutes = (int)Math.Ceiling((task.ScheduledEnd.Value - task.DueDate.Value).TotalMinutes);
                result.AddWarning($"Task '{task.TaskId}' finishes {lateMinutes} minutes after its due date.");
            }
        }
    }

    /// <summary>
    /// Scheduled tasks are grouped by resource ID, ignoring case, and sorted. Only neighbours in
    /// that order are compared. For example, A 8–12, B 9–10 and C 11–13 yield just the pair (A, B),
    /// because B ends before C starts.
    /// </summary>
    public static IReadOnlyList<OverlapInfo> DetectOverlaps(IEnumerable<ScheduledTask> tasks)
    {
        var overlaps = new List<OverlapInfo>();
        foreach (var group in tasks
                     .Where(task => task.IsScheduled)
                     .GroupBy(task => task.AssignedResourceId, StringComparer.OrdinalIgnoreCase))
        {
            // Tasks with the same start are put in order by Sequence, so the pairs produced do not
            // depend on input order.
            var ordered = group
                .OrderBy(task => task.ScheduledStart)
                .ThenBy(task => task.Sequence)
                .ToList();

            for (var index = 0; index < ordered.Count - 1; index++)
            {
                var current = ordered[index];
                var next = ordered[index + 1];
                // The next task's start is taken from SchedulingEngine.GetDisplayStart for this
                // pair rather than read straight from ScheduledStart.
                var nextDisplayStart = SchedulingEngine.GetDisplayStart(current, next);
                if (current.ScheduledEnd > nextDisplayStart)
                {
                    // The overlap runs from the next task's display start to the earlier of the
                    // two end times.
                    overlaps.Add(new OverlapInfo(
                        group.Key!,
                        current.TaskId,
                        next.TaskId,
                        nextDisplayStart,
                        current.ScheduledEnd < next.ScheduledEnd ? current.ScheduledEnd.Value : next.ScheduledEnd!.Value));
                }
            }
        }

        return overlaps;
    }

    /// <summary>
    /// Starts from midnight in the value's own offset and adds whole hours, so an hour of 24 gives
    /// the following midnight in that same offset.
    /// </summary>
    private static DateTimeOffset CreateDayBoundary(DateTimeOffset value, int hour)
    {
        return new DateTimeOffset(value.Year, value.Month, value.Day, 0, 0, 0, value.Offset).AddHours(hour);
    }

    /// <summary>
    /// Entries are checked in the order GetOrderedWeeklySchedule returns. A second entry for a day
    /// is reported and then skipped, so its hours are never range-checked.
    /// </summary>
    private static void ValidateWeeklySchedule(Resource resource, ValidationResult result)
    {
        var seenDays = new HashSet<DayOfWeek>();
        foreach (var dailySchedule in resource.GetOrderedWeeklySchedule())
        {
            if (!seenDays.Add(dailySchedule.DayOfWeek))
            {
                result.AddError($"Resource '{resource.ResourceId}' has duplicate schedule entries for '{dailySchedule.DayOfWeek}'.");
                continue;
            }

            // Non-working days are not hour-checked, so their StartHour and EndHour may hold any
            // value.
            if (!dailySchedule.IsWorkingDay)
            {
                continue;
            }

            // Start hours run from 0 to 23 and end hours from 1 to 24, so a full working day is 0
            // to 24.
            if (dailySchedule.StartHour is < 0 or > 23)
            {
                result.AddError($"Resource '{resource.ResourceId}' has an invalid start hour for '{dailySchedule.DayOfWeek}'.");
            }

            if (dailySchedule.EndHour is < 1 or > 24)
            {
                result.AddError($"Resource '{resource.ResourceId}' has an invalid end hour for '{dailySchedule.DayOfWeek}'.");
            }

            // This runs even when a range check has already failed. For example, a StartHour of 25
            // with an EndHour of 24 gives both the start-hour error and this one.
            if (dailySchedule.EndHour <= dailySchedule.StartHour)
            {
                result.AddError($"Resource '{resource.ResourceId}' must end after it starts on '{dailySchedule.DayOfWeek}'.");
            }
        }
    }

    private static void ValidateDateExceptions(Resource resource, ValidationResult result)
    {
        // Only the calendar date of each exception is kept, so two exceptions on the same day with
        // different time parts count as duplicates.
        var seenDates = new HashSet<DateTime>();
        foreach (var exception in resource.GetOrderedDateExceptions())
        {
            if (!seenDates.Add(exception.Date.Date))
            {
                result.AddError($"Resource '{resource.ResourceId}' has duplicate exception entries for '{exception.Date:yyyy-MM-dd}'.");
                continue;
            }

            if (!exception.IsWorkingDay)
            {
                continue;
            }

            if (exception.StartHour is < 0 or > 23)
            {
                result.AddError($"Resource '{resource.ResourceId}' has an invalid exception start hour for '{exception.Date:yyyy-MM-dd}'.");
            }

            if (exception.EndHour is < 1 or > 24)
            {
                result.AddError($"Resource '{resource.ResourceId}' has an invalid exception end hour for '{exception.Date:yyyy-MM-dd}'.");
            }

            // The same hour rules as the weekly schedule apply, so a one-day override must form a
            // valid window on its own.
            if (exception.EndHour <= exception.StartHour)
            {
                result.AddError($"Resource '{resource.ResourceId}' must end after it starts on exception date '{exception.Date:yyyy-MM-dd}'.");
            }
        }
    }

    private static void ValidateResourceCapabilities(Resource resource, ValidationResult result)
    {
        // Tags that differ only in case, such as Weld and weld, count as duplicates.
        var seenCapabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var capability in resource.CapabilityTags)
        {
            if (!seenCapabilities.Add(capability))
            {
                result.AddError($"Resource '{resource.ResourceId}' has duplicate capability '{capability}'.");
            }
        }
    }

    /// <summary>
    /// Runs a depth-first search over the predecessor links. `visiting` holds the tasks on the
    /// current path and `visited` holds the tasks whose predecessors are fully explored. Recursion
    /// depth grows with the longest dependency chain.
    /// </summary>
    private static void ValidateTaskDependencyCycles(
        IReadOnlyDictionary<string, ScheduledTask> tasksById,
        ValidationResult result)
    {
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Visit(string taskId)
        {
            if (visited.Contains(taskId))
            {
                return;
            }

            // Meeting a task that is still on the current path means a cycle. Example: A depends
            // on B and B depends on A. Visit(A) adds A, goes to B, and B's predecessor A is
            // already in `visiting`, so the error names A.
            if (!visiting.Add(taskId))
            {
                result.AddError($"Task dependency cycle detected involving '{taskId}'.");
                return;
            }

            foreach (var predecessorId in ScheduleSemantics.GetEffectivePredecessorTaskIds(tasksById[taskId], tasksById))
            {
                // Unknown predecessors are skipped here because ValidateTask already reports them.
                if (tasksById.ContainsKey(predecessorId))
                {
                    Visit(predecessorId);
                }
            }

            // The task is taken off the path and marked finished, so later starting tasks do not
            // explore it again or report the same cycle twice.
            visiting.Remove(taskId);
            visited.Add(taskId);
        }

        // Every task is used as a starting point, so chains that no other task depends on are
        // still searched.
        foreach (var taskId in tasksById.Keys)
        {
            Visit(taskId);
        }
    }

    private static void ValidateWorkPackage(WorkPackage workPackage, ValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(workPackage.WorkPackageId))
        {
            result.AddError("Every WorkPackage must have a unique ID.");
        }

        if (string.IsNullOrWhiteSpace(workPackage.Name))
        {
            result.AddError($"WorkPackage '{workPackage.WorkPackageId}' is missing a name.");
        }

        // Both dates are required for the comparison; a release date equal to the due date is
        // allowed.
        if (workPackage.ReleaseDate is not null &&
            workPackage.DueDate is not null &&
            workPackage.ReleaseDate > workPackage.DueDate)
        {
            result.AddError($"WorkPackage '{workPackage.WorkPackageId}' cannot release after its due date.");
        }
    }

    private static void ValidateWorkPackageOperationSequences(
        IEnumerable<WorkPackage> workPackages,
        IEnumerable<ScheduledTask> tasks,
        ValidationResult result)
    {
        var workPackageIds = workPackages
            .Select(workPackage => workPackage.WorkPackageId)
            .Where(workPackageId => !string.IsNullOrWhiteSpace(workPackageId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Tasks are grouped by package ID, ignoring case. Groups for unknown packages are skipped
        // because ValidateTask already reports them.
        foreach (var group in tasks
                     .Where(task => task.WorkPackageId is not null)
                     .GroupBy(task => task.WorkPackageId!, StringComparer.OrdinalIgnoreCase))
        {
            if (!workPackageIds.Contains(group.Key))
            {
                continue;
            }

            var orderedTasks = group
                .OrderBy(task => task.OperationNumber)
                .ToList();

            var seenOperationNumbers = new HashSet<int>();
            // Numbers are expected to run 1, 2, 3 and so on within each package. After a gap,
            // counting resumes from the number actually found.
            var expectedOperationNumber = 1;
            foreach (var task in orderedTasks)
            {
                // Non-positive numbers are reported in ValidateTask and left out of the sequence
                // here.
                if (task.OperationNumber <= 0)
                {
                    continue;
                }

                if (!seenOperationNumbers.Add(task.OperationNumber))
                {
                    result.AddError($"WorkPackage '{group.Key}' has duplicate operation number '{task.OperationNumber}'.");
                    continue;
                }

                // One warning covers each gap. For example, the numbers 1, 3, 3, 4 give a
                // missing-2 warning before the first 3, a duplicate error for the second 3, and
                // nothing for 4. The numbers 1, 4 report only the missing 2.
                if (task.OperationNumber != expectedOperationNumber)
                {
                    result.AddWarning($"WorkPackage '{group.Key}' is missing operation number '{expectedOperationNumber}' before '{task.TaskId}'.");
                    expectedOperationNumber = task.OperationNumber;
                }

                expectedOperationNumber++;
            }
        }
    }
}
