/*
 * Loads every demo workspace kind into one shared service. Each must arrive unsaved, with no undo
 * history, no error messages, at least one resource and no scheduled task, and must raise exactly
 * one change event. ScheduleAll must then place at least one task.
 */
using BasicScheduling.Application;

namespace BasicScheduling.Tests;

public class DemoWorkspaceTests : TempDirectoryTest
{
    [Fact]
    public void EveryDemoLoadsUnsavedValidAndSchedulable()
    {
        var service = NewService();
        foreach (var kind in Enum.GetValues<DemoWorkspaceKind>())
        {
            var changed = 0;
            // The handler is attached only around the load, so ScheduleAll below is not counted.
            // It is a local function so that the same delegate can be removed again.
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
