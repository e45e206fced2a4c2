/*
 * Runs the scheduling service against a small fixed plan that is rebuilt for each test on the base
 * class's real repository and settings file. CreateService lays out a mill with the Monday off, a
 * round-the-clock lathe, two work packages and five tasks, including one ready-after time and one
 * explicit predecessor. Each test then schedules, moves, previews or asks for slots, and checks
 * placements, undo availability, WorkspaceChanged counts and validation messages. The small
 * helpers read tasks back from CurrentWorkspace, so every assertion sees the service's live state.
 */
using BasicScheduling.Application;
using BasicScheduling.Domain;

namespace BasicScheduling.Tests;

public sealed class SchedulingServiceTests : TempDirectoryTest
{
    // Monday 2030-01-07 is a day off for the mill, so mill work starts on Tuesday.
    private static readonly DateTimeOffset Monday = new(2030, 1, 7, 8, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset Tuesday = Monday.AddDays(1);
    private static readonly DateTimeOffset Thursday = Monday.AddDays(3);
    /// <summary>
    /// Two packages (mill then lathe), setup codes A and B on the mill, a standalone mill task
    /// ready only at Tuesday 10:45, and l2 also waiting for m1. The lathe works round the clock
    /// (end hour 24).
    /// </summary>
    private SchedulingWorkspaceService CreateService()
    {
        var service = NewService();
        var workspace = service.CurrentWorkspace;
        workspace.ViewState.VisibleStart = Monday;
        workspace.ViewState.VisibleEnd = Monday.AddDays(7);
        // The date exception on the Monday is why the first mill run in every variant starts on
        // Tuesday. The lathe's 0-to-24 schedule lets lathe work follow a mill run at any hour.
        workspace.Resources.Add(new Resource { ResourceId = "mill", Name = "Mill", CapabilityTags = ["mill"], DateExceptions = [new ResourceDateException { Date = Monday.Date }] });
        workspace.Resources.Add(new Resource { ResourceId = "lathe", Name = "Lathe", CapabilityTags = ["lathe"], WeeklySchedule = Resource.CreateUniformWeeklySchedule(0, 24) });
        // wp1 is due Thursday 17:00 and wp2 Wednesday 12:00, so wp2 comes first whenever due dates
        // drive the order.
        workspace.WorkPackages.Add(new WorkPackage { WorkPackageId = "wp1", Name = "Order 1", DueDate = Thursday.AddHours(9) });
        workspace.WorkPackages.Add(new WorkPackage { WorkPackageId = "wp2", Name = "Order 2", DueDate = Monday.AddDays(2).AddHours(4) });
        // Mill tasks run 120 minutes and lathe tasks 60. m1 and m3 share setup code A and m2 uses
        // B, so putting m2 between two A runs costs an extra setup change.
        workspace.Tasks.AddRange(
        [
            CreateTask("m1", "mill", "A", "wp1", 1),
            CreateTask("m2", "mill", "B", "wp2", 1),
            CreateTask("m3", "mill", "A", null, 0),
            CreateTask("l1", "lathe", null, "wp1", 2),
            CreateTask("l2", "lathe", null, "wp2", 2)
        ]);
        // 165 minutes after Tuesday 08:00 is 10:45. m2's run could already start at 10:30 (m1 ends
        // 10:00, plus 30 setup minutes), and that gap is what separates the earliest-start order
        // from the setup-grouping order.
        Find(service, "m3").ReadyAfter = Tuesday.AddMinutes(165);
        // Find returns the task held by the workspace, so this predecessor is seen by every later
        // call on the service.
        Find(service, "l2").PredecessorTaskIds = ["m1"];
        return service;
    }

    private static ScheduledTask CreateTask(string id, string capability, string? setupCode, string? workPackageId, int operation) => new()
    {
        TaskId = id,
        Name = id,
        DurationMinutes = capability == "mill" ? 120 : 60,
        RequiredCapabilityTags = [capability],
        SetupCode = setupCode,
        WorkPackageId = workPackageId,
        OperationNumber = operation
    };

    private static ScheduledTask Find(SchedulingWorkspaceService service, string id) => service.CurrentWorkspace.Tasks.Single(task => task.TaskId == id);

    /// <summary>
    /// Unplaced mill tasks have no assigned resource and drop out, so only placed mill tasks are
    /// listed, by start.
    /// </summary>
    private static IEnumerable<string> MillOrder(SchedulingWorkspaceService service) =>
        service.CurrentWorkspace.Tasks.Where(task => task.AssignedResourceId == "mill").OrderBy(task => task.ScheduledStart).Select(task => task.TaskId);

    /// <summary>
    /// One string per task in workspace order, in round-trip O format, so offset differences also
    /// make two snapshots unequal.
    /// </summary>
    private static List<string> Placements(SchedulingWorkspaceService service) =>
        service.CurrentWorkspace.Tasks.Select(task => $"{task.TaskId} {task.AssignedResourceId} {task.ScheduledStart:O} {task.ScheduledEnd:O}").ToList();

    [Fact]
    public void ScheduleAllVariantsFollowThePlacementRulesInTheirRuleOrder()
    {
        // Each case pairs a scheduling entry point with the mill order it must produce from the
        // same starting plan.
        var cases = new (Action<SchedulingWorkspaceService> Run, string[] MillOrder)[]
        {
            // Earliest start: m2 can run at 10:30 after setup, m3 is not ready before 10:45.
            (service => service.ScheduleAll(), ["m1", "m2", "m3"]),
            // Order 2 is due first; m3 has no due date.
            (service => service.ScheduleAllPrioritizeDueDate(), ["m2", "m1", "m3"]),
            // Setup code A is kept together even though m3 has to wait for its ready time.
            (service => service.ScheduleAllMinimizeSetup(), ["m1", "m3", "m2"]),
            (service => service.ScheduleAllMinimizeSetupLookAhead(), ["m1", "m3", "m2"])
        };

        foreach (var (run, millOrder) in cases)
        {
            // A new service for each case, because every pass changes the workspace in place.
            var service = CreateService();
            var changes = 0;
            service.WorkspaceChanged += (_, _) => changes++;
            run(service);

            // A whole pass must raise WorkspaceChanged once and leave an undoable step, however
            // many tasks it places.
            Assert.Equal(1, changes);
            Assert.True(service.CanUndo);
            Assert.Equal(millOrder, MillOrder(service));
            // In this plan each task's single capability tag equals the id of its only capable
            // resource, so this checks that every task, lathe ones included, landed there.
            Assert.All(service.CurrentWorkspace.Tasks, task => Assert.Equal(task.RequiredCapabilityTags[0], task.AssignedResourceId));
            // Working time, one day per task, setup in front without overlaps, predecessors first.
            Assert.Empty(service.Validation.Messages);
            // Whichever task is first begins Tuesday 08:00, the first working moment after the
            // Monday exception.
            Assert.Equal(Tuesday, Find(service, millOrder[0]).ScheduledStart);
            Assert.True(Find(service, "m3").ScheduledStart >= Find(service, "m3").ReadyAfter);
            Assert.True(Find(service, "l2").ScheduledStart >= Find(service, "m1").ScheduledEnd);
        }

        // The bar starts at the display start, with the 30 setup minutes before the run.
        var earliest = CreateService();
        earliest.ScheduleAll();
        var bar = earliest.BuildBars().Single(candidate => candidate.TaskId == "m2");
        // Trace: m1 runs 08:00 to 10:00 with code A. m2 needs code B, so its bar opens at 10:00
        // and its run at 10:30.
        Assert.Equal((Tuesday.AddHours(2), Tuesday.AddMinutes(150)), (bar.Start, bar.RunStart));
    }

    [Fact]
    public void RescheduleAllKeepsPinnedTasksAndEqualsAnAppliedPreview()
    {
        // Wednesday 09:00, one hour into the working day.
        var wednesdayNine = Monday.AddDays(2).AddHours(1);
        SchedulingWorkspaceService Prepare()
        {
            var service = CreateService();
            var mill = service.CurrentWorkspace.Resources[0];
            // These placements are written straight onto the tasks; the CanUndo check on the
            // previewed copy below shows no undo step exists afterwards.
            SchedulingEngine.ScheduleOnResource(Find(service, "m3"), mill, wednesdayNine);
            Find(service, "m3").IsPinned = true;
            SchedulingEngine.ScheduleOnResource(Find(service, "m1"), mill, Thursday);
            // m1 is parked on Thursday and on hold, so the pass must move it back to Tuesday 08:00
            // without resetting its status.
            Find(service, "m1").Status = ScheduledTaskStatus.OnHold;
            return service;
        }

        var direct = Prepare();
        direct.RescheduleAll();
        // The pinned m3 keeps Wednesday 09:00 even though it would otherwise fit on Tuesday.
        Assert.Equal(wednesdayNine, Find(direct, "m3").ScheduledStart);
        Assert.Equal((Tuesday, ScheduledTaskStatus.OnHold), (Find(direct, "m1").ScheduledStart, Find(direct, "m1").Status));
        Assert.Empty(direct.Validation.Messages);

        var previewed = Prepare();
        var before = Placements(previewed);
        var preview = previewed.PreviewRescheduleAll();
        // A preview leaves live placements untouched and records nothing to undo. Applying it
        // commits one step that a single Undo reverts.
        Assert.Equal(before, Placements(previewed));
        Assert.False(previewed.CanUndo);
        previewed.ApplySchedulePreview(preview);
        Assert.Equal(Placements(direct), Placements(previewed));
        previewed.Undo();
        Assert.Equal(before, Placements(previewed));

        direct.UnscheduleAll();
        Assert.DoesNotContain(direct.CurrentWorkspace.Tasks, task => task.IsScheduled);
    }

    [Fact]
    public void MoveTaskAlignsToWorkingTimeAndRefusesBrokenRules()
    {
        var service = CreateService();
        var changes = 0;
        service.WorkspaceChanged += (_, _) => changes++;

        // Both refusals throw and change nothing: m1 stays unscheduled and no undo step is
        // recorded.
        var error = Assert.Throws<InvalidOperationException>(() => service.MoveTask("m1", "lathe", Tuesday, false));
        Assert.Contains("capability 'mill'", error.Message);
        // Freezing through Tuesday 12:00 covers the requested 08:00 start.
        service.CurrentWorkspace.ViewState.FrozenUntil = Tuesday.AddHours(4);
        error = Assert.Throws<InvalidOperationException>(() => service.MoveTask("m1", "mill", Tuesday, false));
        Assert.Contains("frozen zone", error.Message);
        Assert.False(Find(service, "m1").IsScheduled);
        Assert.False(service.CanUndo);

        // Deferred drop: aligned from 06:00 to the 08:00 day start, undo recorded, no event.
        var wednesday = Monday.AddDays(2);
        service.MoveTask("m1", "mill", wednesday.AddHours(-2), false, true, true);
        Assert.Equal(wednesday, Find(service, "m1").ScheduledStart);
        Assert.True(service.CanUndo);
        Assert.Equal(0, changes);

        // Dropped onto m1 with reorder: m2 follows m1 after its setup instead of overlapping it.
        service.MoveTask("m2", "mill", wednesday, true);
        Assert.Equal(wednesday.AddMinutes(150), Find(service, "m2").ScheduledStart);
        // Only this move counts; the deferred drop above raised no event.
        Assert.Equal(1, changes);
        Assert.DoesNotContain(service.Validation.Messages, message => message.Message.Contains("overlap"));
    }

    [Fact]
    public void ChainAndGroupMovesCarryTheOtherTasks()
    {
        var service = CreateService();
        service.ScheduleAll();
        // Moving forward from m1's start carries the later operation along: l1 starts exactly at
        // m1's end.
        service.MoveWorkPackage("m1", "mill", Thursday, ChainMoveMode.ForwardFromStart);
        Assert.Equal(Thursday, Find(service, "m1").ScheduledStart);
        Assert.Equal(Find(service, "m1").ScheduledEnd, Find(service, "l1").ScheduledStart);

        // Friday 14:00. Moving backward from finish anchors l2's start there and ends the earlier
        // operation m2 at that same instant.
        var fridayTwo = Monday.AddDays(4).AddHours(6);
        service.MoveWorkPackage("l2", "lathe", fridayTwo, ChainMoveMode.BackwardFromFinish);
        Assert.Equal(fridayTwo, Find(service, "l2").ScheduledStart);
        Assert.Equal(fridayTwo, Find(service, "m2").ScheduledEnd);
        // An earlier operation that cannot finish in time after its ready-after date stays unscheduled.
        Find(service, "m2").ReadyAfter = fridayTwo.AddHours(-1);
        service.MoveWorkPackage("l2", "lathe", fridayTwo, ChainMoveMode.BackwardFromFinish);
        Assert.False(Find(service, "m2").IsScheduled);

        var grouped = CreateService();
        grouped.ScheduleAll();
        // Bar starts include any setup in front of the run, so the offset is measured between what
        // the board shows.
        TimeSpan Offset() => grouped.BuildBars().Single(bar => bar.TaskId == "m3").Start - grouped.BuildBars().Single(bar => bar.TaskId == "m1").Start;
        var offset = Offset();
        // The anchor m1 lands on Thursday and m3 keeps its distance to m1.
        grouped.MoveTaskGroup(["m1", "m3"], "m1", "mill", Thursday);
        Assert.Equal(Thursday, grouped.BuildBars().Single(bar => bar.TaskId == "m1").Start);
        Assert.Equal(offset, Offset());
    }

    [Fact]
    public void SlotSuggestionAndBlockingTaskFollowPredecessors()
    {
        var service = CreateService();
        // l1 lists no predecessors, yet m1 is reported, so the earlier operation of wp1 blocks it.
        // While blocked, l1 gets no slot.
        Assert.Equal("m1", service.GetPrimaryBlockingTaskId("l1"));
        Assert.Null(service.GetEarliestSlotSuggestion("l1"));

        var slot = service.GetEarliestSlotSuggestion("m1")!;
        // m1 needs no setup in front, so the display start and the run start are the same moment.
        Assert.Equal(("mill", "Mill", Tuesday, Tuesday), (slot.ResourceId, slot.ResourceName, slot.DisplayStart, slot.RunStart));
        service.MoveTask("m1", slot.ResourceId, slot.DisplayStart, false);
        Assert.Null(service.GetPrimaryBlockingTaskId("l1"));
        // With m1 placed, l1 can start at m1's end, Tuesday 10:00. m1 gets no suggestion because
        // it is already scheduled.
        Assert.Equal(Tuesday.AddHours(2), service.GetEarliestSlotSuggestion("l1")!.RunStart);
        Assert.Null(service.GetEarliestSlotSuggestion("m1"));

        // An unknown predecessor blocks too; the messages and KPI lines report on the task and package.
        Find(service, "l1").PredecessorTaskIds = ["ghost"];
        Assert.Equal("ghost", service.GetPrimaryBlockingTaskId("l1"));
        Assert.Contains(service.BuildTaskMessages("l1"), message => message.Message.Contains("unknown predecessor 'ghost'"));
        Assert.Equal(service.BuildTaskMessages("l1"), service.BuildWorkPackageMessages("wp1"));
        // wp1 has m1 placed and l1 not, which gives "1 of 2".
        Assert.Contains(new WorkPackageKpiLine("Scheduled", "1 of 2"), service.BuildWorkPackageKpiLines("wp1"));
    }

    [Fact]
    public void PlacementKeepsSharedItemsWithinCapacity()
    {
        var service = NewService();
        service.LoadDemoWorkspace(DemoWorkspaceKind.SharedResources);
        service.ScheduleAll();
        var (first, second) = (Find(service, "lot-1-1"), Find(service, "lot-2-1"));
        // The two runs must not overlap, in either order.
        Assert.True(first.ScheduledEnd <= second.ScheduledStart || second.ScheduledEnd <= first.ScheduledStart);

        // Mold A (capacity 1) is free again only when the other molding ends.
        service.UnscheduleTask("lot-2-1");
        // With lot-2-1 removed, its earliest slot opens right at lot-1-1's end.
        Assert.Equal(first.ScheduledEnd, service.GetEarliestSlotSuggestion("lot-2-1")!.RunStart);

        // A run of no length needs no room.
        Find(service, "lot-2-1").DurationMinutes = 0;
        service.ScheduleAll();
        Assert.True(Find(service, "lot-2-1").IsScheduled);
    }

    [Fact]
    public void SavedWorkdayHoursApplyToPlacement()
    {
        var service = CreateService();
        var mill = service.CurrentWorkspace.Resources[0].Clone();
        mill.WorkdayStartHour = 6;
        // The edit is made on a clone and reaches the workspace only through SaveResource. The
        // suggestion then starts two hours earlier, at Tuesday 06:00.
        service.SaveResource(mill);
        Assert.Equal(Tuesday.AddHours(-2), service.GetEarliestSlotSuggestion("m1")!.RunStart);
    }
}
