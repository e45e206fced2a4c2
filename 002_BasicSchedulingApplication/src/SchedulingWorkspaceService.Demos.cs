/*
 * Builds one of six demo workspaces on a blank workspace and installs it through ReplaceWorkspace.
 * Each case fills in resources, work packages and tasks, plus teams or shared items where the demo
 * needs them, using the three helpers at the end of the file. Every date is an offset in days from
 * today's local midnight. A kind with no case still replaces the workspace, with a blank one whose
 * only change is the visible end.
 */
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

public sealed partial class SchedulingWorkspaceService
{
    /// <summary>
    /// Replaces the workspace with a small unsaved demo of the given kind. Every task starts
    /// unscheduled, and dates count from today so the demo never goes stale.
    /// </summary>
    public void LoadDemoWorkspace(DemoWorkspaceKind kind)
    {
        // DateTime.Today is local midnight, so every derived date is a midnight too: with today at
        // 00:00, today.AddDays(5) is midnight five days later.
        var today = new DateTimeOffset(DateTime.Today);
        var workspace = CreateBlankWorkspace();
        // A two-week window holds every demo due date, the latest of which is ten days out.
        workspace.ViewState.VisibleEnd = today.AddDays(14);

        switch (kind)
        {
            case DemoWorkspaceKind.ProductionScheduling:
                // Two mills share the "mill" tag, so the three mill tasks can go to either one.
                // The ALU and STEEL setup codes give the setup-minimising rules a changeover to
                // weigh there.
                workspace.Resources = [DemoResource("mill-1", "Mill 1", ResourceType.Machine, null, "mill"), DemoResource("mill-2", "Mill 2", ResourceType.Machine, null, "mill"), DemoResource("lathe-1", "Lathe 1", ResourceType.Machine, null, "turn")];
                workspace.WorkPackages = [DemoPackage("wo-1001", "Order 1001 Brackets", today.AddDays(5)), DemoPackage("wo-1002", "Order 1002 Shafts", today.AddDays(7))];
                // Each work package gets operations 1 and 2, so the task ids come out as
                // "wo-1001-1", "wo-1001-2" and so on.
                workspace.Tasks =
                [
                    DemoTask("wo-1001", 1, "Mill brackets", 120, "mill", setupCode: "ALU", quantity: 40),
                    DemoTask("wo-1001", 2, "Drill brackets", 60, "mill", setupCode: "ALU", quantity: 40),
                    DemoTask("wo-1002", 1, "Turn shafts", 150, "turn", setupCode: "STEEL", quantity: 25),
                    DemoTask("wo-1002", 2, "Mill keyways", 90, "mill", setupCode: "STEEL", quantity: 25)
                ];
                break;
            case DemoWorkspaceKind.TeamScheduling:
                // Only Mechanical is given a colour; Electrical keeps the default of its Team
                // object.
                workspace.Teams = [new Team { TeamId = "team-elec", Name = "Electrical" }, new Team { TeamId = "team-mech", Name = "Mechanical", Color = "#7A5C92" }];
                // Anna is the only resource tagged "testing" and Carla the only one tagged
                // "welding", so "Test panel" and "Weld frame" each have a single capable resource.
                workspace.Resources = [DemoResource("anna", "Anna", ResourceType.Individual, "team-elec", "electrical", "testing"), DemoResource("ben", "Ben", ResourceType.Individual, "team-elec", "electrical"), DemoResource("carla", "Carla", ResourceType.Individual, "team-mech", "mechanical", "welding"), DemoResource("dev", "Dev", ResourceType.Individual, "team-mech", "mechanical")];
                workspace.WorkPackages = [DemoPackage("job-1", "Panel Upgrade", today.AddDays(4)), DemoPackage("job-2", "Frame Repair", today.AddDays(6))];
                workspace.Tasks =
                [
                    DemoTask("job-1", 1, "Wire panel", 180, "electrical"),
                    DemoTask("job-1", 2, "Test panel", 60, "testing"),
                    DemoTask("job-2", 1, "Weld frame", 120, "welding"),
                    DemoTask("job-2", 2, "Assemble frame", 120, "mechanical")
                ];
                workspace.ViewState.GroupByTeam = true;
                break;
            case DemoWorkspaceKind.ProjectScheduling:
                workspace.Resources = [DemoResource("designer", "Designer", ResourceType.Individual, null, "design"), DemoResource("developer", "Developer", ResourceType.Individual, null, "build"), DemoResource("tester", "Tester", ResourceType.Individual, null, "test")];
                // The Build and Launch packages fall due after the earlier ones, at days 3, 7 and
                // 10.
                workspace.WorkPackages = [DemoPackage("design", "Design", today.AddDays(3)), DemoPackage("build", "Build", today.AddDays(7)), DemoPackage("launch", "Launch", today.AddDays(10))];
                // A predecessor id follows DemoTask's "package-operation" form. "design-2" names
                // Draw mockups and "build-2" names Build frontend, so Acceptance test waits on the
                // frontend and not on the backend.
                workspace.Tasks =
                [
                    DemoTask("design", 1, "Gather requirements", 240, "design"),
                    DemoTask("design", 2, "Draw mockups", 240, "design"),
                    DemoTask("build", 1, "Build backend", 480, "build", predecessorId: "design-2"),
                    DemoTask("build", 2, "Build frontend", 480, "build"),
                    DemoTask("launch", 1, "Acceptance test", 240, "test", predecessorId: "build-2"),
                    DemoTask("launch", 2, "Go live", 120, "build")
                ];
                break;
            case DemoWorkspaceKind.ServiceInstall:
                // The crews are of type Team but belong to no Team entry, because teamId is null
                // and this case defines no teams.
                workspace.Resources = [DemoResource("crew-north", "North Crew", ResourceType.Team, null, "install"), DemoResource("crew-south", "South Crew", ResourceType.Team, null, "install"), DemoResource("surveyor", "Site Surveyor", ResourceType.Individual, null, "survey")];
                // Passing an external id marks the package as coming from the CRM source, with
                // that id as both record id and display code.
                workspace.WorkPackages =
                [
                    DemoPackage("svc-001", "Customer Install Miller", today.AddDays(6), "EXT-001", readyAfter: today.AddDays(1)),
                    DemoPackage("svc-002", "Customer Install Okafor", today.AddDays(9), "EXT-002", readyAfter: today.AddDays(3))
                ];
                workspace.Tasks =
                [
                    DemoTask("svc-001", 1, "Site survey", 90, "survey"),
                    DemoTask("svc-001", 2, "Install unit", 240, "install"),
                    DemoTask("svc-002", 1, "Site survey", 90, "survey"),
                    DemoTask("svc-002", 2, "Install unit", 300, "install", dueDate: today.AddDays(8))
                ];
                break;
            case DemoWorkspaceKind.ReadinessConstraints:
                // No capability tags are given here, and the tasks below need none, so either line
                // can take any task.
                workspace.Resources = [DemoResource("line-1", "Assembly Line 1", ResourceType.WorkCenter, null), DemoResource("line-2", "Assembly Line 2", ResourceType.WorkCenter, null)];
                workspace.WorkPackages =
                [
                    DemoPackage("batch-a", "Batch A", today.AddDays(8), releaseDate: today.AddDays(1)),
                    DemoPackage("batch-b", "Batch B (awaiting material)", today.AddDays(10), releaseDate: today.AddDays(1), readyAfter: today.AddDays(3))
                ];
                // The readiness date can also sit on a single task: Batch A's Assemble waits until
                // day 2 although its package is ready earlier.
                workspace.Tasks =
                [
                    DemoTask("batch-a", 1, "Kit parts", 60),
                    DemoTask("batch-a", 2, "Assemble", 180, readyAfter: today.AddDays(2)),
                    DemoTask("batch-b", 1, "Kit parts", 60),
                    DemoTask("batch-b", 2, "Assemble", 180)
                ];
                break;
            case DemoWorkspaceKind.SharedResources:
                // Mold A has no capacity set here, while the test fixture is given a capacity of
                // 2.
                workspace.SharedItems =
                [
                    new SharedItem { SharedItemId = "mold-a", Name = "Mold A", Type = SharedItemType.Mold },
                    new SharedItem { SharedItemId = "fixture-1", Name = "Test Fixture", Type = SharedItemType.Fixture, Capacity = 2m }
                ];
                workspace.Resources = [DemoResource("press-1", "Press 1", ResourceType.Machine, null, "press"), DemoResource("press-2", "Press 2", ResourceType.Machine, null, "press"), DemoResource("bench-1", "Test Bench", ResourceType.WorkCenter, null, "test")];
                workspace.WorkPackages = [DemoPackage("lot-1", "Housing Lot 1", today.AddDays(5)), DemoPackage("lot-2", "Housing Lot 2", today.AddDays(7))];
                // Both lots need mold-a for molding and fixture-1 for testing, so the two lots
                // compete for the same shared items. For lot-1 operation 1 the requirement id
                // comes out as "lot-1-1-mold-a".
                workspace.Tasks =
                [
                    DemoTask("lot-1", 1, "Mold housings", 120, "press", needs: (RequirementKind.Mold, "mold-a")),
                    DemoTask("lot-1", 2, "Test housings", 60, "test", needs: (RequirementKind.Fixture, "fixture-1")),
                    DemoTask("lot-2", 1, "Mold housings", 120, "press", needs: (RequirementKind.Mold, "mold-a")),
                    DemoTask("lot-2", 2, "Test housings", 60, "test", needs: (RequirementKind.Fixture, "fixture-1"))
                ];
                break;
        }

        ReplaceWorkspace(workspace, null);
    }

    /// <summary>
    /// The params tags are copied into CapabilityTags; calling it with no tags gives an empty list.
    /// </summary>
    private static Resource DemoResource(string id, string name, ResourceType type, string? teamId, params string[] tags) =>
        new() { ResourceId = id, Name = name, Type = type, TeamId = teamId, CapabilityTags = [.. tags] };

    /// <summary>
    /// With no externalId, the three external fields stay null; with one, the source system is set
    /// to "CRM".
    /// </summary>
    private static WorkPackage DemoPackage(string id, string name, DateTimeOffset dueDate, string? externalId = null, DateTimeOffset? releaseDate = null, DateTimeOffset? readyAfter = null) =>
        new()
        {
            WorkPackageId = id,
            Name = name,
            DueDate = dueDate,
            ReleaseDate = releaseDate,
            ReadyAfter = readyAfter,
            ExternalSourceSystem = externalId is null ? null : "CRM",
            ExternalRecordId = externalId,
            ExternalDisplayCode = externalId
        };

    /// <summary>
    /// The task id is the package id and operation number, so predecessors can be named as
    /// "package-operation".
    /// </summary>
    private static ScheduledTask DemoTask(string workPackageId, int operation, string name, int minutes, string? tag = null, string? setupCode = null, decimal? quantity = null, string? predecessorId = null, DateTimeOffset? readyAfter = null, DateTimeOffset? dueDate = null, (RequirementKind Kind, string SharedItemId)? needs = null) =>
        new()
        {
            TaskId = $"{workPackageId}-{operation}",
            WorkPackageId = workPackageId,
            OperationNumber = operation,
            Name = name,
            DurationMinutes = minutes,
            RequiredCapabilityTags = tag is null ? [] : [tag],
            SetupCode = setupCode,
            PlannedQuantity = quantity,
            PredecessorTaskIds = predecessorId is null ? [] : [predecessorId],
            ReadyAfter = readyAfter,
            DueDate = dueDate,
            OperationRequirements = needs is { } need
                ? [new OperationRequirement { RequirementId = $"{workPackageId}-{operation}-{need.SharedItemId}", Kind = need.Kind, SharedItemId = need.SharedItemId }]
                : []
        };
}
