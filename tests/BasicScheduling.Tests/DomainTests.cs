/*
 * Unit tests for the scheduling domain: placing work on a resource calendar, reordering a run,
 * workspace validation, duration rules, reservation capacity, benchmark scoring and profile
 * features. Every time comes from At, which pins dates to March 2026 at UTC+1. Tasks come from
 * NewTask. Each test builds its own objects and calls the engine directly, so no state carries
 * between tests.
 */
using BasicScheduling.Application;
using BasicScheduling.Domain;

namespace BasicScheduling.Tests;

public class DomainTests
{
    /// <summary>
    /// A fixed offset keeps the expected times the same whatever the local time zone of the
    /// machine.
    /// </summary>
    private static readonly TimeSpan Offset = TimeSpan.FromHours(1);

    // 2 March 2026 is a Monday.
    private static DateTimeOffset At(int day, int hour, int minute = 0) => new(2026, 3, day, hour, minute, 0, Offset);

    /// <summary>
    /// Giving a start fully places the task: the end is start plus minutes and the resource is
    /// assigned. Without a start it gets neither an end nor a resource, whatever resourceId says.
    /// </summary>
    private static ScheduledTask NewTask(string id, int minutes, DateTimeOffset? start = null, string? resourceId = "R1") => new()
    {
        TaskId = id,
        Name = id,
        DurationMinutes = minutes,
        ScheduledStart = start,
        ScheduledEnd = start?.AddMinutes(minutes),
        AssignedResourceId = start is null ? null : resourceId
    };

    [Fact]
    public void SchedulingEngine_PlacesTasksInsideWorkingHoursAndCalendarExceptions()
    {
        // No weekly schedule is set, so the default hours apply; the expectations below imply a
        // 08:00 to 17:00 working day.
        var resource = new Resource
        {
            ResourceId = "R1",
            Name = "Press",
            DateExceptions =
            [
                new ResourceDateException { Date = new DateTime(2026, 3, 3), IsWorkingDay = false },
                new ResourceDateException { Date = new DateTime(2026, 3, 4), IsWorkingDay = true, StartHour = 10, EndHour = 14 }
            ]
        };

        var first = NewTask("A", 60);
        // A request at 06:10, before the day opens, is moved to 08:00, and the task ends one hour
        // later.
        SchedulingEngine.ScheduleOnResource(first, resource, At(2, 6, 10));
        Assert.Equal((At(2, 8), At(2, 9)), (first.ScheduledStart!.Value, first.ScheduledEnd!.Value));
        Assert.Equal(("R1", ScheduledTaskStatus.Scheduled), (first.AssignedResourceId, first.Status));

        // After Monday's end hour the day off on Tuesday is skipped and Wednesday's short hours apply.
        Assert.Equal(At(4, 10), SchedulingEngine.AlignToWorkingTime(resource, At(2, 17, 30)));
        // Wednesday's exception opens 10:00 to 14:00. From a 09:00 request that leaves exactly 240
        // minutes, so 240 fits and 241 does not.
        Assert.True(SchedulingEngine.CanResourceFit(resource, At(4, 9), 240));
        Assert.False(SchedulingEngine.CanResourceFit(resource, At(4, 9), 241));

        // A different setup code puts the setup minutes in front of the scheduled start.
        var second = NewTask("B", 30);
        second.SetupCode = "blue";
        // Passing first as the preceding task lets the engine compare setup codes. Null against
        // "blue" differs, so the start moves 30 minutes past 09:00.
        SchedulingEngine.ScheduleOnResource(second, resource, first.ScheduledEnd!.Value, first);
        Assert.Equal(At(2, 9, 30), second.ScheduledStart);
        // The display start is where the setup begins, here first's 09:00 end, not the 09:30 run
        // start.
        Assert.Equal(At(2, 9), SchedulingEngine.GetDisplayStart(first, second));
    }

    [Fact]
    public void SchedulingEngine_ReorderRunPushesLaterTasksAndMovesOneThatDoesNotFitToTheNextWorkingDay()
    {
        var resource = new Resource { ResourceId = "R1", Name = "Press" };
        // Friday 6 March: A grows to five hours, so B and C must move behind it.
        var a = NewTask("A", 300, At(6, 8));
        // B's old 09:00 start lies inside A's new five-hour span, so the reorder must not keep it.
        var b = NewTask("B", 120, At(6, 9));
        var c = NewTask("C", 240, At(6, 13));
        (a.SetupCode, b.SetupCode, c.SetupCode) = ("X", "X", "Y");
        // The list is in reverse. The expected sequence A, B, C follows the original start times,
        // not list position.
        var workspace = new ScheduleWorkspace { Resources = [resource], Tasks = [c, b, a] };

        // Trace for C: after B it would take setup 15:00 to 15:30 and run until 19:30. That passes
        // the day's end, so the whole block moves to Monday: setup 08:00 to 08:30, run until
        // 12:30.
        SchedulingEngine.ReorderRun(workspace, resource, "A");

        // A keeps its 08:00 start and now ends at 13:00; sequence numbers restart at 1.
        Assert.Equal((At(6, 8), At(6, 13), 1), (a.ScheduledStart!.Value, a.ScheduledEnd!.Value, a.Sequence));
        Assert.Equal((At(6, 13), At(6, 15), 2), (b.ScheduledStart!.Value, b.ScheduledEnd!.Value, b.Sequence));
        // C with its 30 setup minutes would run past 17:00, so it starts on Monday after the weekend.
        Assert.Equal((At(9, 8, 30), At(9, 12, 30), 3), (c.ScheduledStart!.Value, c.ScheduledEnd!.Value, c.Sequence));
    }

    [Fact]
    public void ScheduleValidator_ReportsUnknownPredecessorCycleAndOverlap()
    {
        var orphan = NewTask("T1", 30);
        orphan.PredecessorTaskIds = ["ghost"];
        var left = NewTask("T2", 30);
        left.PredecessorTaskIds = ["T3"];
        var right = NewTask("T3", 30);
        right.PredecessorTaskIds = ["T2"];
        // T4 (08:00 to 10:00) and T5 (09:00 to 11:00) both sit on R1 by default and share one
        // hour.
        var workspace = new ScheduleWorkspace
        {
            Resources = [new Resource { ResourceId = "R1", Name = "Press" }],
            Tasks = [orphan, left, right, NewTask("T4", 120, At(2, 8)), NewTask("T5", 120, At(2, 9))]
        };

        var result = ScheduleValidator.ValidateWorkspace(workspace);

        // Missing predecessors and cycles are errors and overlaps are warnings. The two-task cycle
        // yields one message naming T2, not one message per member.
        Assert.Equal(
            [
                new ValidationMessage("Error", "Task 'T1' references unknown predecessor 'ghost'."),
                new ValidationMessage("Error", "Task dependency cycle detected involving 'T2'."),
                new ValidationMessage("Warning", "Tasks 'T4' and 'T5' overlap on resource 'R1'.")
            ],
            result.Messages);
        // DetectOverlaps needs only the task list and reports the shared span, 09:00 to 10:00.
        Assert.Equal(new OverlapInfo("R1", "T4", "T5", At(2, 9), At(2, 10)), ScheduleValidator.DetectOverlaps(workspace.Tasks).Single());
    }

    [Fact]
    public void DurationCalculator_CoversEachModeAndRefusesNegativeQuantity()
    {
        var calculator = new DurationCalculator();
        // The task's 75 minutes is the fallback ImportedEstimate uses when the rule carries no
        // estimate.
        var operation = new ScheduledTask { DurationMinutes = 75 };
        // Run keeps only the run minutes of the result and leaves setup aside.
        int Run(DurationRule rule, decimal quantity, decimal? rate = null) => calculator.Calculate(operation, quantity, rule, rate).RunMinutes;

        var fixedRule = new DurationRule { Mode = DurationMode.FixedMinutes, FixedMinutes = 45, SetupMinutes = 10 };
        // Fixed mode ignores the quantity of 3 and returns setup 10 plus run 45, which totals 55.
        Assert.Equal(new DurationCalculation(10, 45), calculator.Calculate(operation, 3, fixedRule));
        Assert.Equal(55, calculator.Calculate(operation, 3, fixedRule).TotalMinutes);
        // 7 pieces at 1.5 minutes is 10.5 minutes, which comes back as 11.
        Assert.Equal(11, Run(new DurationRule { Mode = DurationMode.MinutesPerPiece, MinutesPerPiece = 1.5m }, 7));
        // 45 pieces at 40 per hour is 67.5 minutes, which comes back as 68.
        Assert.Equal(68, Run(new DurationRule { Mode = DurationMode.PiecesPerHour, PiecesPerHour = 40 }, 45));
        var rateRule = new DurationRule { Mode = DurationMode.ResourceRate, ResourceRate = 10 };
        // 30 units at the rule's rate of 10 per hour take 3 hours, or 180 minutes. A passed rate
        // of 20 overrides the rule and halves this to 90.
        Assert.Equal((180, 90), (Run(rateRule, 30), Run(rateRule, 30, 20)));
        var batchRule = new DurationRule { Mode = DurationMode.Batch, BatchCapacity = 10, BatchMinutes = 40 };
        // 25 pieces need three batches of 10, so 3 × 40 = 120 minutes; a quantity of zero needs no
        // batch.
        Assert.Equal((120, 0), (Run(batchRule, 25), Run(batchRule, 0)));
        // ImportedEstimate uses the rule's 50 when it is set, and otherwise the task's 75.
        Assert.Equal((75, 50), (Run(new DurationRule { Mode = DurationMode.ImportedEstimate }, 1), Run(new DurationRule { Mode = DurationMode.ImportedEstimate, ImportedEstimateMinutes = 50 }, 1)));

        var error = Assert.Throws<ArgumentOutOfRangeException>(() => calculator.Calculate(operation, -1, fixedRule));
        Assert.Equal("quantity", error.ParamName);
        // A PiecesPerHour rule with no rate set is refused with the same exception type.
        Assert.Throws<ArgumentOutOfRangeException>(() => Run(new DurationRule { Mode = DurationMode.PiecesPerHour }, 5));
    }

    [Fact]
    public void ReservationChecker_AllowsExactCapacityAndReportsConflictsBeyondIt()
    {
        var checker = new ReservationChecker();
        // Every booking falls on Monday 2 March, so only the hours vary between them.
        ScheduleReservation Reserve(string item, int fromHour, int toHour) =>
            new() { ConstrainedItemId = item, Start = At(2, fromHour), End = At(2, toHour) };
        var proposed = Reserve("MOLD-1", 9, 11);
        var existing = new List<ScheduleReservation> { Reserve("mold-1", 8, 10), Reserve("MOLD-1", 11, 12), Reserve("MOLD-2", 9, 11) };

        // Only the first overlaps the same item (ids ignore case, intervals are half-open): 1 + 1 fills capacity 2.
        Assert.True(checker.CanReserve(proposed, existing, capacity: 2));

        // The 10:00 to 11:00 booking also overlaps the 09:00 to 11:00 proposal. Two existing
        // bookings plus the proposal exceed capacity 2.
        var third = Reserve("MOLD-1", 10, 11);
        existing.Add(third);
        Assert.False(checker.CanReserve(proposed, existing, capacity: 2));
        // Only the conflicting same-item bookings come back, in the order of the existing list.
        Assert.Equal([existing[0], third], checker.FindConflicts(proposed, existing, capacity: 2));
    }

    [Fact]
    public void SchedulingBenchmarkScorer_ScoresLatenessMakespanAndPrecedence()
    {
        // A runs on R1 from 08:00 to 10:00. B runs on R2 from 09:00 to 11:00, so the two cannot
        // overlap on one resource.
        var first = NewTask("A", 120, At(2, 8));
        var second = NewTask("B", 120, At(2, 9), "R2");
        (first.WorkPackageId, first.OperationNumber) = ("WP1", 1);
        // B is operation 2 of the same package, so it depends on A; its own due date wins over the package's.
        (second.WorkPackageId, second.OperationNumber, second.DueDate) = ("WP1", 2, At(2, 12));
        // The package id "wp1" differs in case from the tasks' "WP1", yet A still takes its 09:30
        // due date, so the lookup ignores case.
        var workspace = new ScheduleWorkspace
        {
            WorkPackages = [new WorkPackage { WorkPackageId = "wp1", Name = "Order", DueDate = At(2, 9, 30) }],
            Tasks = [first, second, NewTask("C", 30)]
        };

        var score = SchedulingBenchmarkScorer.Score(workspace);

        // Trace: A ends at 10:00 against 09:30, 30 minutes late. B ends at 11:00, before its own
        // 12:00. Scheduled work spans 08:00 to 11:00, which is 180 minutes. C has no start, so it
        // counts as unscheduled. B starts before A ends, which is one precedence violation, and
        // the data is reported as not feasible.
        Assert.Equal(new BenchmarkScore(
            FeasibleData: false,
            MaximumTardinessMinutes: 30,
            TotalTardinessMinutes: 30,
            LateTaskCount: 1,
            MakespanMinutes: 180,
            UnscheduledTaskCount: 1,
            OverlapCount: 0,
            PrecedenceViolationCount: 1), score);
        // Against the MakespanMinutes objective, a score equal to the known best of 180 counts as
        // meeting it.
        Assert.True(SchedulingBenchmarkScorer.MeetsKnownBest(new SchedulingBenchmarkDefinition { Objective = "MakespanMinutes", KnownBestScore = 180 }, score));
    }

    [Fact]
    public void SchedulingProfileFactory_ReadinessProfileTurnsOnReadinessAndRates()
    {
        // The Readiness profile enables duration rules and quantity rates and shows only the
        // readiness section of the three checked here.
        var features = new SchedulingProfileFactory().Create(SchedulingProfile.Readiness);

        Assert.Equal(SchedulingProfile.Readiness, features.Profile);
        Assert.False(features.FixedDurationOnly);
        Assert.True(features.DurationRulesEnabled && features.QuantityRateEnabled && features.ShouldShowReadinessSection);
        Assert.False(features.ShouldShowSharedItemsSection || features.ShouldShowBatchSection);
    }
}
