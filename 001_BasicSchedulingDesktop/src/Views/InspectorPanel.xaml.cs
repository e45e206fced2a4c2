/*
 * Handles the inspector's two buttons. Unschedule passes the selected task's id to the view model
 * and does nothing when no task is selected. Focus only raises FocusSelectedTaskRequested, leaving
 * the focusing to any subscriber, and has no effect when there is none.
 */
using System.Windows;
using BasicScheduling.Application.ViewModels;

namespace BasicScheduling.Desktop.Views;

public partial class InspectorPanel : System.Windows.Controls.UserControl
{
    public InspectorPanel()
    {
        InitializeComponent();
    }

    public event EventHandler? FocusSelectedTaskRequested;

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    private void UnscheduleSelectedTask_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedTask is not null)
        {
            ViewModel.HandleUnschedule(ViewModel.SelectedTask.TaskId);
        }
    }

    private void FocusSelectedTask_Click(object sender, RoutedEventArgs e)
    {
        FocusSelectedTaskRequested?.Invoke(this, EventArgs.Empty);
    }
}
