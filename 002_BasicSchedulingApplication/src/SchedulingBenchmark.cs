/*
 * Scores a scheduled workspace for benchmarking and maps scheduling profiles to feature flags.
 * Score splits tasks into scheduled and unscheduled, measures tardiness against task or
 * work-package due dates, and computes makespan. It takes overlaps from ScheduleValidator and
 * counts precedence violations through ScheduleSemantics, then folds everything into a
 * BenchmarkScore. GetObjectiveValue picks one field of that score for a benchmark definition, and
 * MeetsKnownBest compares it with the stored best in the definition's direction.
 * CompareExpectedSchedule returns one text line per expected row that is missing or differs.
 */
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

/// <summary>
/// FeasibleData is true only when no task is unscheduled, no overlap is reported and no task starts
/// before a scheduled predecessor ends.
/// </summary>
public sealed record BenchmarkScore(
    bool FeasibleData,
    int MaximumTardinessMinutes,
    int TotalTardinessMinutes,
    int LateTaskCount,
    int MakespanMinutes,
    int UnscheduledTaskCount,
    int OverlapCount,
    int PrecedenceViolationCount);

public sealed record ExpectedScheduleRow(
    string TaskId,
    string ResourceId,
    DateTimeOffset ScheduledStart,
    DateTimeOffset ScheduledEnd);

/// <summary>
/// A benchmark file: the objective it is scored on, its direction and best known value, and
/// optionally the expected placements.
/// </summary>
public sealed class SchedulingBenchmarkDefinition
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Objective names are matched case-sensitively in GetObjectiveValue; any unrecognized name
    /// scores as maximum tardiness.
    /// </summary>
    public string Objective { get; set; } = "MaximumTardinessMinutes";
    /// <summary>
    /// Only "Maximize" (any case) flips the comparison; every other value is treated as minimize.
    /// </summary>
    public string ScoreDirection { get; set; } = "Minimize";
    public int KnownBestScore { get; set; }
    public List<ExpectedScheduleRow> ExpectedSchedule { get; set; } = [];
}

public static class SchedulingBenchmarkScorer
{
    public static BenchmarkScore Score(ScheduleWorkspace workspace)
    {
        // A task counts as scheduled only with both start and end set; a task with just one of
        // them adds to the unscheduled count.
        var scheduledTasks = workspace.Tasks.Where(task => task.ScheduledStart is not null && task.ScheduledEnd is not null).ToList();
        var unscheduledCount = workspace.Tasks.Count - scheduledTasks.Count;
        var tardiness = scheduledTasks.Select(task =>
        {
            // Both values are non-null here, so completion is always ScheduledEnd.
            var completion = task.ScheduledEnd ?? task.ScheduledStart!.Value;
            // Tardiness rounds up to whole minutes and never goes below zero: finishing 90 seconds
            // after the due date gives 2, finishing early gives 0, and a MaxValue due date always
            // gives 0.
            return Math.Max(0, (int)Math.Ceiling((completion - GetDueDate(task, workspace)).TotalMinutes));
        }).ToList();
        // The validator receives the full task list, not only the scheduled tasks.
        var overlaps = ScheduleValidator.DetectOverlaps(workspace.Tasks);
        var precedenceViolations = CountPrecedenceViolations(workspace);
        // Makespan runs from the earliest start to the latest end, rounded up; starts at 08:00 and
        // a latest end of 10:30:20 give 151. With no scheduled tasks it is 0.
        var makespan = scheduledTasks.Count == 0
            ? 0
            : (int)Math.Ceiling((scheduledTasks.Max(task => task.ScheduledEnd!.Value) - scheduledTasks.Min(task => task.ScheduledStart!.Value)).TotalMinutes);

        return new BenchmarkScore(
            FeasibleData: unscheduledCount == 0 && overlaps.Count == 0 && precedenceViolations == 0,
            MaximumTardinessMinutes: tardiness.Count == 0 ? 0 : tardiness.Max(),
            TotalTardinessMinutes: tardiness.Sum(),
            LateTaskCount: tardiness.Count(value => value > 0),
            MakespanMinutes: makespan,
            UnscheduledTaskCount: unscheduledCount,
            OverlapCount: overlaps.Count,
            PrecedenceViolationCount: precedenceViolations);
    }

    public static IReadOnlyList<string> CompareExpectedSchedule(ScheduleWorkspace workspace, IReadOnlyList<ExpectedScheduleRow> expectedRows)
    {
        var differences = new List<string>();
        // ToDictionary throws if two tasks share an id that differs only by letter case.
        var tasksById = workspace.Tasks.ToDictionary(task => task.TaskId, StringComparer.OrdinalIgnoreCase);

        foreach (var expected in expectedRows)
        {
            if (!tasksById.TryGetValue(expected.TaskId, out var actual))
            {
                differences.Add($"Expected task '{expected.TaskId}' was not found.");
                continue;
            }

            // DateTimeOffset equality compares instants, so the same moment written with different
            // offsets matches. An unscheduled actual task never matches a row that has times.
            if (!string.Equals(actual.AssignedResourceId, expected.ResourceId, StringComparison.OrdinalIgnoreCase) ||
                actual.ScheduledStart != expected.ScheduledStart ||
                actual.ScheduledEnd != expected.ScheduledEnd)
            {
                differences.Add($"Task '{expected.TaskId}' expected {expected.ResourceId} {expected.ScheduledStart:O} - {expected.ScheduledEnd:O}, actual {actual.AssignedResourceId} {actual.ScheduledStart:O} - {actual.ScheduledEnd:O}.");
            }
        }

        return differences;
    }

    /// <summary>
    /// With Minimize and a known best of 30, a value of 25 or 30 meets it and 31 does not.
    /// </summary>
    public static bool MeetsKnownBest(SchedulingBenchmarkDefinition definition, BenchmarkScore score)
    {
        var objectiveValue = GetObjectiveValue(definition, score);
        return definition.ScoreDirection.Equals("Maximize", StringComparison.OrdinalIgnoreCase)
            ? objectiveValue >= definition.KnownBestScore
            : objectiveValue <= definition.KnownBestScore;
    }

    public static int GetObjectiveValue(SchedulingBenchmarkDefinition definition, BenchmarkScore score) =>
        definition.Objective switch
        {
            "MaximumTardinessMinutes" => score.MaximumTardinessMinutes,
            "TotalTardinessMinutes" => score.TotalTardinessMinutes,
            "LateTaskCount" => score.LateTaskCount,
            "MakespanMinutes" => score.MakespanMinutes,
            _ => score.MaximumTardinessMinutes
        };

    /// <summary>
    /// The task's own due date wins; next comes the first work package whose id matches ignoring
    /// case; otherwise MaxValue, which makes the task never late.
    /// </summary>
    private static DateTimeOffset GetDueDate(ScheduledTask task, ScheduleWorkspace workspace) =>
        task.DueDate ??
        workspace.WorkPackages.FirstOrDefault(candidate => string.Equals(candidate.WorkPackageId, task.WorkPackageId, StringComparison.OrdinalIgnoreCase))?.DueDate ??
        DateTimeOffset.MaxValue;

    private static int CountPrecedenceViolations(ScheduleWorkspace workspace)
    {
        var tasksById = ScheduleSemantics.BuildTasksById(workspace.Tasks);
        var violations = 0;
        // Each predecessor a task starts too early for adds one, so a task starting before two
        // unfinished predecessors adds 2.
        foreach (var task in workspace.Tasks.Where(candidate => candidate.ScheduledStart is not null))
        {
            foreach (var predecessorTaskId in ScheduleSemantics.GetEffectivePredecessorTaskIds(task, tasksById))
            {
                // Predecessors that are unknown or have no end are skipped rather than counted.
                if (!tasksById.TryGetValue(predecessorTaskId, out var predecessor) ||
                    predecessor.ScheduledEnd is null)
                {
                    continue;
                }

                if (task.ScheduledStart < predecessor.ScheduledEnd)
                {
                    violations++;
                }
            }
        }

        return violations;
    }
}

public sealed class SchedulingProfileFactory
{
    /// <summary>
    /// Advanced enables every flag that any other profile sets. SimpleDuration sets only
    /// FixedDurationOnly, leaving the rest at their defaults. An undefined enum value throws.
    /// </summary>
    public SchedulingFeatureSet Create(SchedulingProfile profile) =>
        profile switch
        {
            SchedulingProfile.SimpleDuration => new SchedulingFeatureSet { Profile = profile, FixedDurationOnly = true },
            SchedulingProfile.QuantityRate => new SchedulingFeatureSet { Profile = profile, FixedDurationOnly = false, DurationRulesEnabled = true, QuantityRateEnabled = true },
            SchedulingProfile.SharedItems => new SchedulingFeatureSet { Profile = profile, FixedDurationOnly = false, DurationRulesEnabled = true, QuantityRateEnabled = true, SharedItemRequirementsEnabled = true, SetupWorkerEnabled = true, MoldFixtureToolEnabled = true },
            SchedulingProfile.Readiness => new SchedulingFeatureSet { Profile = profile, FixedDurationOnly = false, DurationRulesEnabled = true, QuantityRateEnabled = true, ReadyAfterEnabled = true },
            SchedulingProfile.Batch => new SchedulingFeatureSet { Profile = profile, FixedDurationOnly = false, DurationRulesEnabled = true, QuantityRateEnabled = true, SharedItemRequirementsEnabled = true, BatchResourcesEnabled = true, BatchRunsEnabled = true },
            SchedulingProfile.Advanced => new SchedulingFeatureSet { Profile = profile, FixedDurationOnly = false, DurationRulesEnabled = true, QuantityRateEnabled = true, SharedItemRequirementsEnabled = true, SetupWorkerEnabled = true, MoldFixtureToolEnabled = true, ReadyAfterEnabled = true, BatchResourcesEnabled = true, BatchRunsEnabled = true },
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, "Unknown scheduling profile.")
        };
}
