using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field becomes a public property with a capitalised first letter,
    /// such as IsTaskProgressDialogOpen, that raises change notifications. Writing the field
    /// directly skips them, so set the property.
    /// </summary>
    [ObservableProperty]
    private bool isTaskProgressDialogOpen;

    [ObservableProperty]
    private string taskProgressDialogTaskId = string.Empty;

    [ObservableProperty]
    private string taskProgressDialogTitle = string.Empty;

    [ObservableProperty]
    private ScheduledTaskStatus taskProgressDialogStatus = ScheduledTaskStatus.Planned;

    /// <summary>
    /// Quantity, minute and time inputs are kept as raw strings, so they hold whatever was typed.
    /// Nothing here converts them.
    /// </summary>
    [ObservableProperty]
    private string taskProgressPlannedQuantityText = string.Empty;

    [ObservableProperty]
    private string taskProgressCompletedQuantityText = string.Empty;

    [ObservableProperty]
    private string taskProgressCompletedMinutesText = string.Empty;

    [ObservableProperty]
    private string taskProgressActualStartText = string.Empty;

    [ObservableProperty]
    private string taskProgressActualEndText = string.Empty;

    [ObservableProperty]
    private string taskProgressSourceText = string.Empty;

    [ObservableProperty]
    private string taskProgressNotesText = string.Empty;

    [ObservableProperty]
    private string taskProgressValidationMessage = string.Empty;

    [ObservableProperty]
    private bool isImportPreviewOpen;

    [ObservableProperty]
    private string importPreviewSourceLabel = "No import preview loaded.";

    [ObservableProperty]
    private string importPreviewSummaryText = "Load an ERP-shaped export to review the mapping before applying a future planning refresh.";

    [ObservableProperty]
    private string importPreviewWarningText = string.Empty;

    [ObservableProperty]
    private bool isDataTableMode;

    [ObservableProperty]
    private DataTableTab selectedDataTableTab = DataTableTab.Operations;

    [ObservableProperty]
    private DataTableFilter selectedDataTableFilter = DataTableFilter.All;

    [ObservableProperty]
    private string dataTableSearchText = string.Empty;

    /// <summary>
    /// Null means no row is selected for that grid.
    /// </summary>
    [ObservableProperty]
    private OperationGridRow? selectedOperationGridRow;

    [ObservableProperty]
    private DispatchGridRow? selectedDispatchGridRow;

    [ObservableProperty]
    private WorkPackageGridRow? selectedWorkPackageGridRow;

    [ObservableProperty]
    private ResourceGridRow? selectedResourceGridRow;

    [ObservableProperty]
    private CapacityGridRow? selectedCapacityGridRow;

    [ObservableProperty]
    private ScenarioGridRow? selectedScenarioGridRow;

    [ObservableProperty]
    private OptimizationScoreGridRow? selectedOptimizationScoreGridRow;

    /// <summary>
    /// This uses the same row type as the operations selection but is a separate field.
    /// </summary>
    [ObservableProperty]
    private OperationGridRow? selectedProgressGridRow;

    [ObservableProperty]
    private WorkQueueItem? selectedIssueGridRow;

    [ObservableProperty]
    private bool isRelatedWorkViewActive;

    /// <summary>
    /// Both ids are nullable; null means none is set.
    /// </summary>
    [ObservableProperty]
    private string? relatedWorkViewWorkPackageId;

    [ObservableProperty]
    private string? relatedWorkViewTaskId;

    [ObservableProperty]
    private string relatedWorkViewTitle = "Related Work View";
}
