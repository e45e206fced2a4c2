// TEMPORARY: part-2 members not yet written; each is moved into SchedulingWorkspaceService.Scheduling.cs when done.
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

public sealed partial class SchedulingWorkspaceService
{
    public void RescheduleWorkPackage(string workPackageId) => throw new NotImplementedException();
    public void MoveTask(string taskId, string resourceId, DateTimeOffset displayStart, bool reorderNeighbors, bool deferPersistence = false, bool deferRefresh = false) => throw new NotImplementedException();
    public void MoveTaskGroup(IReadOnlyList<string> taskIds, string draggedTaskId, string resourceId, DateTimeOffset draggedDisplayStart, bool deferPersistence = false, bool deferRefresh = false) => throw new NotImplementedException();
    public void MoveWorkPackage(string taskId, string resourceId, DateTimeOffset displayStart, ChainMoveMode mode, bool deferPersistence = false, bool deferRefresh = false) => throw new NotImplementedException();
    public void UnscheduleTask(string taskId) => throw new NotImplementedException();
    public void ScheduleAll() => throw new NotImplementedException();
    public void RescheduleAll() => throw new NotImplementedException();
    public void ScheduleAllPrioritizeDueDate() => throw new NotImplementedException();
    public void ScheduleAllMinimizeSetup() => throw new NotImplementedException();
    public void ScheduleAllMinimizeSetupLookAhead() => throw new NotImplementedException();
    public void UnscheduleAll() => throw new NotImplementedException();
    public ScheduleWorkspace PreviewRescheduleAll(OptimizationRuleKind rule = OptimizationRuleKind.EarliestStart) => throw new NotImplementedException();
    public void ApplySchedulePreview(ScheduleWorkspace preview) => throw new NotImplementedException();
    public ScheduleSlotSuggestion? GetEarliestSlotSuggestion(string taskId) => throw new NotImplementedException();
    public string? GetPrimaryBlockingTaskId(string taskId) => throw new NotImplementedException();
    public IReadOnlyList<ScheduleBarModel> BuildBars() => throw new NotImplementedException();
    public IReadOnlyList<ValidationMessage> BuildTaskMessages(string taskId) => throw new NotImplementedException();
    public IReadOnlyList<ValidationMessage> BuildWorkPackageMessages(string workPackageId) => throw new NotImplementedException();
    public IReadOnlyList<WorkPackageKpiLine> BuildWorkPackageKpiLines(string workPackageId) => throw new NotImplementedException();
}
