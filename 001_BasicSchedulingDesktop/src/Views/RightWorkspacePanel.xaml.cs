/*
 * Forwards selection changes in the side panel's lists to MainWindowViewModel as ids. Each handler
 * reads its list's SelectedItem, checks its type and calls the matching Select method with the
 * item's id. A cleared selection or an item of another type is ignored, except in the work queue
 * list, which passes null on. Nothing is called when DataContext is not a MainWindowViewModel.
 */
using BasicScheduling.Application.ViewModels;

namespace BasicScheduling.Desktop.Views;

public partial class RightWorkspacePanel : System.Windows.Controls.UserControl
{
    public RightWorkspacePanel()
    {
        InitializeComponent();
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    /// <summary>
    /// A cleared selection clears the dependency preview too.
    /// </summary>
    private void WorkQueueList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The as cast also turns an item of any other type into null, which clears the preview in
        // the same way.
        ViewModel?.SelectWorkQueuePreview(WorkQueueList.SelectedItem as BasicScheduling.Application.WorkQueueItem);
    }

    private void ResourcesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ResourcesList.SelectedItem is BasicScheduling.Application.ScheduleRowModel row)
        {
            ViewModel?.SelectResource(row.ResourceId);
        }
    }

    private void WorkPackagesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (WorkPackagesList.SelectedItem is BasicScheduling.Domain.WorkPackage workPackage)
        {
            ViewModel?.SelectWorkPackage(workPackage.WorkPackageId);
        }
    }

    private void TeamsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (TeamsList.SelectedItem is BasicScheduling.Domain.Team team)
        {
            ViewModel?.SelectTeam(team.TeamId);
        }
    }

    /// <summary>
    /// Shared by the unscheduled and triage lists; both items carry the task id.
    /// </summary>
    private void TaskList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The direct cast requires the sender to be a ListBox; any other sender throws. Items of
        // neither type give null, and nothing is selected.
        var taskId = ((System.Windows.Controls.ListBox)sender).SelectedItem switch
        {
            BasicScheduling.Application.UnscheduledTaskCard card => card.TaskId,
            BasicScheduling.Application.TaskTriageItem item => item.TaskId,
            _ => null
        };
        if (taskId is not null)
        {
            ViewModel?.SelectTask(taskId);
        }
    }

    private void WorkPackageTasksList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only ScheduledTask items are forwarded, by their TaskId.
        if (WorkPackageTasksList.SelectedItem is BasicScheduling.Domain.ScheduledTask task)
        {
            ViewModel?.SelectWorkPackageTask(task.TaskId);
        }
    }
}
