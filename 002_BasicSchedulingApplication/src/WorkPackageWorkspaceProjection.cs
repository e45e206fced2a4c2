namespace BasicScheduling.Application;

/// <summary>
/// Read-only grid row for one work package; values are set once through init and never change
/// after.
/// </summary>
public sealed class WorkPackageGridRow
{
    public string WorkPackageId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string DisplayCode { get; init; } = string.Empty;
    public int Priority { get; init; }
    /// <summary>
    /// Null when no release date is set, so the grid shows an empty cell instead of a default date.
    /// </summary>
    public DateTimeOffset? ReleaseDate { get; init; }
    public DateTimeOffset? DueDate { get; init; }
    public int TaskCount { get; init; }
    public int ScheduledCount { get; init; }
    public int LateCount { get; init; }
    public double ProgressPercent { get; init; }
}

public sealed class CapacityGridRow
{
    public string ResourceId { get; init; } = string.Empty;
    public string Resource { get; init; } = string.Empty;
    public string Team { get; init; } = string.Empty;
    public int ScheduledMinutes { get; init; }
    public int AvailableMinutes { get; init; }
    public double UtilizationPercent { get; init; }
    public int QueueCount { get; init; }
    public int LateCount { get; init; }
    public string BottleneckLevel { get; init; } = string.Empty;
    public int BottleneckScore { get; init; }
}

public sealed class ScenarioGridRow
{
    public string TaskId { get; init; } = string.Empty;
    public string TaskCode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string WorkPackage { get; init; } = string.Empty;
    public string ChangeType { get; init; } = string.Empty;
    public DateTimeOffset? BaselineStart { get; init; }
    public DateTimeOffset? CurrentStart { get; init; }
    public DateTimeOffset? BaselineEnd { get; init; }
    public DateTimeOffset? CurrentEnd { get; init; }
    public string BaselineResource { get; init; } = string.Empty;
    public string CurrentResource { get; init; } = string.Empty;
    public int BaselineLateMinutes { get; init; }
    public int CurrentLateMinutes { get; init; }
    /// <summary>
    /// Positive means the current scenario is later than the baseline, negative means it improved;
    /// e.g. baseline 30, current 75 gives 45.
    /// </summary>
    public int LateDeltaMinutes => CurrentLateMinutes - BaselineLateMinutes;
}

public sealed class OptimizationScoreGridRow
{
    public OptimizationRuleKind Rule { get; init; }
    public string RuleName { get; init; } = string.Empty;
    public int ScheduledCount { get; init; }
    public int UnscheduledCount { get; init; }
    public int LateCount { get; init; }
    public int TotalLateMinutes { get; init; }
    public int MakespanMinutes { get; init; }
    public int Score { get; init; }
}

/// <summary>
/// Mutable draft edited in the workspace, unlike the init-only grid rows.
/// </summary>
public sealed class WorkPackageDraft
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Default colour for a new draft; it is a hex RGB string, not validated here.
    /// </summary>
    public string Color { get; set; } = "#355C7D";
    public DateTimeOffset? ReleaseDate { get; set; }
    public DateTimeOffset? ReadyAfter { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public int Priority { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// These three stay null for packages entered by hand and are only filled for imported records.
    /// </summary>
    public string? ExternalSourceSystem { get; set; }
    public string? ExternalRecordId { get; set; }
    public string? ExternalDisplayCode { get; set; }
    /// <summary>
    /// Always starts as an empty list, so callers can add tasks without a null check.
    /// </summary>
    public List<WorkPackageTaskDraft> Tasks { get; set; } = [];
}

public sealed class WorkPackageTaskDraft
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A new task defaults to one hour until the user edits it.
    /// </summary>
    public int DurationMinutes { get; set; } = 60;
}

/// <summary>
/// Quick-create input for a resource; a NewTeamName makes a team when no TeamId is chosen.
/// </summary>
public sealed class ResourceDraft
{
    public string Name { get; set; } = string.Empty;
    public string? TeamId { get; set; }
    public string? NewTeamName { get; set; }
    public string CapabilityTagsText { get; set; } = string.Empty;
    public int WorkdayStartHour { get; set; } = 8;
    public int WorkdayEndHour { get; set; } = 17;
    public string Color { get; set; } = "#3AAFA9";
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// One scheduled task on the board. Start is the display start, which includes the setup in front
/// of RunStart.
/// </summary>
public sealed class ScheduleBarModel
{
    public string TaskId { get; init; } = string.Empty;
    public string ResourceId { get; init; } = string.Empty;
    public DateTimeOffset Start { get; init; }
    public DateTimeOffset RunStart { get; init; }
    public DateTimeOffset End { get; init; }
    public string Label { get; init; } = string.Empty;
    public string Color { get; init; } = "#3AAFA9";
    public bool IsLate { get; init; }
}

/// <summary>
/// The earliest place a task can go: DisplayStart includes setup, RunStart is when the work itself
/// begins.
/// </summary>
public sealed class ScheduleSlotSuggestion
{
    public string ResourceId { get; init; } = string.Empty;
    public string ResourceName { get; init; } = string.Empty;
    public DateTimeOffset DisplayStart { get; init; }
    public DateTimeOffset RunStart { get; init; }
}

public sealed record WorkPackageKpiLine(string Label, string Value);
