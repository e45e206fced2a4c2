/*
 * Plain init-only data holders for imported scheduling input: resources, weekly calendar rows,
 * dated calendar exceptions, work packages, tasks and task progress rows. Each list defaults to an
 * empty array, so any list the initializer leaves unset can be enumerated without a null check.
 * Rows point at resources and tasks by string ID, not by object reference.
 */
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

public sealed class SequenceWorkbookImportData
{
    public IReadOnlyList<Resource> Resources
    {
        get;
        init;
    } = Array.Empty<Resource>();

    public IReadOnlyList<ResourceCalendarImportRow> ResourceCalendars
    {
        get;
        init;
    } = Array.Empty<ResourceCalendarImportRow>();

    public IReadOnlyList<ResourceCalendarExceptionImportRow> ResourceCalendarExceptions
    {
        get;
        init;
    } = Array.Empty<ResourceCalendarExceptionImportRow>();

    public IReadOnlyList<WorkPackage> WorkPackages
    {
        get;
        init;
    } = Array.Empty<WorkPackage>();

    public IReadOnlyList<ScheduledTask> Tasks
    {
        get;
        init;
    } = Array.Empty<ScheduledTask>();

    public IReadOnlyList<TaskProgressImportRow> TaskProgress
    {
        get;
        init;
    } = Array.Empty<TaskProgressImportRow>();
}

/// <summary>
/// A row that sets only ResourceId gets DayOfWeek's enum default (Sunday) and a working day from
/// hour 8 to hour 17.
/// </summary>
public sealed class ResourceCalendarImportRow
{
    public string ResourceId
    {
        get;
        init;
    } = string.Empty;

    public DayOfWeek DayOfWeek
    {
        get;
        init;
    }

    public bool IsWorkingDay
    {
        get;
        init;
    } = true;

    public int StartHour
    {
        get;
        init;
    } = 8;

    public int EndHour
    {
        get;
        init;
    } = 17;
}

public sealed class ResourceCalendarExceptionImportRow
{
    public string ResourceId
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// DateTime.Today is read when each row is constructed, so an unset date depends on the local
    /// clock at that moment.
    /// </summary>
    public DateTime Date
    {
        get;
        init;
    } = DateTime.Today;

    /// <summary>
    /// Unlike the weekly row, this defaults to false, so an exception row without the flag marks a
    /// non-working day.
    /// </summary>
    public bool IsWorkingDay
    {
        get;
        init;
    }

    public int StartHour
    {
        get;
        init;
    } = 8;

    public int EndHour
    {
        get;
        init;
    } = 17;
}

public sealed class TaskProgressImportRow
{
    public string TaskId
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Every member below stays null unless set, which keeps an absent value distinct from zero or
    /// an actual status.
    /// </summary>
    public ScheduledTaskStatus? Status
    {
        get;
        init;
    }

    public decimal? PlannedQuantity
    {
        get;
        init;
    }

    public decimal? CompletedQuantity
    {
        get;
        init;
    }

    public int? CompletedMinutes
    {
        get;
        init;
    }

    public DateTimeOffset? ActualStart
    {
        get;
        init;
    }

    public DateTimeOffset? ActualEnd
    {
        get;
        init;
    }

    public DateTimeOffset? ProgressUpdatedAt
    {
        get;
        init;
    }

    public string? ProgressSource
    {
        get;
        init;
    }

    public string? Notes
    {
        get;
        init;
    }
}
