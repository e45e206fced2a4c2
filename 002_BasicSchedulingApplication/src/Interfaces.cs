/*
 * Declares the application-layer contracts: a repository that loads and saves a ScheduleWorkspace
 * by path, a workspace service that holds the current workspace with validation, undo, redo and
 * import entry points, and narrower services for work packages, resources, tasks and teams.
 * BuildImportPreview returns an ImportPreviewResult, so a caller can show that preview before
 * choosing which Import methods to call. WorkspaceChanged is the only event declared in these
 * contracts.
 */
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

public interface IWorkspaceRepository
{
    ScheduleWorkspace Load(string path);
    void Save(string path, ScheduleWorkspace workspace);
}

public interface IWorkspaceService
{
    /// <summary>
    /// The only event here, so views showing CurrentWorkspace, Validation, CanUndo or CanRedo have
    /// this one signal to re-read them on.
    /// </summary>
    event EventHandler WorkspaceChanged;
    ScheduleWorkspace CurrentWorkspace { get; }
    string? CurrentWorkspacePath { get; }
    ValidationResult Validation { get; }
    bool CanUndo { get; }
    bool CanRedo { get; }
    /// <summary>
    /// The path defaults to null, and CurrentWorkspacePath is declared nullable, so callers must
    /// handle a workspace with no file location.
    /// </summary>
    void CreateNewWorkspace(string? path = null);
    void LoadDemoWorkspace(DemoWorkspaceKind kind);
    void OpenWorkspace(string path);
    /// <summary>
    /// Takes no path, unlike SaveWorkspaceAs, so where it writes depends on the service's own
    /// state.
    /// </summary>
    void SaveWorkspace();
    void SaveWorkspaceAs(string path);
    ImportPreviewResult BuildImportPreview(SequenceWorkbookImportData data, string sourceLabel);
    /// <summary>
    /// Each Import method takes one kind of row and returns an int; calendars, calendar exceptions
    /// and progress arrive as import-row types rather than domain entities.
    /// </summary>
    int ImportWorkPackages(IEnumerable<WorkPackage> workPackages);
    int ImportResources(IEnumerable<Resource> resources);
    int ImportResourceCalendars(IEnumerable<ResourceCalendarImportRow> rows);
    int ImportResourceCalendarExceptions(IEnumerable<ResourceCalendarExceptionImportRow> rows);
    int ImportTasks(IEnumerable<ScheduledTask> tasks);
    int ImportTaskProgress(IEnumerable<TaskProgressImportRow> rows);
    void Undo();
    void Redo();
}

public interface IWorkPackageService
{
    WorkPackage AddWorkPackage();
    WorkPackage CreateWorkPackageWithTasks(WorkPackageDraft draft);
    void SaveWorkPackage(WorkPackage workPackage);
    void RescheduleWorkPackage(string workPackageId);
}

public interface IResourceService
{
    Resource AddResource();
    Resource CreateResource(ResourceDraft draft);
    void SaveResource(Resource resource);
    void ArchiveResource(string resourceId);
}

public interface ITaskService
{
    ScheduledTask AddTask(string? workPackageId = null);
    void SaveTask(ScheduledTask task);
    void DeleteTask(string taskId);
    void MoveWorkPackageTask(string taskId, int direction);
    void MoveTask(string taskId, string resourceId, DateTimeOffset displayStart, bool reorderNeighbors, bool deferPersistence = false, bool deferRefresh = false);
    /// <summary>
    /// draggedTaskId and draggedDisplayStart identify and place one task of the group; the other
    /// ids in taskIds are passed alongside it.
    /// </summary>
    void MoveTaskGroup(IReadOnlyList<string> taskIds, string draggedTaskId, string resourceId, DateTimeOffset draggedDisplayStart, bool deferPersistence = false, bool deferRefresh = false);
    void MoveWorkPackage(string taskId, string resourceId, DateTimeOffset displayStart, ChainMoveMode mode, bool deferPersistence = false, bool deferRefresh = false);
    void UnscheduleTask(string taskId);
    /// <summary>
    /// Three of these variants share names with OptimizationRuleKind values.
    /// </summary>
    void ScheduleAll();
    void RescheduleAll();
    void ScheduleAllPrioritizeDueDate();
    void ScheduleAllMinimizeSetup();
    void ScheduleAllMinimizeSetupLookAhead();
    void UnscheduleAll();
}

public interface ITeamService
{
    Team AddTeam();
    void SaveTeam(Team team);
}
