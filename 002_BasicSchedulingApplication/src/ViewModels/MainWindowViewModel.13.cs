using CommunityToolkit.Mvvm.ComponentModel;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Each field here becomes a public property through the CommunityToolkit source generator, so
    /// bindings target the generated PascalCase name and change notifications fire only when the
    /// generated setter runs, not on direct field writes.
    /// </summary>
    [ObservableProperty]
    private bool isScenarioBaselineActive;

    [ObservableProperty]
    private bool isReschedulePreviewActive;

    [ObservableProperty]
    private string scenarioSummaryText;

    [ObservableProperty]
    private bool isScheduleSummaryExpanded;

    [ObservableProperty]
    private bool isChainMoveEnabled = true;

    [ObservableProperty]
    private RightPanelMode selectedRightPanelMode = RightPanelMode.WorkspaceSummary;

    [ObservableProperty]
    private WorkQueueFilter selectedWorkQueueFilter = WorkQueueFilter.All;

    /// <summary>
    /// The queue selection starts as a placeholder item rather than null, so bindings on the
    /// selected item have an object to read before any real work is chosen.
    /// </summary>
    [ObservableProperty]
    private WorkQueueItem selectedWorkQueueItem = WorkQueuePlaceholderItem();

    [ObservableProperty]
    private string dependencyPreviewTitle = "Choose a work package";

    [ObservableProperty]
    private SetupCategory selectedSetupCategory = SetupCategory.None;

    [ObservableProperty]
    private InspectorKind selectedInspectorKind = InspectorKind.Job;

    [ObservableProperty]
    private ChainMoveMode selectedChainMoveMode = ChainMoveMode.Normal;

    [ObservableProperty]
    private TriageViewMode selectedTriageView = TriageViewMode.Default;

    [ObservableProperty]
    private bool isUnscheduledQueuePromptVisible;

    [ObservableProperty]
    private string unscheduledQueuePromptTitle = "Queue empty";

    [ObservableProperty]
    private string unscheduledQueuePromptMessage = string.Empty;

    [ObservableProperty]
    private bool showQueueAddWorkPackageAction;

    [ObservableProperty]
    private bool showQueueFocusNextAction;

    [ObservableProperty]
    private bool showQueueClearFilterAction;

    [ObservableProperty]
    private BasicScheduling.Domain.SchedulingProfile activeSchedulingProfile;

    /// <summary>
    /// The feature set starts from the CoreTime profile while activeSchedulingProfile has no
    /// initializer, so the two are not set from each other here.
    /// </summary>
    [ObservableProperty]
    private BasicScheduling.Domain.SchedulingFeatureSet activeSchedulingFeatures = BasicScheduling.Domain.SchedulingFeatureSet.ForProfile(BasicScheduling.Domain.SchedulingProfile.CoreTime);

    /// <summary>
    /// Requirement texts start as readable defaults instead of empty strings, so the inspector
    /// shows a value before any item is selected.
    /// </summary>
    [ObservableProperty]
    private string workerOrSkillRequirementText = "Not required";

    [ObservableProperty]
    private string toolMoldFixtureRequirementText = "Not required";

    [ObservableProperty]
    private string otherSharedItemRequirementText = "Not required";

    [ObservableProperty]
    private string readyAfterText = "Not specified";

    [ObservableProperty]
    private string batchResourceText = "Not in a batch";

    [ObservableProperty]
    private string batchCompatibilityKeyText = "Not specified";

    [ObservableProperty]
    private string batchQuantityText = "Not specified";

    [ObservableProperty]
    private string quickTaskName = "Machine support task";

    /// <summary>
    /// Duration and count are held as text for direct binding to input boxes; they are not parsed
    /// or validated here.
    /// </summary>
    [ObservableProperty]
    private string quickTaskDurationMinutes = "30";

    [ObservableProperty]
    private string quickTaskCount = "1";

    [ObservableProperty]
    private bool isQuickCreateWorkPackageOpen;

    [ObservableProperty]
    private string quickCreateWorkPackageName = "Standalone machine work package";
}
