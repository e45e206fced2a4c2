/*
 * Holds the bindable state of a scheduling window: observable collections for resources, teams,
 * work packages, tasks, timeline rows and bars, and paired full and filtered grid row sets, plus
 * source-generated properties for selection, timeline range, theme, counters, dialogs and
 * quick-create forms. The class derives from the toolkit's ObservableObject, and each
 * [ObservableProperty] field becomes a public property that raises change notifications. Selecting
 * a task, resource or team sets one of these properties, and its generated change hook refreshes
 * the collections that depend on that selection. Each hook ends by refreshing command states.
 * Per-task validation messages come from the workspace service held in a readonly field.
 */
using System.Collections.ObjectModel;
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BasicScheduling.Application.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Readonly, so it can only be assigned during construction; OnSelectedTaskChanged asks it
        /// for the messages of a newly selected task, passing that task's id.
        /// </summary>
        private readonly SchedulingWorkspaceService _workspaceService;
        /// <summary>
        /// Readonly reference that can only be set during construction, so the view model keeps the
        /// same factory for its whole lifetime.
        /// </summary>
        private readonly SchedulingProfileFactory _schedulingProfileFactory;
        /// <summary>
        /// Starts as an empty set from the collection expression; the default string comparer makes
        /// membership case-sensitive, unlike the OrdinalIgnoreCase resource match in
        /// OnSelectedResourceChanged.
        /// </summary>
        private HashSet<string> _workQueueScopedTaskIds = [];
        /// <summary>
        /// Label for the current work-queue scope; a new instance starts with "All tasks" while the
        /// id set above is still empty.
        /// </summary>
        private string _workQueueScopeDescription = "All tasks";
        /// <summary>
        /// Task snapshots keyed by string, empty on construction; lookups use the default
        /// case-sensitive comparer, Add throws on a duplicate key while the indexer overwrites the
        /// old entry.
        /// </summary>
        private Dictionary<string, ScenarioTaskSnapshot> _scenarioBaseline = [];
        /// <summary>
        /// Null in a new instance, so any code that formats or compares this time must handle the
        /// null case first.
        /// </summary>
        private DateTimeOffset? _scenarioBaselineCapturedAt;
        /// <summary>
        /// Nullable whole-workspace value, null in a new instance; readers must check for null
        /// before using it.
        /// </summary>
        private ScheduleWorkspace? _pendingReschedulePreview;
        /// <summary>
        /// Compile-time ids; the worker/skill id seeds both WorkerOrSkillRequirementText and
        /// QuickCreateResourceCapabilityTags, and the tool and shared-item ids seed their own
        /// requirement text properties below.
        /// </summary>
        private const string WorkerOrSkillRequirementId = "ui-worker-or-skill";
        private const string ToolMoldFixtureRequirementId = "ui-tool-mold-fixture";
        private const string OtherSharedItemRequirementId = "ui-other-shared-item";
        private const string BatchRequirementId = "ui-batch-resource";

        /// <summary>
        /// These get-only collections can only be assigned during construction, so bindings keep
        /// one instance each; contents must be changed in place so that CollectionChanged
        /// notifications reach the view.
        /// </summary>
        public ObservableCollection<Resource> Resources { get; }

        public ObservableCollection<Team> Teams { get; }

        public ObservableCollection<WorkPackage> WorkPackages { get; }

        public ObservableCollection<ScheduledTask> Tasks { get; }

        public ObservableCollection<ScheduledTask> SelectedWorkPackageTasks { get; }

        /// <summary>
        /// Refilled by OnSelectedResourceChanged each time the selected resource changes, holding
        /// only scheduled tasks assigned to that resource.
        /// </summary>
        public ObservableCollection<ScheduledTask> SelectedResourceAssignedTasks { get; }

        public ObservableCollection<UnscheduledTaskCard> UnscheduledTasks { get; }

        public ObservableCollection<TaskTriageItem> TriageTasks { get; }

        public ObservableCollection<WorkPackageKpiLine> SelectedWorkPackageKpiLines { get; }

        public ObservableCollection<ValidationMessage> SelectedWorkPackageMessages { get; }

        /// <summary>
        /// Refilled by OnSelectedTaskChanged; when the selection becomes null it is given an empty
        /// array instead of service messages.
        /// </summary>
        public ObservableCollection<ValidationMessage> SelectedTaskMessages { get; }

        public ObservableCollection<ScheduleRowModel> Rows { get; }

        public ObservableCollection<ScheduleBarModel> Bars { get; }

        /// <summary>
        /// Enum.GetValues builds an array of every ScheduledTaskStatus value once, at construction,
        /// ordered by underlying value, and exposes it through a read-only list interface.
        /// </summary>
        public IReadOnlyList<ScheduledTaskStatus> TaskStatusOptions { get; } = Enum.GetValues<ScheduledTaskStatus>();

        public ObservableCollection<ValidationMessage> ValidationMessages { get; }

        public ObservableCollection<ValidationIssueItem> ValidationIssueItems { get; }

        public ObservableCollection<WorkQueueItem> WorkQueueItems { get; }

        /// <summary>
        /// Full and filtered lists come in separate pairs for the work queue and for each
        /// data-table tab, so each view can bind its own filtered instance.
        /// </summary>
        public ObservableCollection<WorkQueueItem> FilteredWorkQueueItems { get; }

        public ObservableCollection<string> DependencyPreviewUpstreamTaskIds { get; }

        public ObservableCollection<string> DependencyPreviewDownstreamTaskIds { get; }

        public ObservableCollection<string> DependencyPreviewCapableResourceIds { get; }

        public ObservableCollection<QuickCreateTaskRow> QuickCreateTaskRows { get; }

        public ObservableCollection<string> SelectedTaskStatusBadges { get; }

        public ObservableCollection<string> SelectedTaskSlotExplanationLines { get; }

        public ObservableCollection<TeamOption> TeamOptions { get; }

        public ObservableCollection<ImportPreviewSection> ImportPreviewSections { get; }

        public ObservableCollection<OperationGridRow> OperationGridRows { get; }

        public ObservableCollection<OperationGridRow> FilteredOperationGridRows { get; }

        public ObservableCollection<DispatchGridRow> DispatchGridRows { get; }

        public ObservableCollection<DispatchGridRow> FilteredDispatchGridRows { get; }

        public ObservableCollection<WorkPackageGridRow> WorkPackageGridRows { get; }

        public ObservableCollection<WorkPackageGridRow> FilteredWorkPackageGridRows { get; }

        public ObservableCollection<ResourceGridRow> ResourceGridRows { get; }

        public ObservableCollection<ResourceGridRow> FilteredResourceGridRows { get; }

        public ObservableCollection<CapacityGridRow> CapacityGridRows { get; }

        public ObservableCollection<CapacityGridRow> FilteredCapacityGridRows { get; }

        public ObservableCollection<ScenarioGridRow> ScenarioGridRows { get; }

        public ObservableCollection<ScenarioGridRow> FilteredScenarioGridRows { get; }

        public ObservableCollection<OptimizationScoreGridRow> OptimizationScoreGridRows { get; }

        public ObservableCollection<OptimizationScoreGridRow> FilteredOptimizationScoreGridRows { get; }

        public ObservableCollection<OperationGridRow> ProgressGridRows { get; }

        public ObservableCollection<OperationGridRow> FilteredProgressGridRows { get; }

        public ObservableCollection<WorkQueueItem> IssueGridRows { get; }

        public ObservableCollection<WorkQueueItem> FilteredIssueGridRows { get; }

        public ObservableCollection<ChangeHistoryGridRow> ChangeHistoryGridRows { get; }

        public ObservableCollection<ChangeHistoryGridRow> FilteredChangeHistoryGridRows { get; }

        /// <summary>
        /// Nullable event fields stay null until a handler subscribes, so raising them needs a
        /// null-conditional Invoke.
        /// </summary>
        public event EventHandler? ApplyImportPreviewRequested;

        public event EventHandler? ImportPreviewCanceledRequested;

        /// <summary>
        /// The toolkit generates a public SelectedTask property from this field, along with the
        /// partial OnSelectedTaskChanged hook implemented below. The hook runs only when the new
        /// value differs from the stored one by the default equality comparer, so assigning the
        /// same task again does nothing.
        /// </summary>
        [ObservableProperty]
        private ScheduledTask? selectedTask;

        /// <summary>
        /// Generates SelectedResource; its change hook rebuilds SelectedResourceAssignedTasks.
        /// </summary>
        [ObservableProperty]
        private Resource? selectedResource;

        /// <summary>
        /// Generates SelectedTeam; its change hook only refreshes command states.
        /// </summary>
        [ObservableProperty]
        private Team? selectedTeam;

        [ObservableProperty]
        private WorkPackage? selectedWorkPackage;

        /// <summary>
        /// Fields without an initializer start at their type's default, such as the zero enum value
        /// or the default DateTimeOffset, until assigned elsewhere.
        /// </summary>
        [ObservableProperty]
        private TimelineZoomLevel zoomLevel;

        [ObservableProperty]
        private DateTimeOffset visibleStart;

        [ObservableProperty]
        private DateTimeOffset visibleEnd;

        [ObservableProperty]
        private DateTimeOffset timelineEnd;

        /// <summary>
        /// Initial status text shown before any data is reported.
        /// </summary>
        [ObservableProperty]
        private string statusText = "Loading scheduling data...";

        [ObservableProperty]
        private string appTitle = "DateSchedule";

        [ObservableProperty]
        private AppTheme appTheme;

        [ObservableProperty]
        private bool isDarkTheme;

        [ObservableProperty]
        private string workspaceLocationText = "New workspace";

        /// <summary>
        /// Counters start at zero.
        /// </summary>
        [ObservableProperty]
        private int workPackageCount;

        [ObservableProperty]
        private int resourceCount;

        [ObservableProperty]
        private int taskCount;

        [ObservableProperty]
        private bool isWorkspaceEmpty;

        /// <summary>
        /// The setup prompt starts visible while its title and message are still empty strings, so
        /// its text must be filled before it reads sensibly.
        /// </summary>
        [ObservableProperty]
        private bool isBoardSetupPromptVisible = true;

        [ObservableProperty]
        private string boardSetupPromptTitle = string.Empty;

        [ObservableProperty]
        private string boardSetupPromptMessage = string.Empty;

        [ObservableProperty]
        private bool showBoardPromptAddResource;

        [ObservableProperty]
        private bool showBoardPromptAddWorkPackage;

        [ObservableProperty]
        private bool showBoardPromptScheduleAll;

        [ObservableProperty]
        private bool showBoardPromptDemoData;

        [ObservableProperty]
        private int pinnedTaskCount;

        [ObservableProperty]
        private int lateScheduledCount;

        [ObservableProperty]
        private int overdueUnscheduledCount;

        [ObservableProperty]
        private int inProgressTaskCount;

        [ObservableProperty]
        private int staleProgressTaskCount;

        [ObservableProperty]
        private int onHoldTaskCount;

        [ObservableProperty]
        private bool hasInProgressTasks;

        [ObservableProperty]
        private bool hasStaleProgressTasks;

        [ObservableProperty]
        private bool hasOnHoldTasks;

        [ObservableProperty]
        private int validationMessageCount;

        [ObservableProperty]
        private int validationErrorCount;

        [ObservableProperty]
        private int validationWarningCount;

        [ObservableProperty]
        private bool hasLateScheduledIssues;

        [ObservableProperty]
        private bool hasOverdueUnscheduledIssues;

        [ObservableProperty]
        private bool hasValidationIssues;

        [ObservableProperty]
        private bool hasValidationErrors;

        [ObservableProperty]
        private string validationSummaryText = "No issues";

        [ObservableProperty]
        private string validationGuidanceText = "The schedule is ready to build right now.";

        [ObservableProperty]
        private bool hasFrozenZone;

        [ObservableProperty]
        private string frozenZoneStatus = "No freeze window";

        [ObservableProperty]
        private string frozenUntilText = string.Empty;

        /// <summary>
        /// Each view model gets its own palette instance rather than a shared one.
        /// </summary>
        [ObservableProperty]
        private TimelinePalette timelinePalette = new();

        /// <summary>
        /// Declared nullable but initialized to an empty string, so code reading these ids must
        /// treat both null and empty as no value.
        /// </summary>
        [ObservableProperty]
        private string? selectedTaskBlockingTaskId = string.Empty;

        [ObservableProperty]
        private string? selectedTaskSuggestedResourceId = string.Empty;

        /// <summary>
        /// Null until a suggested start is computed.
        /// </summary>
        [ObservableProperty]
        private DateTimeOffset? selectedTaskSuggestedDisplayStart;

        [ObservableProperty]
        private string selectedTaskNextActionTitle = string.Empty;

        [ObservableProperty]
        private string selectedTaskNextActionMessage = string.Empty;

        [ObservableProperty]
        private bool canScheduleSelectedTaskNow;

        [ObservableProperty]
        private bool isSelectedTaskSlotExplanationVisible;

        [ObservableProperty]
        private string selectedTaskSlotExplanationTitle = string.Empty;

        /// <summary>
        /// The unscheduled list starts sorted by priority and ungrouped.
        /// </summary>
        [ObservableProperty]
        private UnscheduledSortMode unscheduledSortMode = UnscheduledSortMode.Priority;

        [ObservableProperty]
        private bool groupUnscheduledByWorkPackage;

        [ObservableProperty]
        private string scheduleFilterText = string.Empty;

        [ObservableProperty]
        private bool groupTimelineByTeam;

        [ObservableProperty]
        private bool isBoardFocusMode;

        /// <summary>
        /// Like the other nullable id strings, this starts empty rather than null.
        /// </summary>
        [ObservableProperty]
        private string? boardSelectedTaskId = string.Empty;

        [ObservableProperty]
        private string? contextTaskId = string.Empty;

        [ObservableProperty]
        private string contextTaskName = string.Empty;

        [ObservableProperty]
        private string contextTaskStatusText = "Select a task";

        [ObservableProperty]
        private string contextTaskDependencySummaryText = string.Empty;

        [ObservableProperty]
        private string contextTaskUpstreamSummaryText = string.Empty;

        [ObservableProperty]
        private string contextTaskDownstreamSummaryText = string.Empty;

        [ObservableProperty]
        private string contextTaskPinCommandText = "Lock";

        [ObservableProperty]
        private bool canScheduleContextTaskNow;

        [ObservableProperty]
        private bool isTaskProgressDialogOpen;

        [ObservableProperty]
        private string taskProgressDialogTaskId = string.Empty;

        [ObservableProperty]
        private string taskProgressDialogTitle = string.Empty;

        [ObservableProperty]
        private ScheduledTaskStatus taskProgressDialogStatus;

        /// <summary>
        /// Progress inputs are held as text and must be parsed before use as numbers; the planned
        /// quantity starts at "1" and the completed quantity and minutes start at "0".
        /// </summary>
        [ObservableProperty]
        private string taskProgressPlannedQuantityText = "1";

        [ObservableProperty]
        private string taskProgressCompletedQuantityText = "0";

        [ObservableProperty]
        private string taskProgressCompletedMinutesText = "0";

        [ObservableProperty]
        private string taskProgressActualStartText = string.Empty;

        [ObservableProperty]
        private string taskProgressActualEndText = string.Empty;

        /// <summary>
        /// The progress source starts as "UI".
        /// </summary>
        [ObservableProperty]
        private string taskProgressSourceText = "UI";

        [ObservableProperty]
        private string taskProgressNotesText = string.Empty;

        [ObservableProperty]
        private string taskProgressValidationMessage = string.Empty;

        [ObservableProperty]
        private bool isImportPreviewOpen;

        [ObservableProperty]
        private string importPreviewSourceLabel = string.Empty;

        [ObservableProperty]
        private string importPreviewSummaryText = string.Empty;

        [ObservableProperty]
        private string importPreviewWarningText = string.Empty;

        [ObservableProperty]
        private bool isDataTableMode;

        /// <summary>
        /// Data-table mode opens on the Operations tab with the All filter and an empty search.
        /// </summary>
        [ObservableProperty]
        private DataTableTab selectedDataTableTab = DataTableTab.Operations;

        [ObservableProperty]
        private DataTableFilter selectedDataTableFilter = DataTableFilter.All;

        [ObservableProperty]
        private string dataTableSearchText = string.Empty;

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

        [ObservableProperty]
        private OperationGridRow? selectedProgressGridRow;

        [ObservableProperty]
        private WorkQueueItem? selectedIssueGridRow;

        [ObservableProperty]
        private bool isRelatedWorkViewActive;

        /// <summary>
        /// The related-work ids also start as empty strings despite their nullable type.
        /// </summary>
        [ObservableProperty]
        private string? relatedWorkViewWorkPackageId = string.Empty;

        [ObservableProperty]
        private string? relatedWorkViewTaskId = string.Empty;

        [ObservableProperty]
        private string relatedWorkViewTitle = string.Empty;

        [ObservableProperty]
        private bool isScenarioBaselineActive;

        [ObservableProperty]
        private bool isReschedulePreviewActive;

        [ObservableProperty]
        private string scenarioSummaryText = string.Empty;

        [ObservableProperty]
        private bool isScheduleSummaryExpanded;

        [ObservableProperty]
        private bool isChainMoveEnabled;

        /// <summary>
        /// Without an initializer the right panel, setup category, inspector and triage view start
        /// at each enum's zero value.
        /// </summary>
        [ObservableProperty]
        private RightPanelMode selectedRightPanelMode;

        [ObservableProperty]
        private WorkQueueFilter selectedWorkQueueFilter = WorkQueueFilter.All;

        [ObservableProperty]
        private WorkQueueItem? selectedWorkQueueItem;

        [ObservableProperty]
        private string dependencyPreviewTitle = "Dependency preview";

        [ObservableProperty]
        private SetupCategory selectedSetupCategory;

        [ObservableProperty]
        private InspectorKind selectedInspectorKind;

        /// <summary>
        /// Chain moves default to ForwardFromStart.
        /// </summary>
        [ObservableProperty]
        private ChainMoveMode selectedChainMoveMode = ChainMoveMode.ForwardFromStart;

        [ObservableProperty]
        private TriageViewMode selectedTriageView;

        [ObservableProperty]
        private bool isUnscheduledQueuePromptVisible;

        [ObservableProperty]
        private string unscheduledQueuePromptTitle = string.Empty;

        [ObservableProperty]
        private string unscheduledQueuePromptMessage = string.Empty;

        [ObservableProperty]
        private bool showQueueAddWorkPackageAction;

        [ObservableProperty]
        private bool showQueueFocusNextAction;

        [ObservableProperty]
        private bool showQueueClearFilterAction;

        /// <summary>
        /// Starts on the SimpleDuration profile with a new feature set per instance.
        /// </summary>
        [ObservableProperty]
        private SchedulingProfile activeSchedulingProfile = SchedulingProfile.SimpleDuration;

        [ObservableProperty]
        private SchedulingFeatureSet activeSchedulingFeatures = new();

        /// <summary>
        /// Requirement text fields start holding the constant ids declared at the top of the class.
        /// </summary>
        [ObservableProperty]
        private string workerOrSkillRequirementText = WorkerOrSkillRequirementId;

        [ObservableProperty]
        private string toolMoldFixtureRequirementText = ToolMoldFixtureRequirementId;

        [ObservableProperty]
        private string otherSharedItemRequirementText = OtherSharedItemRequirementId;

        [ObservableProperty]
        private string readyAfterText = string.Empty;

        [ObservableProperty]
        private string batchResourceText = string.Empty;

        [ObservableProperty]
        private string batchCompatibilityKeyText = string.Empty;

        /// <summary>
        /// Batch quantity text starts at "1"; the batch resource and compatibility key start empty.
        /// </summary>
        [ObservableProperty]
        private string batchQuantityText = "1";

        [ObservableProperty]
        private string quickTaskName = "New Task";

        /// <summary>
        /// Quick task defaults: a duration of "60" minutes and a count of "1", both kept as text.
        /// </summary>
        [ObservableProperty]
        private string quickTaskDurationMinutes = "60";

        [ObservableProperty]
        private string quickTaskCount = "1";

        [ObservableProperty]
        private bool isQuickCreateWorkPackageOpen;

        [ObservableProperty]
        private string quickCreateWorkPackageName = "New Work Package";

        [ObservableProperty]
        private string quickCreateDueDateText = string.Empty;

        [ObservableProperty]
        private string quickCreateReadyAfterText = string.Empty;

        /// <summary>
        /// Priority is edited as text, starting at "50"; the colour is kept as a hex string.
        /// </summary>
        [ObservableProperty]
        private string quickCreatePriorityText = "50";

        [ObservableProperty]
        private string quickCreateColor = "#5AA469";

        [ObservableProperty]
        private string quickCreateNotes = string.Empty;

        /// <summary>
        /// New work packages default their external source to "Manual" with empty record id and
        /// display code.
        /// </summary>
        [ObservableProperty]
        private string quickCreateExternalSourceSystem = "Manual";

        [ObservableProperty]
        private string quickCreateExternalRecordId = string.Empty;

        [ObservableProperty]
        private string quickCreateExternalDisplayCode = string.Empty;

        [ObservableProperty]
        private string quickCreateValidationMessage = string.Empty;

        [ObservableProperty]
        private string selectedTaskStatusLabel = string.Empty;

        [ObservableProperty]
        private string selectedTaskPrimaryReason = string.Empty;

        [ObservableProperty]
        private string workflowStatusText = "Save local work when ready.";

        [ObservableProperty]
        private bool isQuickCreateResourceOpen;

        [ObservableProperty]
        private string quickCreateResourceName = "New Worker";

        [ObservableProperty]
        private string quickCreateResourceTeamId = string.Empty;

        [ObservableProperty]
        private string quickCreateResourceNewTeamName = "New Team";

        /// <summary>
        /// Capability tags start with the worker/skill requirement id.
        /// </summary>
        [ObservableProperty]
        private string quickCreateResourceCapabilityTags = WorkerOrSkillRequirementId;

        /// <summary>
        /// Start and end hours are kept as text, defaulting to "8" and "17".
        /// </summary>
        [ObservableProperty]
        private string quickCreateResourceStartHour = "8";

        [ObservableProperty]
        private string quickCreateResourceEndHour = "17";

        [ObservableProperty]
        private string quickCreateResourceColor = "#2E8B57";

        [ObservableProperty]
        private bool quickCreateResourceIsActive = true;

        [ObservableProperty]
        private string quickCreateResourceNotes = string.Empty;

        [ObservableProperty]
        private string quickCreateResourceValidationMessage = string.Empty;

        [ObservableProperty]
        private bool isScheduleSettingsOpen;

        [ObservableProperty]
        private string scheduleSettingsStartDateText = string.Empty;

        /// <summary>
        /// Schedule length is edited as text, starting at "21" days.
        /// </summary>
        [ObservableProperty]
        private string scheduleSettingsLengthDaysText = "21";

        [ObservableProperty]
        private string scheduleSettingsValidationMessage = string.Empty;

        [ObservableProperty]
        private bool isFreezeSettingsOpen;

        [ObservableProperty]
        private bool isBoardAppearanceOpen;

        /// <summary>
        /// Command properties are get-only and can only be assigned during construction.
        /// </summary>
        public IRelayCommand NewWorkspaceCommand { get; }

        public IRelayCommand SaveWorkspaceCommand { get; }

        public IRelayCommand LoadProductionDemoCommand { get; }

        public IRelayCommand LoadTeamDemoCommand { get; }

        public IRelayCommand LoadProjectDemoCommand { get; }

        public IRelayCommand LoadServiceInstallDemoCommand { get; }

        public IRelayCommand LoadReadinessDemoCommand { get; }

        public IRelayCommand LoadSharedResourcesDemoCommand { get; }

        public IRelayCommand UndoCommand { get; }

        public IRelayCommand RedoCommand { get; }

        public IRelayCommand ZoomInCommand { get; }

        public IRelayCommand ZoomOutCommand { get; }

        public IRelayCommand PreviousHorizonCommand { get; }

        public IRelayCommand NextHorizonCommand { get; }

        public IRelayCommand ExtendHorizonCommand { get; }

        public IRelayCommand OpenScheduleSettingsCommand { get; }

        public IRelayCommand ApplyScheduleSettingsCommand { get; }

        public IRelayCommand CancelScheduleSettingsCommand { get; }

        public IRelayCommand OpenFreezeSettingsCommand { get; }

        public IRelayCommand CloseFreezeSettingsCommand { get; }

        public IRelayCommand OpenBoardAppearanceCommand { get; }

        public IRelayCommand CloseBoardAppearanceCommand { get; }

        public IRelayCommand TodayCommand { get; }

        public IRelayCommand AddTaskCommand { get; }

        public IRelayCommand AddTaskToSelectedWorkPackageCommand { get; }

        public IRelayCommand MoveSelectedWorkPackageTaskUpCommand { get; }

        /// <summary>
        /// Copies the task's id, name, work package display name, scheduled flag and late flag into
        /// a new triage item and adds the given reason. The values are read once, when the item is
        /// created, so a later change to the task shows up only after a new item is built.
        /// </summary>
        private static TaskTriageItem CreateTriageItem(ScheduledTask task, string reason)
        {
            return new TaskTriageItem
            {
                TaskId = task.TaskId,
                Name = task.Name,
                WorkPackageDisplayName = task.WorkPackageDisplayName,
                Reason = reason,
                IsScheduled = task.IsScheduled,
                IsLate = task.IsLate,
            };
        }

        /// <summary>
        /// Generated hook that runs after SelectedTask takes a new value, including null when the
        /// selection is cleared. It refreshes the selection's message list, data-table row, editor
        /// sections, context and status summary before it refreshes command states.
        /// </summary>
        partial void OnSelectedTaskChanged(ScheduledTask? value)
        {
            // With no task it supplies an empty array, so the workspace service is only asked for
            // messages when there is a TaskId to pass.
            Sync(SelectedTaskMessages, value is null ? Array.Empty<ValidationMessage>() : _workspaceService.BuildTaskMessages(value.TaskId));
            // The null-conditional passes a null id when the selection is cleared, rather than
            // throwing.
            SelectDataTableOperationForTask(value?.TaskId);
            LoadTaskEditorSections(value);
            UpdateSelectedTaskContext();
            UpdateSelectedTaskStatusSummary();
            // Runs last, after the task-dependent collections and summaries above have been
            // refreshed.
            UpdateSelectionCommandStates();
        }

        /// <summary>
        /// Rebuilds the resource's assigned-task list from the current Tasks collection when the
        /// selected resource changes.
        /// </summary>
        partial void OnSelectedResourceChanged(Resource? value)
        {
            // A task is kept only if a resource is selected, the task is scheduled and its
            // AssignedResourceId matches the resource id ignoring case; a null resource therefore
            // yields an empty sequence. Matches sort by scheduled start, then operation number,
            // then name, so two tasks starting together with operation numbers 20 and 10 list 10
            // first. The query is deferred and reads Tasks when Sync enumerates it.
            Sync(SelectedResourceAssignedTasks, Tasks
                .Where(task => value is not null && task.IsScheduled && string.Equals(task.AssignedResourceId, value.ResourceId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(task => task.ScheduledStart)
                .ThenBy(task => task.OperationNumber)
                .ThenBy(task => task.Name));
            // Command states are refreshed after the list is rebuilt.
            UpdateSelectionCommandStates();
        }

        /// <summary>
        /// A team change rebuilds no collections and only refreshes command states.
        /// </summary>
        partial void OnSelectedTeamChanged(Team? value)
        {
            UpdateSelectionCommandStates();
        }
    }
}
