/*
 * Turns the displayed tasks and the current workspace into rows for the work package, resource,
 * capacity and scenario grids. It also builds per-task status summaries, dispatch-state labels and
 * sort keys for unscheduled task cards. Most builders are static and work only on their arguments.
 * The capacity and scenario builders read `_workspaceService.CurrentWorkspace`, and the scenario
 * builder also reads `_scenarioBaseline` and writes `ScenarioSummaryText`. Capacity rows combine
 * each resource's working minutes in the visible horizon, its scheduled minutes, its queue of
 * unscheduled tasks it could take and its late tasks into a bottleneck score that sets their
 * order.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The task's own status is checked first, so an `OnHold` task that is also blocked shows "On
    /// Hold". After that, Blocked beats No Resource, which beats lateness. For example, an
    /// unscheduled task that is not late and is ready gives "Ready", and the same task when not
    /// ready gives "Not Ready".
    /// </summary>
    private static string BuildDispatchState(ScheduledTask task, SchedulingTaskStatusSummary summary)
    {
        if (task.Status == ScheduledTaskStatus.InProgress)
        {
            // `InProgress` is the only explicit status whose label also reflects the summary's
            // lateness flag.
            return summary.IsLate ? "In Progress Late" : "In Progress";
        }

        if (task.Status == ScheduledTaskStatus.OnHold)
        {
            return "On Hold";
        }

        if (task.Status == ScheduledTaskStatus.Complete)
        {
            return "Complete";
        }

        if (summary.IsBlocked)
        {
            return "Blocked";
        }

        if (!summary.HasCapableResource)
        {
            return "No Resource";
        }

        // Late tasks are split by whether the task itself currently counts as scheduled.
        if (summary.IsLate)
        {
            return task.IsScheduled ? "Scheduled Late" : "Unscheduled Late";
        }

        if (task.IsScheduled)
        {
            return "Scheduled";
        }

        return summary.IsReady ? "Ready" : "Not Ready";
    }

    /// <summary>
    /// Packages are ordered by due date (no due date sorts last via `MaxValue`), then by ascending
    /// priority, then by case-insensitive name. Every package gets a row even when no displayed
    /// task belongs to it. `displayTasks` is scanned once per package.
    /// </summary>
    private static IReadOnlyList<WorkPackageGridRow> BuildWorkPackageGridRows(
        IReadOnlyList<ScheduledTask> displayTasks,
        IReadOnlyDictionary<string, WorkPackage> workPackagesById)
    {
        return workPackagesById.Values
            .OrderBy(static workPackage => workPackage.DueDate ?? DateTimeOffset.MaxValue)
            .ThenBy(static workPackage => workPackage.Priority)
            .ThenBy(static workPackage => workPackage.Name, StringComparer.OrdinalIgnoreCase)
            .Select(workPackage =>
            {
                // Ids are matched case-insensitively, which matches how the other builders compare
                // ids.
                var tasks = displayTasks
                    .Where(task => string.Equals(task.WorkPackageId, workPackage.WorkPackageId, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // `ProgressPercent` is the plain unweighted mean of task progress, so tasks at 100
                // and 50 give 75. The zero-count guard is needed because `Average` throws on an
                // empty sequence.
                return new WorkPackageGridRow
                {
                    WorkPackageId = workPackage.WorkPackageId,
                    Name = workPackage.Name,
                    DisplayCode = workPackage.ExternalDisplayCode ?? string.Empty,
                    Priority = workPackage.Priority,
                    ReleaseDate = workPackage.ReleaseDate,
                    DueDate = workPackage.DueDate,
                    TaskCount = tasks.Count,
                    ScheduledCount = tasks.Count(static task => task.IsScheduled),
                    LateCount = tasks.Count(static task => task.IsLate),
                    ProgressPercent = tasks.Count == 0 ? 0 : tasks.Average(static task => task.ProgressPercent)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Rows come from `resourceRows`, ordered by team and then by resource name. Only scheduled
    /// tasks assigned to the row's resource are counted. `ScheduledMinutes` is the sum of those
    /// tasks' durations.
    /// </summary>
    private static IReadOnlyList<ResourceGridRow> BuildResourceGridRows(
        IReadOnlyList<ScheduledTask> displayTasks,
        IReadOnlyList<ScheduleRowModel> resourceRows)
    {
        return resourceRows
            .OrderBy(static row => row.TeamName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static row => row.ResourceName, StringComparer.OrdinalIgnoreCase)
            .Select(row =>
            {
                var tasks = displayTasks
                    .Where(task => task.IsScheduled && string.Equals(task.AssignedResourceId, row.ResourceId, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                return new ResourceGridRow
                {
                    ResourceId = row.ResourceId,
                    Name = row.ResourceName,
                    Team = row.TeamName,
                    IsActive = row.IsActive,
                    Capabilities = string.Join(", ", row.CapabilityTags),
                    AssignedCount = tasks.Count,
                    LateCount = tasks.Count(static task => task.IsLate),
                    ScheduledMinutes = tasks.Sum(static task => task.DurationMinutes)
                };
            })
            .ToList();
    }

    private IReadOnlyList<CapacityGridRow> BuildCapacityGridRows(
        IReadOnlyList<ScheduledTask> displayTasks)
    {
        // Groups every task with a non-blank assignment, including unscheduled ones. Scheduled
        // minutes are filtered again below, but the late count uses the whole group.
        var tasksByResource = displayTasks
            .Where(static task => !string.IsNullOrWhiteSpace(task.AssignedResourceId))
            .GroupBy(static task => task.AssignedResourceId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        // These unscheduled tasks are the queue candidates for every resource.
        var unscheduledTasks = displayTasks.Where(static task => !task.IsScheduled).ToList();
        // `ToDictionary` throws if two teams share an id under case-insensitive comparison.
        var teamsById = _workspaceService.CurrentWorkspace.Teams.ToDictionary(static team => team.TeamId, static team => team.Name, StringComparer.OrdinalIgnoreCase);
        // Capacity is measured over the range currently visible in the view.
        var horizonStart = _workspaceService.CurrentWorkspace.ViewState.VisibleStart;
        var horizonEnd = _workspaceService.CurrentWorkspace.ViewState.VisibleEnd;

        return _workspaceService.CurrentWorkspace.Resources
            .OrderBy(resource => teamsById.TryGetValue(resource.TeamId ?? string.Empty, out var teamName) ? teamName : "Ungrouped", StringComparer.OrdinalIgnoreCase)
            .ThenBy(static resource => resource.Name, StringComparer.OrdinalIgnoreCase)
            .Select(resource =>
            {
                // A resource with no assigned tasks falls back to an empty list, so its counts and
                // sums are zero.
                tasksByResource.TryGetValue(resource.ResourceId, out var tasks);
                tasks ??= [];

                var scheduledMinutes = tasks.Where(static task => task.IsScheduled).Sum(static task => task.DurationMinutes);
                // Inactive resources have zero available minutes whatever their schedule says.
                var availableMinutes = resource.IsActive
                    ? CalculateAvailableMinutes(resource, horizonStart, horizonEnd)
                    : 0;
                // With no capacity, any scheduled work counts as full utilization (1.0). Otherwise
                // the ratio is capped at 9.99. For example, 600 scheduled minutes against 480
                // available gives 1.25.
                var utilization = availableMinutes <= 0
                    ? scheduledMinutes > 0 ? 1d : 0d
                    : Math.Min(9.99d, scheduledMinutes / (double)availableMinutes);

                // A task is counted in the queue of every resource able to take it, so one task
                // can raise several resources' queue counts.
                var queueCount = unscheduledTasks.Count(task => IsResourceCapable(resource, task));
                var lateCount = tasks.Count(static task => task.IsLate);
                // The level thresholds come from this score: 90 and above is Critical, 65 to 89 is
                // Watch, and anything lower is Normal.
                var bottleneckScore = CalculateBottleneckScore(utilization, queueCount, lateCount);

                return new CapacityGridRow
                {
                    ResourceId = resource.ResourceId,
                    Resource = resource.Name,
                    Team = teamsById.TryGetValue(resource.TeamId ?? string.Empty, out var teamName) ? teamName : "Ungrouped",
                    ScheduledMinutes = scheduledMinutes,
                    AvailableMinutes = availableMinutes,
                    UtilizationPercent = utilization,
                    QueueCount = queueCount,
                    LateCount = lateCount,
                    BottleneckScore = bottleneckScore,
                    BottleneckLevel = bottleneckScore >= 90 ? "Critical" : bottleneckScore >= 65 ? "Watch" : "Normal"
                };
            })
            .OrderByDescending(static row => row.BottleneckScore)
            .ThenBy(static row => row.Team, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static row => row.Resource, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Walks each calendar day from the start date through the end date, clips that day's shift to
    /// the horizon and sums the overlaps. Example: start 10:00, end 12:00 the next day, shift hours
    /// 8 to 17. Day one gives 10:00–17:00, 420 minutes. Day two gives 08:00–12:00, 240 minutes. The
    /// total is 660.
    /// </summary>
    private static int CalculateAvailableMinutes(Resource resource, DateTimeOffset start, DateTimeOffset end)
    {
        if (end <= start)
        {
            return 0;
        }

        var total = 0;
        for (var date = start.Date; date <= end.Date; date = date.AddDays(1))
        {
            // Each day's midnight is built in the start's offset, so the shift bounds are compared
            // with `end` as instants even if `end` has a different offset.
            var visibleDate = new DateTimeOffset(date, start.Offset);
            var schedule = resource.GetScheduleForDate(visibleDate);
            if (!schedule.IsWorkingDay)
            {
                continue;
            }

            // Shift bounds are hour offsets from that midnight. A shift whose end is not after its
            // start yields no overlap and adds nothing.
            var shiftStart = visibleDate.AddHours(schedule.StartHour);
            var shiftEnd = visibleDate.AddHours(schedule.EndHour);
            var overlapStart = shiftStart > start ? shiftStart : start;
            var overlapEnd = shiftEnd < end ? shiftEnd : end;
            if (overlapEnd <= overlapStart)
            {
                continue;
            }

            // Each day's overlap is rounded to the nearest whole minute before it is added.
            total += (int)Math.Round((overlapEnd - overlapStart).TotalMinutes);
        }

        return total;
    }

    /// <summary>
    /// An active resource must hold every required tag, compared case-insensitively. A task with no
    /// required tags matches any active resource, because `All` on an empty sequence is true.
    /// </summary>
    private static bool IsResourceCapable(Resource resource, ScheduledTask task)
    {
        return resource.IsActive
            && task.RequiredCapabilityTags.All(requiredCapabilityTag => resource.CapabilityTags.Contains(requiredCapabilityTag, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Utilization contributes at most 80 (1.25 × 64), the queue 3 per task up to 24, and lateness
    /// 6 per task up to 24, with the total capped at 100. Example: utilization 1.0, 5 queued and 1
    /// late gives 64 + 15 + 6 = 85, which is Watch. Utilization 1.3 with 4 queued gives 80 + 12 =
    /// 92, which is Critical.
    /// </summary>
    private static int CalculateBottleneckScore(double utilization, int queueCount, int lateCount)
    {
        var utilizationScore = (int)Math.Round(Math.Min(1.25d, utilization) * 64);
        var queueScore = Math.Min(24, queueCount * 3);
        var lateScore = Math.Min(24, lateCount * 6);
        return Math.Min(100, utilizationScore + queueScore + lateScore);
    }

    private IReadOnlyList<ScenarioGridRow> BuildScenarioGridRows(
        IReadOnlyList<ScheduledTask> displayTasks,
        IReadOnlyDictionary<string, WorkPackage> workPackagesById)
    {
        // Without a baseline, the summary text is set here and the grid is emptied.
        if (_scenarioBaseline is null)
        {
            ScenarioSummaryText = "No scenario baseline captured.";
            return Array.Empty<ScenarioGridRow>();
        }

        // `ToDictionary` throws if two resources share an id case-insensitively.
        var resourcesById = _workspaceService.CurrentWorkspace.Resources
            .ToDictionary(static resource => resource.ResourceId, static resource => resource.Name, StringComparer.OrdinalIgnoreCase);

        // Only tasks present in the baseline are compared, so tasks added since capture never
        // appear. A row is kept when its change type is not "Unchanged" or its `LateDeltaMinutes`
        // is non-zero. Rows are ordered by the size of that delta, then by start time, work
        // package and name.
        var rows = displayTasks
            .Where(task => _scenarioBaseline.ContainsKey(task.TaskId))
            .Select(task =>
            {
                var snapshot = _scenarioBaseline[task.TaskId];
                // Both lateness values use the task's current due date. Changing only the due date
                // therefore moves neither value relative to the other, and the delta reflects only
                // the change in end time.
                var baselineLate = CalculateLateMinutes(snapshot.ScheduledEnd, task.DueDate);
                var currentLate = CalculateLateMinutes(task.ScheduledEnd, task.DueDate);
                var changeType = BuildScenarioChangeType(snapshot, task);

                return new ScenarioGridRow
                {
                    TaskId = task.TaskId,
                    TaskCode = task.TaskCode ?? string.Empty,
                    Name = task.Name,
                    WorkPackage = task.WorkPackageDisplayName,
                    ChangeType = changeType,
                    BaselineResource = GetResourceName(resourcesById, snapshot.AssignedResourceId),
                    CurrentResource = GetResourceName(resourcesById, task.AssignedResourceId),
                    BaselineStart = snapshot.ScheduledStart,
                    CurrentStart = task.ScheduledStart,
                    BaselineEnd = snapshot.ScheduledEnd,
                    CurrentEnd = task.ScheduledEnd,
                    BaselineLateMinutes = baselineLate,
                    CurrentLateMinutes = currentLate
                };
            })
            .Where(static row => row.ChangeType != "Unchanged" || row.LateDeltaMinutes != 0)
            .OrderByDescending(static row => Math.Abs(row.LateDeltaMinutes))
            .ThenBy(static row => row.CurrentStart ?? row.BaselineStart ?? DateTimeOffset.MaxValue)
            .ThenBy(static row => row.WorkPackage, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Rows whose `LateDeltaMinutes` is below zero count as improved, and rows above zero count
        // as worsened.
        var improvedCount = rows.Count(static row => row.LateDeltaMinutes < 0);
        var worsenedCount = rows.Count(static row => row.LateDeltaMinutes > 0);
        // A missing capture time prints as "unknown time". Otherwise month, day, hour and minute
        // are shown in the value's own offset.
        var capturedAt = _scenarioBaselineCapturedAt?.ToString("MM/dd HH:mm") ?? "unknown time";
        ScenarioSummaryText = $"{rows.Count} changed since baseline captured {capturedAt}. {improvedCount} improved lateness, {worsenedCount} worsened.";

        return rows;
    }

    /// <summary>
    /// Checks run in a fixed order: a scheduled/unscheduled transition, then a move, then a status
    /// change. For the baseline, "scheduled" means a start, an end and a non-blank resource are all
    /// present. The current side uses `task.IsScheduled`.
    /// </summary>
    private static string BuildScenarioChangeType(ScenarioTaskSnapshot snapshot, ScheduledTask task)
    {
        var baselineScheduled = snapshot.ScheduledStart is not null
            && snapshot.ScheduledEnd is not null
            && !string.IsNullOrWhiteSpace(snapshot.AssignedResourceId);
        var currentScheduled = task.IsScheduled;

        if (!baselineScheduled && currentScheduled)
        {
            return "Scheduled";
        }

        if (baselineScheduled && !currentScheduled)
        {
            return "Unscheduled";
        }

        // Any difference in resource, start or end counts as a move, including between two tasks
        // that are both unscheduled.
        if (!string.Equals(snapshot.AssignedResourceId, task.AssignedResourceId, StringComparison.OrdinalIgnoreCase)
            || snapshot.ScheduledStart != task.ScheduledStart
            || snapshot.ScheduledEnd != task.ScheduledEnd)
        {
            return "Moved";
        }

        if (snapshot.Status != task.Status)
        {
            return "Status Changed";
        }

        return "Unchanged";
    }

    /// <summary>
    /// Lateness is rounded up to whole minutes and never goes negative. An end 30.5 minutes after
    /// the due time gives 31, and an end before it gives 0. A missing end or due date also gives 0.
    /// </summary>
    private static int CalculateLateMinutes(DateTimeOffset? end, DateTimeOffset? due)
    {
        if (end is null || due is null)
        {
            return 0;
        }

        return Math.Max(0, (int)Math.Ceiling((end.Value - due.Value).TotalMinutes));
    }

    /// <summary>
    /// A blank id, or one not found in the dictionary, yields an empty name rather than throwing.
    /// </summary>
    private static string GetResourceName(IReadOnlyDictionary<string, string> resourcesById, string? resourceId)
    {
        return !string.IsNullOrWhiteSpace(resourceId) && resourcesById.TryGetValue(resourceId, out var resourceName)
            ? resourceName
            : string.Empty;
    }

    /// <summary>
    /// A null `readyAfter` means the task is ready now. The blocking name falls back to the raw id
    /// when that task is not in `tasksById`. `isPastDue` applies only to unscheduled tasks whose
    /// due date is before `now`. `isLate` applies only to scheduled tasks, so the two flags can
    /// never both be true.
    /// </summary>
    private SchedulingTaskStatusSummary CreateTaskStatusSummary(
        ScheduledTask task,
        IReadOnlyDictionary<string, ScheduledTask> tasksById,
        IReadOnlyDictionary<string, WorkPackage> workPackagesById,
        DateTimeOffset now)
    {
        var readyAfter = ScheduleSemantics.GetReadyAfter(task, workPackagesById);
        var isReady = readyAfter is null || readyAfter <= now;
        var blockingTaskId = _workspaceService.GetPrimaryBlockingTaskId(task.TaskId);
        var blockingTaskName = blockingTaskId is null
            ? null
            : tasksById.TryGetValue(blockingTaskId, out var blockingTask)
                ? blockingTask.Name
                : blockingTaskId;

        var hasCapableResource = HasActiveCapableResource(task);
        var dueDate = task.DueDate;
        var isPastDue = dueDate is not null && !task.IsScheduled && now > dueDate.Value;
        var isLate = task.IsScheduled && ScheduleSemantics.IsLate(task, workPackagesById);
        var statusLabel = BuildStatusLabel(task.IsScheduled, isLate, isPastDue, blockingTaskId is not null, isReady, hasCapableResource);
        var primaryReason = BuildPrimaryReason(task.IsScheduled, isLate, isPastDue, isReady, readyAfter, blockingTaskName, hasCapableResource, dueDate);
        var pressureScore = CalculatePressureScore(task, isPastDue, isReady, blockingTaskId is not null, hasCapableResource, dueDate, now);
        var badges = BuildStatusBadges(task, readyAfter, isReady, blockingTaskName, hasCapableResource, isLate, isPastDue);

        return new SchedulingTaskStatusSummary
        {
            TaskId = task.TaskId,
            StatusLabel = statusLabel,
            PrimaryReason = primaryReason,
            IsReady = isReady,
            IsBlocked = blockingTaskId is not null,
            IsPastDue = isPastDue,
            IsLate = isLate,
            IsScheduled = task.IsScheduled,
            HasCapableResource = hasCapableResource,
            ReadyAfter = readyAfter,
            BlockingTaskId = blockingTaskId,
            BlockingTaskName = blockingTaskName,
            PressureScore = pressureScore,
            Badges = badges
        };
    }

    /// <summary>
    /// Keys are returned as `object` because each mode yields a different type. Within one mode the
    /// type is consistent, which the comparison needs. Negated numbers turn an ascending sort into
    /// descending by pressure, priority or duration. Urgency ranks past-due tasks 0, tasks with a
    /// due date 1 and tasks without one 2.
    /// </summary>
    private object GetUnscheduledSortKeyPrimary(UnscheduledTaskCard task)
    {
        return UnscheduledSortMode switch
        {
            UnscheduledSortMode.SchedulingPressure => -task.PressureScore,
            UnscheduledSortMode.Urgency => task.IsPastDue ? 0 : task.DueDate is null ? 2 : 1,
            UnscheduledSortMode.DueDate => task.DueDate ?? DateTimeOffset.MaxValue,
            UnscheduledSortMode.Priority => -task.Priority,
            UnscheduledSortMode.Duration => -task.DurationMinutes,
            UnscheduledSortMode.WorkPackage => task.WorkPackageDisplayName,
            _ => task.DueDate ?? DateTimeOffset.MaxValue
        };
    }

    /// <summary>
    /// The tie-breaker is the due date, with missing dates last, in every mode except `DueDate`.
    /// That mode falls back to descending priority.
    /// </summary>
    private object GetUnscheduledSortKeySecondary(UnscheduledTaskCard task)
    {
        return UnscheduledSortMode switch
        {
            UnscheduledSortMode.SchedulingPressure => task.DueDate ?? DateTimeOffset.MaxValue,
            UnscheduledSortMode.Urgency => task.DueDate ?? DateTimeOffset.MaxValue,
            UnscheduledSortMode.DueDate => -task.Priority,
            UnscheduledSortMode.Priority => task.DueDate ?? DateTimeOffset.MaxValue,
            UnscheduledSortMode.Duration => task.DueDate ?? DateTimeOffset.MaxValue,
            UnscheduledSortMode.WorkPackage => task.DueDate ?? DateTimeOffset.MaxValue,
            _ => task.DueDate ?? DateTimeOffset.MaxValue
        };
    }
}
