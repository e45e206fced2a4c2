// TEMPORARY: demo data not yet written.
namespace BasicScheduling.Application;

public sealed partial class SchedulingWorkspaceService
{
    public void LoadDemoWorkspace(DemoWorkspaceKind kind) => throw new NotImplementedException();
}
