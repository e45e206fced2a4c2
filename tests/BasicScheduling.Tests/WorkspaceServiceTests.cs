/*
 * Tests SchedulingWorkspaceService on its own: creating work packages and resources, Save As and
 * reopen, undo and redo written through to the file, reordering operations within a package, and a
 * dry-run import preview followed by the real import. QuickCreate builds a package of three
 * operations, and Find looks a task up by name with Single, so task names must be unique within a
 * test.
 */
using System.Text.Json;
using BasicScheduling.Application;
using BasicScheduling.Domain;
using BasicScheduling.Infrastructure;

namespace BasicScheduling.Tests;

public sealed class WorkspaceServiceTests : TempDirectoryTest
{
    /// <summary>
    /// Cut and Paint give no duration and take the draft default. Weld sets 90.
    /// </summary>
    private static WorkPackage QuickCreate(SchedulingWorkspaceService service) =>
        service.CreateWorkPackageWithTasks(new WorkPackageDraft
        {
            Name = "Order 7",
            Tasks = [new() { Name = "Cut" }, new() { Name = "Weld", DurationMinutes = 90 }, new() { Name = "Paint" }]
        });

    private static ScheduledTask Find(SchedulingWorkspaceService service, string name) =>
        service.CurrentWorkspace.Tasks.Single(task => task.Name == name);

    [Fact]
    public void NewEditSaveAsOpen_GivesSameWorkspaceAndRemembersPath()
    {
        var service = NewService();
        // Counts WorkspaceChanged events. The 5 checked below are the new workspace, the package,
        // the two resources and the successful Save As, so the failed Save As raises none.
        var changes = 0;
        service.WorkspaceChanged += (_, _) => changes++;
        service.CreateNewWorkspace();
        Assert.Null(service.CurrentWorkspacePath);

        var workPackage = QuickCreate(service);
        var tasks = service.CurrentWorkspace.Tasks.Where(task => task.WorkPackageId == workPackage.WorkPackageId).ToList();
        Assert.Equal(["Cut", "Weld", "Paint"], tasks.OrderBy(task => task.OperationNumber).Select(task => task.Name));
        // Operation numbers run 1 to 3 in draft order, and each task gets its own id.
        Assert.Equal([1, 2, 3], tasks.Select(task => task.OperationNumber).Order());
        Assert.Equal(3, tasks.Select(task => task.TaskId).Distinct().Count());

        // The new team name is trimmed. Tags split on ";" and ",", and the repeated "weld" is
        // dropped while first-seen order is kept. The 6 to 14 hours go to every day of the week.
        var resource = service.CreateResource(new ResourceDraft { Name = "Ann", NewTeamName = " Welders ", CapabilityTagsText = "weld; paint, weld", WorkdayStartHour = 6, WorkdayEndHour = 14 });
        var team = Assert.Single(service.CurrentWorkspace.Teams);
        Assert.Equal(("Welders", team.TeamId), (team.Name, resource.TeamId));
        Assert.Equal(["weld", "paint"], resource.CapabilityTags);
        Assert.All(resource.WeeklySchedule, day => Assert.Equal((6, 14), (day.StartHour, day.EndHour)));
        var ungrouped = service.CreateResource(new ResourceDraft { Name = "Bob" });
        Assert.Null(ungrouped.TeamId);
        Assert.NotEqual(resource.ResourceId, ungrouped.ResourceId);
        // Three history entries come from the package and the two resources, so the new workspace
        // adds none.
        Assert.Equal(3, service.CurrentWorkspace.ChangeHistory.Count);

        // A Save As that fails leaves no path behind for later edits to save to.
        var file = Path.Combine(TempDirectory, "file");
        File.WriteAllText(file, "");
        // The parent "directory" is a file, so Save As throws and leaves the path null.
        Assert.ThrowsAny<IOException>(() => service.SaveWorkspaceAs(Path.Combine(file, "plan.db")));
        Assert.Null(service.CurrentWorkspacePath);
        var path = Path.Combine(TempDirectory, "plan.db");
        service.SaveWorkspaceAs(path);
        Assert.Equal(path, service.CurrentWorkspacePath);
        Assert.Equal(5, changes);

        var reopened = NewService();
        reopened.OpenWorkspace(path);
        Assert.Equal(path, reopened.CurrentWorkspacePath);
        // Opening records the path as the last workspace in settings and starts with no undo
        // history.
        Assert.Equal(path, reopened.SettingsStore.LoadLastWorkspacePath());
        Assert.False(reopened.CanUndo);
        var saved = service.CurrentWorkspace;
        var opened = reopened.CurrentWorkspace;
        // Comparing JSON forms checks each collection field by field. History is compared as
        // sorted summaries, so its order is not tested.
        Assert.Equal(JsonSerializer.Serialize(saved.WorkPackages), JsonSerializer.Serialize(opened.WorkPackages));
        Assert.Equal(JsonSerializer.Serialize(saved.Teams), JsonSerializer.Serialize(opened.Teams));
        Assert.Equal(JsonSerializer.Serialize(saved.Resources), JsonSerializer.Serialize(opened.Resources));
        Assert.Equal(JsonSerializer.Serialize(saved.Tasks), JsonSerializer.Serialize(opened.Tasks));
        Assert.Equal(saved.ChangeHistory.Select(entry => entry.Summary).Order(), opened.ChangeHistory.Select(entry => entry.Summary).Order());
    }

    [Fact]
    public void UndoThenRedo_RestoresEditAndWritesTheFile()
    {
        var service = NewService();
        var path = Path.Combine(TempDirectory, "undo.db");
        // The workspace is created with a path, so edits and undo are written to that file.
        service.CreateNewWorkspace(path);
        var task = service.AddTask();
        task.Name = "Inspect";
        task.DurationMinutes = 45;
        service.SaveTask(task);
        // SaveTask stores its own copy, so later changes to the task object do not reach the
        // workspace.
        Assert.NotSame(task, Find(service, "Inspect"));

        service.Undo();
        // AddTask makes "New Task" with 60 minutes. The fresh repository load shows the undo was
        // also written to disk.
        Assert.Equal(60, Find(service, "New Task").DurationMinutes);
        Assert.True(service.CanRedo);
        Assert.Equal("New Task", new SqliteWorkspaceRepository().Load(path).Tasks.Single().Name);

        service.Redo();
        Assert.Equal(45, Find(service, "Inspect").DurationMinutes);
        Assert.False(service.CanRedo);
        Assert.Equal("Inspect", new SqliteWorkspaceRepository().Load(path).Tasks.Single().Name);
    }

    [Fact]
    public void MoveWorkPackageTask_SwapsWithNeighbourOnly()
    {
        var service = NewService();
        QuickCreate(service);
        var history = service.CurrentWorkspace.ChangeHistory.Count;

        // Paint at 3 moved up swaps with Weld at 2, giving 1, 3, 2.
        service.MoveWorkPackageTask(Find(service, "Paint").TaskId, -1);
        Assert.Equal((1, 3, 2), (Find(service, "Cut").OperationNumber, Find(service, "Weld").OperationNumber, Find(service, "Paint").OperationNumber));

        // Cut is already first, so the move changes nothing and adds no history: only the first
        // move counts.
        service.MoveWorkPackageTask(Find(service, "Cut").TaskId, -1);
        Assert.Equal(1, Find(service, "Cut").OperationNumber);
        Assert.Equal(history + 1, service.CurrentWorkspace.ChangeHistory.Count);

        // Deleting Cut renumbers the rest from 1: Weld 3 becomes 2 and Paint 2 becomes 1.
        service.DeleteTask(Find(service, "Cut").TaskId);
        Assert.Equal((2, 1), (Find(service, "Weld").OperationNumber, Find(service, "Paint").OperationNumber));
    }

    [Fact]
    public void ImportPreview_CountsRowsWithoutChanging_ThenApplyUpsertsAndUpdatesProgress()
    {
        var service = NewService();
        var laser = new Resource { ResourceId = "res-001", Name = "Laser", Type = ResourceType.Machine };
        var order = new WorkPackage { WorkPackageId = "wp-001", Name = "Order" };
        // Seeds the workspace by importing, with Notes and ReadyAfter set so the later import can
        // show they survive.
        var cut = new ScheduledTask { TaskId = "task-001", WorkPackageId = "wp-001", OperationNumber = 1, Name = "Cut", PlannedQuantity = 10, Notes = "keep", ReadyAfter = new DateTimeOffset(2026, 5, 1, 8, 0, 0, TimeSpan.Zero) };
        service.ImportResources([laser]);
        service.ImportWorkPackages([order]);
        service.ImportTasks([cut]);
        var history = service.CurrentWorkspace.ChangeHistory.Count;

        // A task row has no ready-after column.
        var cutRow = cut.Clone();
        cutRow.ReadyAfter = null;
        var renamed = laser.Clone();
        renamed.Name = "Laser 1";
        var updatedAt = new DateTimeOffset(2026, 5, 4, 12, 0, 0, TimeSpan.Zero);
        // Ids differ in case from the workspace (RES-002 vs res-002, TASK-001 vs task-001) yet
        // still match, so import ids are compared without case. res-002's calendar counts as
        // updated because RES-002 is added in the same import, and res-999 and task-777 match
        // nothing.
        var data = new SequenceWorkbookImportData
        {
            Resources = [renamed, new Resource { ResourceId = "RES-002", Name = "Press" }],
            ResourceCalendars =
            [
                new ResourceCalendarImportRow { ResourceId = "res-002", DayOfWeek = DayOfWeek.Monday, StartHour = 6, EndHour = 14 },
                new ResourceCalendarImportRow { ResourceId = "res-999", DayOfWeek = DayOfWeek.Monday }
            ],
            WorkPackages = [order.Clone()],
            Tasks = [cutRow, new ScheduledTask { TaskId = "task-002", WorkPackageId = "wp-404", Name = "Orphan" }],
            TaskProgress =
            [
                new TaskProgressImportRow { TaskId = "TASK-001", Status = ScheduledTaskStatus.InProgress, CompletedQuantity = 4, ProgressUpdatedAt = updatedAt, ProgressSource = "MES" },
                new TaskProgressImportRow { TaskId = "task-777", CompletedMinutes = 5 }
            ]
        };

        var preview = service.BuildImportPreview(data, "folder");
        Assert.Equal("folder", preview.SourceLabel);
        Assert.Equal(
            ["Resources: 1 added, 1 updated, 0 unchanged, 0 skipped", "Resource calendars: 0 added, 1 updated, 0 unchanged, 1 skipped",
             "Work packages: 0 added, 0 updated, 1 unchanged, 0 skipped", "Tasks: 1 added, 0 updated, 1 unchanged, 0 skipped",
             "Task progress: 0 added, 1 updated, 0 unchanged, 1 skipped"],
            preview.Sections.Select(section => section.SummaryText));
        Assert.Equal(3, preview.WarningCount);
        // The orphan task is still counted as added but carries a warning about its missing
        // package.
        Assert.Contains("unknown work package 'wp-404'", preview.Sections[3].Warnings.Single());
        Assert.True(preview.HasChanges);
        // The preview changes neither the resources nor the history.
        Assert.Equal("Laser", Assert.Single(service.CurrentWorkspace.Resources).Name);
        Assert.Equal(history, service.CurrentWorkspace.ChangeHistory.Count);

        // Each import returns the rows it applied: the unchanged work package and the unchanged
        // task row are counted too.
        Assert.Equal(2, service.ImportResources(data.Resources));
        Assert.Equal(1, service.ImportResourceCalendars(data.ResourceCalendars));
        Assert.Equal(1, service.ImportWorkPackages(data.WorkPackages));
        Assert.Equal(2, service.ImportTasks(data.Tasks));
        Assert.Equal(1, service.ImportTaskProgress(data.TaskProgress));

        var workspace = service.CurrentWorkspace;
        Assert.Equal(["Laser 1", "Press"], workspace.Resources.Select(resource => resource.Name));
        Assert.Equal((6, 14), (workspace.Resources[1].GetScheduleForDay(DayOfWeek.Monday).StartHour, workspace.Resources[1].GetScheduleForDay(DayOfWeek.Monday).EndHour));
        Assert.Equal(2, workspace.Tasks.Count);
        var progressed = Find(service, "Cut");
        // The progress row updates status, quantity, source and time but keeps Notes and
        // PlannedQuantity from the existing task.
        Assert.Equal((ScheduledTaskStatus.InProgress, 4m, 10m, "MES", "keep", updatedAt), (progressed.Status, progressed.CompletedQuantity, progressed.PlannedQuantity, progressed.ProgressSource, progressed.Notes, progressed.LastProgressUpdate));
        // ReadyAfter survives because the task row left it null.
        Assert.Equal(cut.ReadyAfter, progressed.ReadyAfter);
        // Each of the five import calls adds one history entry.
        Assert.Equal(history + 5, workspace.ChangeHistory.Count);
    }
}
