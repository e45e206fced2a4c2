/*
 * Defines the fixed option sets used across scheduling: profiles, duration modes, batch grouping,
 * requirement kinds and timing, shared item and resource types, task status and timeline zoom.
 * Every member has an explicit integer value.
 */
namespace BasicScheduling.Domain;

/// <summary>
/// The explicit values keep each member's number fixed even if members are reordered or inserted.
/// </summary>
public enum SchedulingProfile
{
    SimpleDuration = 0,
    QuantityRate = 1,
    SharedItems = 2,
    Readiness = 3,
    Batch = 4,
    Advanced = 5
}

public enum DurationMode
{
    FixedMinutes = 0,
    MinutesPerPiece = 1,
    PiecesPerHour = 2,
    ResourceRate = 3,
    Batch = 4,
    ImportedEstimate = 5
}

public enum BatchSchedulingMode
{
    Manual = 0,
    AutoGroupCompatible = 1
}

public enum RequirementKind
{
    PrimaryResource = 0,
    SetupWorker = 1,
    Worker = 2,
    Skill = 3,
    Tool = 4,
    Mold = 5,
    Fixture = 6,
    SharedItem = 7,
    Tooling = 8,
    BatchResource = 9
}

public enum RequirementTiming
{
    FullOperation = 0,
    EntireOperation = 1,
    SetupOnly = 2,
    RunOnly = 3,
    TeardownOnly = 4
}

public enum SharedItemType
{
    Mold = 0,
    Tool = 1,
    Fixture = 2,
    BatchResource = 3
}

public enum ResourceType
{
    Individual = 0,
    Team = 1,
    Machine = 2,
    WorkCenter = 3
}

/// <summary>
/// The scheduling engine sets Unscheduled to Scheduled when it places a task and resets any status
/// to Unscheduled on removal; moves and reorders leave the status as it is.
/// </summary>
public enum ScheduledTaskStatus
{
    Unscheduled = 0,
    Scheduled = 1,
    InProgress = 2,
    Complete = 3,
    OnHold = 4
}

public enum TimelineZoomLevel
{
    Hourly = 0,
    Daily = 1,
    Weekly = 2
}
