/*
 * Code-behind that connects a tabbed data table control to MainWindowViewModel. It keeps the tab
 * control and the view model's SelectedDataTableTab in step in both directions. Whenever the view
 * model's selected operation row changes, it scrolls the operations grid to that row. It also
 * sends grid double-clicks to the view model's open command and makes a right-clicked row the
 * selected one. At most one PropertyChanged subscription is held in _subscribedViewModel: it is
 * replaced when DataContext changes, dropped on Unloaded and restored on Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BasicScheduling.Application;
using BasicScheduling.Application.ViewModels;

namespace BasicScheduling.Desktop.Views;

public partial class DataTableView : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty IsWindowModeProperty =
        DependencyProperty.Register(nameof(IsWindowMode), typeof(bool), typeof(DataTableView), new PropertyMetadata(false));

    /// <summary>
    /// The model that ViewModel_PropertyChanged is attached to, or null when no handler is
    /// attached. Both the unsubscribe and Loaded paths check it, so a handler is never detached or
    /// attached twice.
    /// </summary>
    private MainWindowViewModel? _subscribedViewModel;

    public DataTableView()
    {
        InitializeComponent();
        DataContextChanged += DataTableView_DataContextChanged;
        // Detaches on unload so the view model's event does not keep this control alive, and
        // attaches again when the control is loaded back with the same DataContext.
        Unloaded += (_, _) => UnsubscribeFromViewModel();
        Loaded += (_, _) =>
        {
            // Subscribes only when Unloaded has cleared the field, so a subscription made earlier
            // by DataContextChanged is not doubled. It then reapplies the tab and scroll position,
            // because property changes made while the control was unloaded were not observed.
            if (_subscribedViewModel is null && ViewModel is { } viewModel)
            {
                _subscribedViewModel = viewModel;
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
                SyncSelectedTabFromViewModel();
                ScrollSelectedOperationIntoView();
            }
        };
    }

    public bool IsWindowMode
    {
        get => (bool)GetValue(IsWindowModeProperty);
        set => SetValue(IsWindowModeProperty, value);
    }

    /// <summary>
    /// Null for any other DataContext type, and every handler below then returns without doing
    /// anything.
    /// </summary>
    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    private void DataTableTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles, so selectors inside the tabs, such as the data grids, also
        // raise it here. The e.Source check keeps only changes made by the tab control itself.
        if (ViewModel is null || sender is not System.Windows.Controls.TabControl tabControl || !ReferenceEquals(e.Source, tabControl))
        {
            return;
        }

        // Index order must match the tab order in the XAML and the reverse mapping in
        // SyncSelectedTabFromViewModel; any unknown index falls back to Operations.
        ViewModel.SelectedDataTableTab = tabControl.SelectedIndex switch
        {
            1 => DataTableTab.Resources,
            2 => DataTableTab.WorkPackages,
            3 => DataTableTab.Dispatch,
            4 => DataTableTab.Capacity,
            5 => DataTableTab.History,
            6 => DataTableTab.Issues,
            7 => DataTableTab.Scenarios,
            8 => DataTableTab.Optimization,
            9 => DataTableTab.Progress,
            _ => DataTableTab.Operations
        };
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The command is checked first, so a double-click does nothing while the command cannot
        // execute.
        if (ViewModel?.OpenDataTableSelectionCommand.CanExecute(null) == true)
        {
            ViewModel.OpenDataTableSelectionCommand.Execute(null);
        }
    }

    private void DataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.DataGrid grid)
        {
            return;
        }

        // The original source is usually an element inside a cell, so the code climbs to the
        // enclosing row. A click on a header or an empty area finds no row and leaves the
        // selection unchanged.
        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row is null)
        {
            return;
        }

        // Selecting the row, making its item current and focusing it turns the right-clicked row
        // into the active one.
        row.IsSelected = true;
        grid.CurrentItem = row.Item;
        row.Focus();
    }

    private void DataTableView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaches from the previous model first, so a model that has been replaced no longer
        // drives this control.
        UnsubscribeFromViewModel();

        if (e.NewValue is not MainWindowViewModel viewModel)
        {
            return;
        }

        _subscribedViewModel = viewModel;
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Scrolls at once in case the new model already has a selected operation row.
        ScrollSelectedOperationIntoView();
    }

    private void UnsubscribeFromViewModel()
    {
        if (_subscribedViewModel is null)
        {
            return;
        }

        _subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _subscribedViewModel = null;
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Names are compared ordinally, and changes to any other property are ignored.
        if (string.Equals(e.PropertyName, nameof(MainWindowViewModel.SelectedOperationGridRow), StringComparison.Ordinal))
        {
            ScrollSelectedOperationIntoView();
        }
        else if (string.Equals(e.PropertyName, nameof(MainWindowViewModel.SelectedDataTableTab), StringComparison.Ordinal))
        {
            SyncSelectedTabFromViewModel();
        }
    }

    private void SyncSelectedTabFromViewModel()
    {
        if (ViewModel is null)
        {
            return;
        }

        // Inverse of the mapping in DataTableTabs_SelectionChanged; Operations and unknown
        // values map to tab 0.
        var expectedTabIndex = ViewModel.SelectedDataTableTab switch
        {
            DataTableTab.Resources => 1,
            DataTableTab.WorkPackages => 2,
            DataTableTab.Dispatch => 3,
            DataTableTab.Capacity => 4,
            DataTableTab.History => 5,
            DataTableTab.Issues => 6,
            DataTableTab.Scenarios => 7,
            DataTableTab.Optimization => 8,
            DataTableTab.Progress => 9,
            _ => 0
        };

        // Assigns only when the index differs. A user tab change writes the tab to the view model,
        // which raises PropertyChanged and comes back here, and the matching index ends that round
        // trip.
        if (DataTableTabs.SelectedIndex != expectedTabIndex)
        {
            DataTableTabs.SelectedIndex = expectedTabIndex;
        }
    }

    private void ScrollSelectedOperationIntoView()
    {
        var selectedRow = ViewModel?.SelectedOperationGridRow;
        if (selectedRow is null)
        {
            return;
        }

        // Runs at Background priority so the grid can finish updating after the change. The row is
        // captured now, and the Contains check skips scrolling if the row is no longer among the
        // grid's items by then.
        Dispatcher.BeginInvoke(() =>
        {
            if (!OperationsGrid.Items.Contains(selectedRow))
            {
                return;
            }

            OperationsGrid.ScrollIntoView(selectedRow);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Walks up the visual tree starting with the element itself, and up the logical tree from
    /// content elements such as the text of a hyperlink; returns null if no T is found or the
    /// input is null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            // Content elements have no visual parent, so the code follows their logical parent
            // instead.
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }
}
