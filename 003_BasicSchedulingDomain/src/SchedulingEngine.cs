/*
 * Places tasks into a resource's working hours and re-flows a resource's run after a task moves. A
 * task's ScheduledStart is when its run begins after setup, and its display start is that time
 * minus the setup minutes. Setup is 30 minutes when a task's setup code differs from the task
 * before it on the resource, and 0 when the codes match or there is no earlier task. Every
 * placement goes through Snap and then AlignToWorkingTime, and callers must pass the preceding
 * task on the same resource so that setup is counted.
 */
namespace BasicScheduling.Domain;

public static class SchedulingEngine
{
    /// <summary>
    /// Charged once between two consecutive tasks on a resource whose setup codes differ.
    /// </summary>
    public const int SequenceDependentSetupMinutes = 30;
    public static readonly TimeSpan SnapInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Rounds UTC ticks to the nearest SnapInterval, with exact halves rounding up, then restores
    /// the input's offset; for example 10:00:30 becomes 10:01:00 and 10:00:29 becomes 10:00:00.
    /// </summary>
    public static DateTimeOffset Snap(DateTimeOffset value)
    {
        var ticks = value.UtcTicks / SnapInterval.Ticks;
        var remainder = value.UtcTicks % SnapInterval.Ticks;
        if (remainder >= SnapInterval.Ticks / 2)
        {
            ticks++;
        }

        return new DateTimeOffset(ticks * SnapInterval.Ticks, TimeSpan.Zero).ToOffset(value.Offset);
    }

    public static int GetSetupMinutes(ScheduledTask? previousTask, ScheduledTask currentTask)
    {
        if (previousTask is null)
        {
            return 0;
        }

        return HaveSameSetupCode(previousTask.SetupCode, currentTask.SetupCode) ? 0 : SequenceDependentSetupMinutes;
    }

    /// <summary>
    /// Counts the setup changes that placing currentTask between two neighbours would cause, from 0
    /// to 2; for example, inserting code Y between two tasks with code X gives 2, and a null
    /// neighbour adds nothing.
    /// </summary>
    public static int GetInsertionSetupTransitions(
        ScheduledTask? previousTask,
        ScheduledTask currentTask,
        ScheduledTask? nextTask)
    {
        var transitions = 0;

        if (GetSetupMinutes(previousTask, currentTask) > 0)
        {
            transitions++;
        }

        if (nextTask is not null && GetSetupMinutes(currentTask, nextTask) > 0)
        {
            transitions++;
        }

        return transitions;
    }

    /// <summary>
    /// Throws when the task has no start, so it must only be called for scheduled tasks.
    /// </summary>
    public static DateTimeOffset GetDisplayStart(ScheduledTask? previousTask, ScheduledTask task)
    {
        if (task.ScheduledStart is null)
        {
            throw new InvalidOperationException($"Task '{task.TaskId}' does not have a scheduled start.");
        }

        return task.ScheduledStart.Value.AddMinutes(-GetSetupMinutes(previousTask, task));
    }

    /// <summary>
    /// Checks the snapped time's own day, then up to seven following days, each from midnight.
    /// Non-working days are skipped, a time before the start hour returns the start hour, and a
    /// time inside working hours is returned unchanged. For example, with hours 8 to 16, 17:00
    /// Monday moves to Tuesday 08:00. If none of the eight days has working time left, the snapped
    /// value is returned.
    /// </summary>
    public static DateTimeOffset AlignToWorkingTime(Resource resource, DateTimeOffset value)
    {
        var current = Snap(value);
        for (var offset = 0; offset < 8; offset++)
        {
            var day = offset == 0 ? current : CreateDayBoundary(current.AddDays(offset), 0);
            var schedule = resource.GetScheduleForDate(day);
            if (!schedule.IsWorkingDay)
            {
                continue;
            }

            var startBoundary = CreateDayBoundary(day, schedule.StartHour);
            var endBoundary = CreateDayBoundary(day, schedule.EndHour);

            if (day < startBoundary)
            {
                return startBoundary;
            }

            if (day < endBoundary)
            {
                return day;
            }
        }

        return current;
    }

    /// <summary>
    /// Fits only if the whole occupied span, setup plus run, ends by the end hour of the aligned
    /// day, because work is never split across days.
    /// </summary>
    public static bool CanResourceFit(Resource resource, DateTimeOffset displayStart, int occupiedMinutes)
    {
        var occupiedStart = AlignToWorkingTime(resource, displayStart);
        var schedule = resource.GetScheduleForDate(occupiedStart);
        if (!schedule.IsWorkingDay)
        {
            return false;
        }

        var dayEnd = CreateDayBoundary(occupiedStart, schedule.EndHour);
        return occupiedStart.AddMinutes(occupiedMinutes) <= dayEnd;
    }

    /// <summary>
    /// Does not check fit: ScheduledStart is the aligned display start plus setup, and ScheduledEnd
    /// adds DurationMinutes.
    /// </summary>
    public static void ScheduleOnResource(
        ScheduledTask task,
        Resource resource,
        DateTimeOffset displayStart,
        ScheduledTask? previousTask = null)
    {
        var occupiedStart = AlignToWorkingTime(resource, displayStart);
        task.AssignedResourceId = resource.ResourceId;
        task.ScheduledStart = occupiedStart.AddMinutes(GetSetupMinutes(previousTask, task));
        task.ScheduledEnd = task.ScheduledStart.Value.AddMinutes(task.DurationMinutes);
        if (task.Status == ScheduledTaskStatus.Unscheduled)
        {
            task.Status = ScheduledTaskStatus.Scheduled;
        }
    }

    /// <summary>
    /// Uses the same timing as ScheduleOnResource but keeps the assigned resource and status
    /// unchanged.
    /// </summary>
    public static void MoveTask(
        ScheduledTask task,
        Resource resource,
        DateTimeOffset displayStart,
        ScheduledTask? previousTask = null)
    {
        var occupiedStart = AlignToWorkingTime(resource, displayStart);
        task.ScheduledStart = occupiedStart.AddMinutes(GetSetupMinutes(previousTask, task));
        task.ScheduledEnd = task.ScheduledStart.Value.AddMinutes(task.DurationMinutes);
    }

    public static void UnscheduleTask(ScheduledTask task)
    {
        task.AssignedResourceId = null;
        task.ScheduledStart = null;
        task.ScheduledEnd = null;
        task.Status = ScheduledTaskStatus.Unscheduled;
    }

    /// <summary>
    /// Re-times the resource's scheduled tasks from the moved task to the end of the run, ordered
    /// by start and then Sequence; earlier tasks are left as they are.
    /// </summary>
    public static void ReorderRun(ScheduleWorkspace workspace, Resource resource, string movedTaskId)
    {
        var tasks = workspace.Tasks
            .Where(task =>
                string.Equals(task.AssignedResourceId, resource.ResourceId, StringComparison.OrdinalIgnoreCase) &&
                task.IsScheduled)
            .OrderBy(task => task.ScheduledStart)
            .ThenBy(task => task.Sequence)
            .ToList();

        if (tasks.Count == 0)
        {
            return;
        }

        var movedIndex = tasks.FindIndex(task => string.Equals(task.TaskId, movedTaskId, StringComparison.OrdinalIgnoreCase));
        if (movedIndex < 0)
        {
            // Nothing changes if the moved task is not scheduled on this resource.
            return;
        }

        for (var index = movedIndex; index < tasks.Count; index++)
        {
            var current = tasks[index];
            var previous = index == 0 ? null : tasks[index - 1];
            // Sequence becomes the 1-based position, but only from the moved task onward.
            current.Sequence = index + 1;

            // The moved task keeps its display start unless it would overlap the previous task,
            // while each later task starts right at its predecessor's end; previous exists there
            // because index is past movedIndex.
            var desiredStart = index == movedIndex
                ? GetPreservedDisplayStart(previous, current)
                : previous!.ScheduledEnd!.Value;

            var candidateStart = AlignToWorkingTime(resource, desiredStart);
            // Example: with hours 8 to 16, a previous end of 15:00, 30 setup and 90 run minutes,
            // 15:00 plus 120 minutes is 17:00, which is past 16:00, so the task moves to 08:00 the
            // next working day and starts at 08:30. The next-day candidate is not checked again.
            if (!CanResourceFit(resource, candidateStart, GetSetupMinutes(previous, current) + current.DurationMinutes))
            {
                // When the work doesn't fit, it moves to the next working start after midnight of
                // the day after the aligned start.
                candidateStart = AlignToWorkingTime(resource, CreateDayBoundary(candidateStart.AddDays(1), 0));
            }

            current.ScheduledStart = candidateStart.AddMinutes(GetSetupMinutes(previous, current));
            current.ScheduledEnd = current.ScheduledStart.Value.AddMinutes(current.DurationMinutes);
        }
    }

    /// <summary>
    /// Clamps the display start so it is never earlier than the previous task's end, then snaps it.
    /// </summary>
    private static DateTimeOffset GetPreservedDisplayStart(ScheduledTask? previousTask, ScheduledTask task)
    {
        var displayStart = GetDisplayStart(previousTask, task);
        if (previousTask is null)
        {
            return Snap(displayStart);
        }

        var previousEnd = previousTask.ScheduledEnd!.Value;
        return Snap(displayStart < previousEnd ? previousEnd : displayStart);
    }

    /// <summary>
    /// Null or whitespace codes both count as empty, so two blank codes match and need no setup.
    /// </summary>
    private static bool HaveSameSetupCode(string left, string right)
    {
        var normalizedLeft = string.IsNullOrWhiteSpace(left) ? string.Empty : left.Trim();
        var normalizedRight = string.IsNullOrWhiteSpace(right) ? string.Empty : right.Trim();
        return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    private static DateTimeOffset CreateDayBoundary(DateTimeOffset value, int hour)
    {
        // The boundary uses the value's own calendar date and offset, not UTC; hour 24 is the
        // next midnight.
        return new DateTimeOffset(value.Year, value.Month, value.Day, 0, 0, 0, value.Offset).AddHours(hour);
    }
}
