using BasicScheduling.Application;
using BasicScheduling.Infrastructure;

namespace BasicScheduling.Tests;

public class DemoWorkspaceTests
{
    [Fact]
    public void EveryDemoLoadsUnsavedValidAndSchedulable()
    {
        // The settings path is never written: demos have no workspace path to remember.
        var service = new SchedulingWorkspaceService(new SqliteWorkspaceRepository(), new JsonAppSettingsStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json")));
        foreach (var kind in Enum.GetValues<DemoWorkspaceKind>())
        {
            var changed = 0;
            service.WorkspaceChanged += Count;
            service.LoadDemoWorkspace(kind);
            service.WorkspaceChanged -= Count;

            Assert.Equal(1, changed);
            Assert.Null(service.CurrentWorkspacePath);
            Assert.False(service.CanUndo);
            Assert.DoesNotContain(service.Validation.Messages, message => message.Severity == "Error");
            Assert.NotEmpty(service.CurrentWorkspace.Resources);
            Assert.All(service.CurrentWorkspace.Tasks, task => Assert.False(task.IsScheduled));

            service.ScheduleAll();
            Assert.Contains(service.CurrentWorkspace.Tasks, task => task.IsScheduled);

            void Count(object? sender, EventArgs e) => changed++;
        }
    }
}
