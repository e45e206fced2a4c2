// TEMPORARY: part-1 members not yet written; each is moved into SchedulingWorkspaceService.cs when done.
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

public sealed partial class SchedulingWorkspaceService
{
    public ImportPreviewResult BuildImportPreview(SequenceWorkbookImportData data, string sourceLabel) => throw new NotImplementedException();
    public int ImportWorkPackages(IEnumerable<WorkPackage> workPackages) => throw new NotImplementedException();
    public int ImportResources(IEnumerable<Resource> resources) => throw new NotImplementedException();
    public int ImportResourceCalendars(IEnumerable<ResourceCalendarImportRow> rows) => throw new NotImplementedException();
    public int ImportResourceCalendarExceptions(IEnumerable<ResourceCalendarExceptionImportRow> rows) => throw new NotImplementedException();
    public int ImportTasks(IEnumerable<ScheduledTask> tasks) => throw new NotImplementedException();
    public int ImportTaskProgress(IEnumerable<TaskProgressImportRow> rows) => throw new NotImplementedException();
    public WorkPackage AddWorkPackage() => throw new NotImplementedException();
    public WorkPackage CreateWorkPackageWithTasks(WorkPackageDraft draft) => throw new NotImplementedException();
    public void SaveWorkPackage(WorkPackage workPackage) => throw new NotImplementedException();
    public Resource AddResource() => throw new NotImplementedException();
    public Resource CreateResource(ResourceDraft draft) => throw new NotImplementedException();
    public void SaveResource(Resource resource) => throw new NotImplementedException();
    public void ArchiveResource(string resourceId) => throw new NotImplementedException();
    public Team AddTeam() => throw new NotImplementedException();
    public void SaveTeam(Team team) => throw new NotImplementedException();
    public ScheduledTask AddTask(string? workPackageId = null) => throw new NotImplementedException();
    public void SaveTask(ScheduledTask task) => throw new NotImplementedException();
    public void DeleteTask(string taskId) => throw new NotImplementedException();
    public void MoveWorkPackageTask(string taskId, int direction) => throw new NotImplementedException();
}
