/*
 * Defines the data shapes a scheduling workspace uses to show and edit its state: grid rows for
 * packages, capacity, scenarios, optimization scores, operations, dispatch, resources and change
 * history, plus board, queue and triage models. The row and model types use init-only properties,
 * so each is fixed once built, while the draft types have setters so a form can edit them in
 * place. Text properties default to empty strings and collections to empty lists, so a partly
 * filled object never hands null to the display. Three static classes turn filter and category
 * enum values into display labels and fall back to a generic label for any value they don't list.
 */
namespace BasicScheduling.Application;

public sealed class WorkPackageGridRow
{
    public string WorkPackageId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string DisplayCode { get; init; } = string.Empty;
    public int Priority { get; init; }
    /// <summary>
    /// Both dates are nullable, so a package without a release or due date stays null here rather
    /// than getting a placeholder date.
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
    /// <summary>
    /// Start and end are nullable in both plans, so a task that has no time in one plan keeps null
    /// on that side of the comparison.
    /// </summary>
    public DateTimeOffset? BaselineStart { get; init; }
    public DateTimeOffset? CurrentStart { get; init; }
    public DateTimeOffset? BaselineEnd { get; init; }
    public DateTimeOffset? CurrentEnd { get; init; }
    public string BaselineResource { get; init; } = string.Empty;
    public string CurrentResource { get; init; } = string.Empty;
    public int BaselineLateMinutes { get; init; }
    public int CurrentLateMinutes { get; init; }
    /// <summary>
    /// Worked out on every read from the two stored values, so it can never drift from them. A
    /// positive result means the current plan is later than the baseline: baseline 30 and current
    /// 75 give 45, while baseline 20 and current 0 give -20.
    /// </summary>
    public int LateDeltaMinutes => CurrentLateMinutes - BaselineLateMinutes;
}

public sealed class OptimizationScoreGridRow
{
    /// <summary>
    /// Rule keeps the enum value for logic and RuleName keeps its display text, so a grid can show
    /// the name without mapping the enum again.
    /// </summary>
    public OptimizationRuleKind Rule { get; init; }
    public string RuleName { get; init; } = string.Empty;
    public int ScheduledCount { get; init; }
    public int UnscheduledCount { get; init; }
    public int LateCount { get; init; }
    public int TotalLateMinutes { get; init; }
    public int MakespanMinutes { get; init; }
    public int Score { get; init; }
}

public sealed class WorkPackageDraft
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A new package draft starts with this hex colour string until the user picks another.
    /// </summary>
    public string Color { get; set; } = "#355C7D";
    public DateTimeOffset? ReleaseDate { get; set; }
    /// <summary>
    /// ReadyAfter is a separate field from ReleaseDate, so a package can carry both dates.
    /// </summary>
    public DateTimeOffset? ReadyAfter { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public int Priority { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// The three external fields are nullable and stay null for a package that is not linked to an
    /// outside record.
    /// </summary>
    public string? ExternalSourceSystem { get; set; }
    public string? ExternalRecordId { get; set; }
    public string? ExternalDisplayCode { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a form can add task drafts straight away, and a
    /// draft with no tasks keeps an empty list.
    /// </summary>
    public List<WorkPackageTaskDraft> Tasks { get; set; } = [];
}

public sealed class WorkPackageTaskDraft
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Each new task draft starts at 60 minutes, one hour, until it is edited.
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
    /// <summary>
    /// Capability tags are held as one free-text string here, not as a list.
    /// </summary>
    public string CapabilityTagsText { get; set; } = string.Empty;
    /// <summary>
    /// The defaults of 8 and 17 give a new resource a nine-hour workday span.
    /// </summary>
    public int WorkdayStartHour { get; set; } = 8;
    public int WorkdayEndHour { get; set; } = 17;
    public string Color { get; set; } = "#3AAFA9";
    /// <summary>
    /// New resources start active unless the form clears this flag.
    /// </summary>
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
    /// <summary>
    /// RunStart minus Start is the setup length. For example, Start 08:00 and RunStart 08:15 mean
    /// 15 minutes of setup, and with no setup the two are equal.
    /// </summary>
    public DateTimeOffset RunStart { get; init; }
    public DateTimeOffset End { get; init; }
    public string Label { get; init; } = string.Empty;
    public string Color { get; init; } = "#3AAFA9";
    /// <summary>
    /// The bar carries its own late flag, so the board can mark it without working out due dates
    /// again.
    /// </summary>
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
    /// <summary>
    /// DisplayStart and RunStart follow the same setup rule as a board bar, so a suggestion can be
    /// turned into a bar without any time arithmetic.
    /// </summary>
    public DateTimeOffset RunStart { get; init; }
}

/// <summary>
/// Both parts are plain strings, so each KPI value arrives already formatted for display.
/// </summary>
public sealed record WorkPackageKpiLine(string Label, string Value);

/// <summary>
/// One task in the operations and progress tables; ProgressPercent is a fraction from 0 to 1.
/// </summary>
public sealed class OperationGridRow
{
    public string TaskId { get; init; } = string.Empty;
    public string WorkPackageId { get; init; } = string.Empty;
    public string WorkPackage { get; init; } = string.Empty;
    public int Step { get; init; }
    public string TaskCode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string ResourceId { get; init; } = string.Empty;
    public string Resource { get; init; } = string.Empty;
    /// <summary>
    /// Preferred resources are flattened into one display string rather than a list of ids.
    /// </summary>
    public string PreferredResources { get; init; } = string.Empty;
    /// <summary>
    /// Start, End and Due are nullable, so a task without those times shows null instead of a
    /// made-up date.
    /// </summary>
    public DateTimeOffset? Start { get; init; }
    public DateTimeOffset? End { get; init; }
    public DateTimeOffset? Due { get; init; }
    public int DurationMinutes { get; init; }
    public int Priority { get; init; }
    public double ProgressPercent { get; init; }
    public int LateMinutes { get; init; }
    public bool IsScheduled { get; init; }
    public bool IsLate { get; init; }
    public bool IsInProgress { get; init; }
    /// <summary>
    /// Each state flag is stored on its own, which lets the operations table filter rows by a
    /// single boolean check.
    /// </summary>
    public bool IsStaleProgress { get; init; }
    public bool IsOnHold { get; init; }
    public bool HasCapableResource { get; init; }
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// QueuePosition is set after sorting, so it is the only member with a setter.
/// </summary>
public sealed class DispatchGridRow
{
    public string TaskId { get; init; } = string.Empty;
    public string ResourceId { get; init; } = string.Empty;
    public string Resource { get; init; } = string.Empty;
    public string TaskCode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string WorkPackage { get; init; } = string.Empty;
    public string DispatchState { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public DateTimeOffset? Start { get; init; }
    public DateTimeOffset? Due { get; init; }
    public int DurationMinutes { get; init; }
    public int Priority { get; init; }
    public double ProgressPercent { get; init; }
    /// <summary>
    /// Apart from QueuePosition, every value is fixed at construction, including whether this row
    /// is the recommended next task.
    /// </summary>
    public bool IsRecommendedNext { get; init; }
    public int QueuePosition { get; set; }
}

public sealed class ResourceGridRow
{
    public string ResourceId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Team { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    /// <summary>
    /// Capabilities is a single display string, unlike the tag list on ScheduleRowModel.
    /// </summary>
    public string Capabilities { get; init; } = string.Empty;
    public int AssignedCount { get; init; }
    public int LateCount { get; init; }
    public int ScheduledMinutes { get; init; }
}

public sealed class ChangeHistoryGridRow
{
    public string Action { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    /// <summary>
    /// The related ids are non-nullable strings that default to empty, so an entry with no related
    /// task, resource or package holds an empty string, not null.
    /// </summary>
    public string TaskId { get; init; } = string.Empty;
    public string ResourceId { get; init; } = string.Empty;
    public string WorkPackageId { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
}

/// <summary>
/// One entry of the work queue and of the issues table; at most one related id is opened, task
/// first.
/// </summary>
public sealed class WorkQueueItem
{
    public WorkQueueItemKind Kind { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// The three related ids are nullable, so an item that points at nothing leaves all three null.
    /// </summary>
    public string? RelatedTaskId { get; init; }
    public string? RelatedResourceId { get; init; }
    public string? RelatedWorkPackageId { get; init; }
    public string Severity { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty collection, so an item without badges can be listed without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Badges { get; init; } = [];
}

public sealed class TaskTriageItem
{
    public string TaskId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string WorkPackageDisplayName { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public bool IsScheduled { get; init; }
    public bool IsLate { get; init; }
}

public sealed class UnscheduledTaskCard
{
    public string TaskId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string WorkPackageDisplayName { get; init; } = string.Empty;
    /// <summary>
    /// OperationNumber gives the task's place within its package, next to the package's display
    /// name.
    /// </summary>
    public int OperationNumber { get; init; }
    public int DurationMinutes { get; init; }
    public DateTimeOffset? DueDate { get; init; }
    public DateTimeOffset? ReadyAfter { get; init; }
    public int Priority { get; init; }
    public bool IsPastDue { get; init; }
    public bool IsReady { get; init; }
    public bool IsBlocked { get; init; }
    public bool HasCapableResource { get; init; }
    /// <summary>
    /// PressureScore is an integer, so cards can be sorted by it directly.
    /// </summary>
    public int PressureScore { get; init; }
    public string PrimaryReason { get; init; } = string.Empty;
    public IReadOnlyList<string> Badges { get; init; } = [];
}

/// <summary>
/// One resource lane on the board. TeamName is "Ungrouped" for a resource without a known team.
/// </summary>
public sealed class ScheduleRowModel
{
    public string ResourceId { get; init; } = string.Empty;
    public string ResourceName { get; init; } = string.Empty;
    public string TeamName { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    /// <summary>
    /// Unlike ResourceGridRow, the lane keeps capability tags as a separate list rather than one
    /// string.
    /// </summary>
    public IReadOnlyList<string> CapabilityTags { get; init; } = [];
}

/// <summary>
/// A validation message with a title and the "Task X" / "Resource X" / "Work Package X" reference
/// read from its text.
/// </summary>
public sealed class ValidationIssueItem
{
    public string Severity { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? RelatedReference { get; init; }
}

/// <summary>
/// Why a task can or cannot be scheduled, judged at one instant.
/// </summary>
public sealed class SchedulingTaskStatusSummary
{
    public string TaskId { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;
    public string PrimaryReason { get; init; } = string.Empty;
    public bool IsReady { get; init; }
    public bool IsBlocked { get; init; }
    public bool IsPastDue { get; init; }
    public bool IsLate { get; init; }
    public bool IsScheduled { get; init; }
    public bool HasCapableResource { get; init; }
    public DateTimeOffset? ReadyAfter { get; init; }
    /// <summary>
    /// BlockingTaskId and BlockingTaskName are nullable and stay null when no blocking task was
    /// recorded.
    /// </summary>
    public string? BlockingTaskId { get; init; }
    public string? BlockingTaskName { get; init; }
    public int PressureScore { get; init; }
    public IReadOnlyList<string> Badges { get; init; } = [];
}

/// <summary>
/// An empty TeamId stands for "Ungrouped".
/// </summary>
public sealed class TeamOption
{
    public string TeamId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

/// <summary>
/// Each of the three option records pairs an enum value with the label shown for it.
/// </summary>
public sealed record WorkQueueFilterOption(WorkQueueFilter Filter, string Label);

public sealed record DataTableFilterOption(DataTableFilter Filter, string Label);

public sealed record SetupCategoryOption(SetupCategory Category, string Label);

public static class WorkQueueWorkbench
{
    /// <summary>
    /// Each listed filter maps to its own label, for example WorkQueueFilter.Late gives "Late". The
    /// discard arm also catches any value not listed, including an integer cast to the enum, so it
    /// returns "All" instead of throwing.
    /// </summary>
    public static string GetFilterLabel(WorkQueueFilter filter) =>
        filter switch
        {
            WorkQueueFilter.Unscheduled => "Unscheduled",
            WorkQueueFilter.Late => "Late",
            WorkQueueFilter.Blocked => "Blocked",
            WorkQueueFilter.NoCapableResource => "No capable resource",
            WorkQueueFilter.InProgress => "In progress",
            WorkQueueFilter.StaleProgress => "Stale progress",
            WorkQueueFilter.OnHold => "On hold",
            WorkQueueFilter.DataIssues => "Data issues",
            _ => "All"
        };
}

public static class DataTableWorkbench
{
    /// <summary>
    /// Covers fewer filters than the work-queue version; there are no Blocked or DataIssues arms,
    /// and any unlisted value falls back to "All".
    /// </summary>
    public static string GetFilterLabel(DataTableFilter filter) =>
        filter switch
        {
            DataTableFilter.Unscheduled => "Unscheduled",
            DataTableFilter.Late => "Late",
            DataTableFilter.InProgress => "In progress",
            DataTableFilter.StaleProgress => "Stale progress",
            DataTableFilter.OnHold => "On hold",
            DataTableFilter.NoCapableResource => "No capable resource",
            _ => "All"
        };
}

public static class SetupWorkspaceCatalog
{
    /// <summary>
    /// Every setup category in sidebar order, with the label shown for it.
    /// </summary>
    public static IReadOnlyList<SetupCategoryOption> Categories { get; } = Enum.GetValues<SetupCategory>()
        .Select(category => new SetupCategoryOption(category, category switch
        {
            SetupCategory.WorkPackages => "Work Packages",
            SetupCategory.ImportExport => "Import / Export",
            SetupCategory.SharedItems => "Shared Items",
            SetupCategory.RoutesMethods => "Routes / Methods",
            SetupCategory.SalesOrders => "Sales Orders",
            SetupCategory.PurchaseOrders => "Purchase Orders",
            _ => category.ToString()
        }))
        .ToList();
}
