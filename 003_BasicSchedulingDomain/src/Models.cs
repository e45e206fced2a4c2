/*
 * Defines the mutable data model for scheduling: tasks, reservations, view state, the workspace
 * that aggregates them, feature flags, shared items and teams. Every class except
 * ScheduleSemantics has a Clone method that builds a new instance with fresh lists, so a caller
 * can edit a copied ScheduleWorkspace without changing list membership in the source.
 * ScheduleSemantics fills in task values that may come from the task's work package, such as
 * ready-after, due date and release date. It also adds an implicit predecessor from operation
 * numbering, using lookups keyed case-insensitively by its two Build methods. ScheduledTask's text
 * properties carry JsonIgnore and give editable string views that parse back into its lists and
 * dates.
 */
namespace BasicScheduling.Domain;

using System.Globalization;
using System.Text.Json.Serialization;

public sealed partial class ScheduledTask
{
    /// <summary>
    /// Used as a case-insensitive key by ScheduleSemantics.BuildTasksById, so ids that differ only
    /// in case collide there.
    /// </summary>
    public string TaskId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Also the denominator of the minutes-based fallback in ProgressPercent; zero or negative
    /// makes that fallback return 0.
    /// </summary>
    public int DurationMinutes { get; set; } = 60;
    public string Color { get; set; } = "#3AAFA9";
    /// <summary>
    /// Holds only the explicit links; GetEffectivePredecessorTaskIds may add the previous operation
    /// of the same work package.
    /// </summary>
    public List<string> PredecessorTaskIds { get; set; } = [];
    public List<string> RequiredCapabilityTags { get; set; } = [];
    public List<string> PreferredResourceIds { get; set; } = [];
    public List<OperationRequirement> OperationRequirements { get; set; } = [];
    public string? WorkPackageId { get; set; }
    /// <summary>
    /// Together with WorkPackageId, an operation numbered n greater than 1 gets an implicit
    /// dependency on operation n-1 of the same package.
    /// </summary>
    public int OperationNumber { get; set; }
    public string? TaskCode { get; set; }
    public string? SetupCode { get; set; }
    public DateTimeOffset? ScheduledStart { get; set; }
    public DateTimeOffset? ScheduledEnd { get; set; }
    public string? AssignedResourceId { get; set; }
    /// <summary>
    /// A value here overrides the work package's ReadyAfter in ScheduleSemantics.GetReadyAfter.
    /// </summary>
    public DateTimeOffset? ReadyAfter { get; set; }
    public ScheduledTaskStatus Status { get; set; }
    public decimal? PlannedQuantity { get; set; }
    public decimal CompletedQuantity { get; set; }
    public int CompletedMinutes { get; set; }
    public DateTimeOffset? ActualStart { get; set; }
    public DateTimeOffset? ActualEnd { get; set; }
    public DateTimeOffset? LastProgressUpdate { get; set; }
    public string? ProgressSource { get; set; }
    public bool IsPinned { get; set; }
    public int Priority { get; set; }
    /// <summary>
    /// A value here overrides the work package's due date in ScheduleSemantics.GetEffectiveDueDate.
    /// </summary>
    public DateTimeOffset? DueDate { get; set; }
    public int Sequence { get; set; }
    public DurationRule? DurationRule { get; set; }
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Display label only: JsonIgnore keeps it out of serialized data, so after deserialization it
    /// resets to this default.
    /// </summary>
    [JsonIgnore]
    public string WorkPackageDisplayName { get; set; } = "Standalone Tasks";

    /// <summary>
    /// Looks only at the task's own DueDate; ScheduleSemantics.IsLate also considers the package
    /// due date. A ScheduledEnd equal to DueDate is not late.
    /// </summary>
    public bool IsLate => DueDate.HasValue && ScheduledEnd.HasValue && ScheduledEnd > DueDate;

    [JsonIgnore]
    public bool IsScheduled => ScheduledStart.HasValue && ScheduledEnd.HasValue;

    /// <summary>
    /// Quantity wins when PlannedQuantity is positive: planned 200 with 50 completed gives 0.25.
    /// Otherwise minutes are used: duration 90 with 120 completed gives 1.33, clamped to 1.0.
    /// </summary>
    public double ProgressPercent
    {
        get
        {
            if (PlannedQuantity is > 0)
            {
                return Math.Clamp((double)(CompletedQuantity / PlannedQuantity.Value), 0.0, 1.0);
            }

            return DurationMinutes <= 0
                ? 0.0
                : Math.Clamp((double)CompletedMinutes / DurationMinutes, 0.0, 1.0);
        }
    }

    /// <summary>
    /// Reads DateTimeOffset.Now, so the value can change between reads. A task with both scheduled
    /// times is never past due. Only the task's own DueDate counts.
    /// </summary>
    [JsonIgnore]
    public bool IsPastDue => DueDate.HasValue
        && !IsScheduled
        && DateTimeOffset.Now > DueDate.Value;

    /// <summary>
    /// The setter replaces the list instance. For example "A; b\nB,,a" splits into A, b, B, a, and
    /// case-insensitive Distinct keeps the first spelling, giving [A, b]. The getter rejoins with
    /// ", ", so a round trip normalizes separators.
    /// </summary>
    [JsonIgnore]
    public string PredecessorTaskIdsText
    {
        get => string.Join(", ", PredecessorTaskIds);
        set
        {
            PredecessorTaskIds = string.IsNullOrWhiteSpace(value)
                ? []
                : value.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
        }
    }

    [JsonIgnore]
    public string DueDateText
    {
        // Formats to the minute, with no seconds and no offset. Writing this string back through
        // the setter parses it with AssumeLocal, so a DueDate stored with a non-local offset comes
        // back as a different instant.
        get => DueDate?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                DueDate = null;
                return;
            }

            // Invariant culture is tried before the current culture. If both parses fail, DueDate
            // keeps its previous value rather than being cleared.
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
                || DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed))
            {
                DueDate = parsed;
            }
        }
    }

    [JsonIgnore]
    public string ActualStartText
    {
        get => ActualStart?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        // Unlike DueDateText, unparseable input clears ActualStart, because ParseOptionalDate
        // returns null.
        set => ActualStart = ParseOptionalDate(value);
    }

    [JsonIgnore]
    public string ActualEndText
    {
        get => ActualEnd?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        set => ActualEnd = ParseOptionalDate(value);
    }

    [JsonIgnore]
    public string LastProgressUpdateText
    {
        get => LastProgressUpdate?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        set => LastProgressUpdate = ParseOptionalDate(value);
    }

    [JsonIgnore]
    public string RequiredCapabilityTagsText
    {
        get => string.Join(", ", RequiredCapabilityTags);
        set
        {
            RequiredCapabilityTags = string.IsNullOrWhiteSpace(value)
                ? []
                : value.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
        }
    }

    [JsonIgnore]
    public string PreferredResourceIdsText
    {
        get => string.Join(", ", PreferredResourceIds);
        set
        {
            PreferredResourceIds = string.IsNullOrWhiteSpace(value)
                ? []
                : value.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
        }
    }

    /// <summary>
    /// Scalars and strings are copied. The three id lists get new List instances, each
    /// OperationRequirement is cloned through its own Clone, and DurationRule is cloned only when
    /// present.
    /// </summary>
    public ScheduledTask Clone()
    {
        return new ScheduledTask
        {
            TaskId = TaskId,
            WorkPackageId = WorkPackageId,
            OperationNumber = OperationNumber,
            Name = Name,
            TaskCode = TaskCode,
            SetupCode = SetupCode,
            Description = Description,
            DurationMinutes = DurationMinutes,
            ScheduledStart = ScheduledStart,
            ScheduledEnd = ScheduledEnd,
            AssignedResourceId = AssignedResourceId,
            ReadyAfter = ReadyAfter,
            Status = Status,
            PlannedQuantity = PlannedQuantity,
            CompletedQuantity = CompletedQuantity,
            CompletedMinutes = CompletedMinutes,
            ActualStart = ActualStart,
            ActualEnd = ActualEnd,
            LastProgressUpdate = LastProgressUpdate,
            ProgressSource = ProgressSource,
            IsPinned = IsPinned,
            Priority = Priority,
            Color = Color,
            DueDate = DueDate,
            Sequence = Sequence,
            PredecessorTaskIds = [.. PredecessorTaskIds],
            RequiredCapabilityTags = [.. RequiredCapabilityTags],
            PreferredResourceIds = [.. PreferredResourceIds],
            OperationRequirements = [.. OperationRequirements.Select(requirement => requirement.Clone())],
            DurationRule = DurationRule?.Clone(),
            Notes = Notes,
            WorkPackageDisplayName = WorkPackageDisplayName
        };
    }

    /// <summary>
    /// Returns null for blank or unparseable text. When the text carries no offset, AssumeLocal
    /// gives it the local offset. Invariant culture is tried first, then the current culture.
    /// </summary>
    private static DateTimeOffset? ParseOptionalDate(string? value)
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

        return null;
    }
}

/// <summary>
/// Records a Start–End window in which a Quantity of the item named by ConstrainedItemId is tied to
/// a task and one of its requirements. Quantity defaults to one unit.
/// </summary>
public sealed class ScheduleReservation
{
    public string ReservationId { get; set; } = string.Empty;
    public string TaskId { get; set; }
    public string RequirementId { get; set; }
    public RequirementKind Kind { get; set; }
    public string ConstrainedItemId { get; set; } = string.Empty;
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset End { get; set; }
    public decimal Quantity { get; set; } = 1m;
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Every member is a value type, enum or string, so this member-by-member copy shares no
    /// mutable state with the source.
    /// </summary>
    public ScheduleReservation Clone()
    {
        return new ScheduleReservation
        {
            ReservationId = ReservationId,
            TaskId = TaskId,
            RequirementId = RequirementId,
            Kind = Kind,
            ConstrainedItemId = ConstrainedItemId,
            Start = Start,
            End = End,
            Quantity = Quantity,
            Notes = Notes
        };
    }
}

/// <summary>
/// Resolves effective task values by combining a task with its work package, which is found through
/// lookups built by the two Build methods below.
/// </summary>
public static class ScheduleSemantics
{
    /// <summary>
    /// Ids are grouped case-insensitively and the first task in each group wins. For example, tasks
    /// "T1" then "t1" yield a single key "T1" mapped to the first task. Blank ids are kept as keys,
    /// unlike work packages below.
    /// </summary>
    public static IReadOnlyDictionary<string, ScheduledTask> BuildTasksById(IEnumerable<ScheduledTask> tasks)
    {
        return tasks
            .GroupBy(task => task.TaskId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Packages with blank ids are dropped before grouping, so GetReleaseDate and the other lookups
    /// never match a blank WorkPackageId.
    /// </summary>
    public static IReadOnlyDictionary<string, WorkPackage> BuildWorkPackagesById(IEnumerable<WorkPackage> workPackages)
    {
        return workPackages
            .Where(workPackage => !string.IsNullOrWhiteSpace(workPackage.WorkPackageId))
            .GroupBy(workPackage => workPackage.WorkPackageId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Worked case: operation 3 of package WP1 with explicit [X] gives [X, id of operation 2], if
    /// an operation 2 exists. Tasks without a package, or numbered 1 or lower, get only their
    /// explicit ids, deduplicated case-insensitively with first spellings kept. Each call scans all
    /// tasks linearly.
    /// </summary>
    public static IReadOnlyList<string> GetEffectivePredecessorTaskIds(
        ScheduledTask task,
        IReadOnlyDictionary<string, ScheduledTask> tasksById)
    {
        // Reserves one extra slot for the implicit predecessor that may be appended.
        var predecessorIds = new List<string>(task.PredecessorTaskIds.Count + 1);
        predecessorIds.AddRange(task.PredecessorTaskIds);

        if (task.WorkPackageId is not null && task.OperationNumber > 1)
        {
            // FirstOrDefault takes the first match in the dictionary's value order, so when two
            // tasks share the package and number n-1, only one is linked.
            var previousOperation = tasksById.Values.FirstOrDefault(candidate =>
                string.Equals(candidate.WorkPackageId, task.WorkPackageId, StringComparison.OrdinalIgnoreCase)
                && candidate.OperationNumber == task.OperationNumber - 1
                && !string.Equals(candidate.TaskId, task.TaskId, StringComparison.OrdinalIgnoreCase));

            // When no previous operation exists, for example because operations skip a number, no
            // implicit link is added.
            if (previousOperation is not null)
            {
                predecessorIds.Add(previousOperation.TaskId);
            }
        }

        return predecessorIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Unlike ready-after and due date, a task has no release date of its own. The result is null
    /// when the task has no package or its id is not in the lookup.
    /// </summary>
    public static DateTimeOffset? GetReleaseDate(ScheduledTask task, IReadOnlyDictionary<string, WorkPackage> workPackagesById)
    {
        return !string.IsNullOrWhiteSpace(task.WorkPackageId)
               && workPackagesById.TryGetValue(task.WorkPackageId, out var workPackage)
            ? workPackage.ReleaseDate
            : null;
    }

    /// <summary>
    /// The task's own ReadyAfter wins. Otherwise the package's value is used, and the result is
    /// null when there is no package or it is not found.
    /// </summary>
    public static DateTimeOffset? GetReadyAfter(ScheduledTask task, IReadOnlyDictionary<string, WorkPackage> workPackagesById)
    {
        if (task.ReadyAfter.HasValue)
        {
            return task.ReadyAfter;
        }

        return !string.IsNullOrWhiteSpace(task.WorkPackageId)
               && workPackagesById.TryGetValue(task.WorkPackageId, out var workPackage)
            ? workPackage.ReadyAfter
            : null;
    }

    /// <summary>
    /// The same precedence as GetReadyAfter, with the task's DueDate first and then the package's.
    /// </summary>
    public static DateTimeOffset? GetEffectiveDueDate(ScheduledTask task, IReadOnlyDictionary<string, WorkPackage> workPackagesById)
    {
        if (task.DueDate.HasValue)
        {
            return task.DueDate;
        }

        return !string.IsNullOrWhiteSpace(task.WorkPackageId)
               && workPackagesById.TryGetValue(task.WorkPackageId, out var workPackage)
            ? workPackage.DueDate
            : null;
    }

    /// <summary>
    /// Example: a task with no due date, in a package due at 10:00 and scheduled to end at 11:00,
    /// is late. An end at exactly 10:00 is not late.
    /// </summary>
    public static bool IsLate(ScheduledTask task, IReadOnlyDictionary<string, WorkPackage> workPackagesById)
    {
        var dueDate = GetEffectiveDueDate(task, workPackagesById);
        return dueDate.HasValue && task.ScheduledEnd.HasValue && task.ScheduledEnd > dueDate;
    }

    /// <summary>
    /// Takes now from the caller instead of reading the clock, and uses the effective due date;
    /// otherwise it matches ScheduledTask.IsPastDue.
    /// </summary>
    public static bool IsPastDue(ScheduledTask task, IReadOnlyDictionary<string, WorkPackage> workPackagesById, DateTimeOffset now)
    {
        var dueDate = GetEffectiveDueDate(task, workPackagesById);
        return dueDate.HasValue && !task.IsScheduled && now > dueDate.Value;
    }
}

/// <summary>
/// Holds timeline and selection settings. Clone gives the two selection lists new instances, so a
/// copy's selection can change independently.
/// </summary>
public sealed class ScheduleViewState
{
    public TimelineZoomLevel ZoomLevel { get; set; }
    public DateTimeOffset VisibleStart { get; set; }
    public DateTimeOffset VisibleEnd { get; set; }
    public DateTimeOffset? FrozenUntil { get; set; }
    public bool GroupByTeam { get; set; }
    public string? Filters { get; set; }
    public List<string> SelectedTaskIds { get; set; } = [];
    public List<string> SelectedResourceIds { get; set; } = [];

    public ScheduleViewState Clone()
    {
        return new ScheduleViewState
        {
            ZoomLevel = ZoomLevel,
            VisibleStart = VisibleStart,
            VisibleEnd = VisibleEnd,
            FrozenUntil = FrozenUntil,
            GroupByTeam = GroupByTeam,
            Filters = Filters,
            SelectedTaskIds = [.. SelectedTaskIds],
            SelectedResourceIds = [.. SelectedResourceIds]
        };
    }
}

/// <summary>
/// Aggregate of all scheduling data. Clone copies every list through each element's own Clone and
/// clones ViewState, so the copy shares no list or ViewState instance with the source.
/// </summary>
public sealed class ScheduleWorkspace
{
    public List<WorkPackage> WorkPackages { get; set; } = [];
    public List<Team> Teams { get; set; } = [];
    public List<Resource> Resources { get; set; } = [];
    public List<SharedItem> SharedItems { get; set; } = [];
    public List<BatchRun> BatchRuns { get; set; } = [];
    public List<BatchCompatibilityRule> BatchCompatibilityRules { get; set; } = [];
    public List<ScheduledTask> Tasks { get; set; } = [];
    public List<ChangeHistoryEntry> ChangeHistory { get; set; } = [];
    public ScheduleViewState ViewState { get; set; } = new();

    public ScheduleWorkspace Clone()
    {
        return new ScheduleWorkspace
        {
            WorkPackages = [.. WorkPackages.Select(workPackage => workPackage.Clone())],
            Teams = [.. Teams.Select(team => team.Clone())],
            Resources = [.. Resources.Select(resource => resource.Clone())],
            SharedItems = [.. SharedItems.Select(sharedItem => sharedItem.Clone())],
            BatchRuns = [.. BatchRuns.Select(batchRun => batchRun.Clone())],
            BatchCompatibilityRules = [.. BatchCompatibilityRules.Select(rule => rule.Clone())],
            Tasks = [.. Tasks.Select(task => task.Clone())],
            ChangeHistory = [.. ChangeHistory.Select(entry => entry.Clone())],
            ViewState = ViewState.Clone()
        };
    }
}

/// <summary>
/// Feature toggles. FixedDurationOnly starts true and every other flag starts false, so a new set
/// enables nothing beyond fixed durations.
/// </summary>
public sealed class SchedulingFeatureSet
{
    public SchedulingProfile Profile { get; set; }
    public bool FixedDurationOnly { get; set; } = true;
    public bool DurationRulesEnabled { get; set; }
    public bool QuantityRateEnabled { get; set; }
    public bool SharedItemRequirementsEnabled { get; set; }
    public bool SetupWorkerEnabled { get; set; }
    public bool MoldFixtureToolEnabled { get; set; }
    public bool ReadyAfterEnabled { get; set; }
    public bool BatchResourcesEnabled { get; set; }
    public bool BatchRunsEnabled { get; set; }

    /// <summary>
    /// Derived visibility: with only SetupWorkerEnabled set, the shared-items section shows while
    /// ShouldShowAdvancedConstraints stays false, because that needs SharedItemRequirementsEnabled
    /// or BatchResourcesEnabled.
    /// </summary>
    public bool ShouldShowSharedItemsSection => SharedItemRequirementsEnabled || SetupWorkerEnabled || MoldFixtureToolEnabled;
    public bool ShouldShowReadinessSection => ReadyAfterEnabled;
    public bool ShouldShowBatchSection => BatchResourcesEnabled || BatchRunsEnabled;
    public bool ShouldShowAdvancedConstraints => SharedItemRequirementsEnabled || BatchResourcesEnabled;

    public SchedulingFeatureSet Clone()
    {
        return new SchedulingFeatureSet
        {
            Profile = Profile,
            FixedDurationOnly = FixedDurationOnly,
            DurationRulesEnabled = DurationRulesEnabled,
            QuantityRateEnabled = QuantityRateEnabled,
            SharedItemRequirementsEnabled = SharedItemRequirementsEnabled,
            SetupWorkerEnabled = SetupWorkerEnabled,
            MoldFixtureToolEnabled = MoldFixtureToolEnabled,
            ReadyAfterEnabled = ReadyAfterEnabled,
            BatchResourcesEnabled = BatchResourcesEnabled,
            BatchRunsEnabled = BatchRunsEnabled
        };
    }
}

/// <summary>
/// Defaults to an active tool with a capacity of one unit.
/// </summary>
public sealed class SharedItem
{
    public string SharedItemId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public SharedItemType Type { get; set; } = SharedItemType.Tool;
    public string? ItemCode { get; set; }
    public decimal Capacity { get; set; } = 1m;
    public string Color { get; set; } = "#8A6F47";
    public bool IsActive { get; set; } = true;
    public List<string> CapabilityTags { get; set; } = [];
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// CapabilityTags gets a new list; the other members are values or strings.
    /// </summary>
    public SharedItem Clone()
    {
        return new SharedItem
        {
            SharedItemId = SharedItemId,
            Name = Name,
            Type = Type,
            ItemCode = ItemCode,
            Capacity = Capacity,
            Color = Color,
            IsActive = IsActive,
            CapabilityTags = [.. CapabilityTags],
            Notes = Notes
        };
    }
}

/// <summary>
/// A plain record of strings, so Clone's member-by-member copy is a complete copy.
/// </summary>
public sealed class Team
{
    public string TeamId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "#4C6A92";
    public string Notes { get; set; } = string.Empty;

    public Team Clone()
    {
        return new Team
        {
            TeamId = TeamId,
            Name = Name,
            Color = Color,
            Notes = Notes
        };
    }
}
