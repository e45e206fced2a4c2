/*
 * Builds the main window view model's commands and starting state, and handles the workspace-level
 * actions: new and demo workspaces, save, undo and redo, the schedule window and freeze dialogs,
 * the quick-create dialogs for work packages and resources, and drops on the timeline. The
 * constructor runs in a fixed order. It empties every collection, wires each command to a private
 * handler (some with an enable predicate), builds the option lists, loads theme settings,
 * subscribes to the service's change event, calls Refresh, and only then reads the view window and
 * picks the initial selections. Handlers pass edits to the shared workspace service and report the
 * outcome in WorkflowStatusText. The selected task, resource, team and work package hold the
 * objects returned by Clone, not the workspace's own list items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Get-only properties, so each command instance is assigned once in the constructor and
    /// bindings keep the same object for the life of the view model.
    /// </summary>
    public IRelayCommand MoveSelectedWorkPackageTaskDownCommand { get; }
    public IRelayCommand DeleteSelectedWorkPackageTaskCommand { get; }
    public IRelayCommand AddWorkPackageCommand { get; }
    public IRelayCommand AddQuickCreateTaskRowCommand { get; }
    /// <summary>
    /// The generic commands receive the row, queue item or exception passed as the binding's
    /// command parameter; a null parameter reaches the handler as null.
    /// </summary>
    public IRelayCommand<QuickCreateTaskRow> RemoveQuickCreateTaskRowCommand { get; }
    public IRelayCommand CreateQuickWorkPackageCommand { get; }
    public IRelayCommand CancelQuickCreateWorkPackageCommand { get; }
    public IRelayCommand RescheduleSelectedWorkPackageCommand { get; }
    public IRelayCommand AddResourceCommand { get; }
    public IRelayCommand CreateQuickResourceCommand { get; }
    public IRelayCommand CancelQuickCreateResourceCommand { get; }
    public IRelayCommand AddTeamCommand { get; }
    public IRelayCommand ScheduleAllCommand { get; }
    public IRelayCommand RescheduleAllCommand { get; }
    public IRelayCommand ScheduleAllPrioritizeDueDateCommand { get; }
    public IRelayCommand ScheduleAllMinimizeSetupCommand { get; }
    public IRelayCommand ScheduleAllMinimizeSetupLookAheadCommand { get; }
    public IRelayCommand UnscheduleAllCommand { get; }
    public IRelayCommand ApplyFrozenUntilCommand { get; }
    public IRelayCommand ClearFrozenUntilCommand { get; }
    public IRelayCommand JumpToBlockingTaskCommand { get; }
    public IRelayCommand FocusEarliestSlotCommand { get; }
    public IRelayCommand ScheduleSelectedTaskNowCommand { get; }
    public IRelayCommand FocusLateTasksCommand { get; }
    public IRelayCommand FocusNextTaskCommand { get; }
    public IRelayCommand FocusUnscheduledPressureCommand { get; }
    public IRelayCommand ClearScheduleFilterCommand { get; }
    public IRelayCommand ToggleBoardFocusModeCommand { get; }
    public IRelayCommand ToggleScheduleSummaryCommand { get; }
    public IRelayCommand ToggleAppThemeCommand { get; }
    public IRelayCommand OpenDataTableCommand { get; }
    public IRelayCommand CloseDataTableCommand { get; }
    public IRelayCommand OpenDataTableSelectionCommand { get; }
    public IRelayCommand FocusDataTableSelectionCommand { get; }
    public IRelayCommand ScheduleDataTableSelectionCommand { get; }
    public IRelayCommand UnscheduleDataTableSelectionCommand { get; }
    public IRelayCommand UpdateDataTableProgressCommand { get; }
    public IRelayCommand CaptureScenarioBaselineCommand { get; }
    public IRelayCommand AcceptScenarioCommand { get; }
    public IRelayCommand RevertScenarioCommand { get; }
    public IRelayCommand PreviewRescheduleImpactCommand { get; }
    public IRelayCommand ApplyReschedulePreviewCommand { get; }
    public IRelayCommand CancelReschedulePreviewCommand { get; }
    public IRelayCommand ScoreOptimizationRulesCommand { get; }
    public IRelayCommand ApplySelectedOptimizationRuleCommand { get; }
    public IRelayCommand ShowWorkQueuePanelCommand { get; }
    public IRelayCommand ShowDetailsPanelCommand { get; }
    public IRelayCommand ShowSetupPanelCommand { get; }
    /// <summary>
    /// All three work queue commands take the clicked item as their parameter, so one command
    /// instance serves every row of the queue.
    /// </summary>
    public IRelayCommand<WorkQueueItem> OpenWorkQueueItemCommand { get; }
    public IRelayCommand<WorkQueueItem> FocusWorkQueueItemCommand { get; }
    public IRelayCommand<WorkQueueItem> ScheduleWorkQueueItemCommand { get; }
    public IRelayCommand OpenSummaryWorkPackagesCommand { get; }
    public IRelayCommand OpenSummaryResourcesCommand { get; }
    public IRelayCommand OpenSummaryTasksCommand { get; }
    public IRelayCommand OpenSummaryLateCommand { get; }
    public IRelayCommand OpenSummaryOverdueUnscheduledCommand { get; }
    public IRelayCommand OpenSummaryIssuesCommand { get; }
    public IRelayCommand OpenSummaryInProgressCommand { get; }
    public IRelayCommand OpenSummaryStaleProgressCommand { get; }
    public IRelayCommand OpenSummaryOnHoldCommand { get; }
    public IRelayCommand OpenSummaryFreezeCommand { get; }
    public IRelayCommand SaveSelectedTaskCommand { get; }
    public IRelayCommand OpenContextTaskDetailsCommand { get; }
    public IRelayCommand FocusContextTaskCommand { get; }
    public IRelayCommand ToggleContextTaskRelatedWorkViewCommand { get; }
    public IRelayCommand UnscheduleContextTaskCommand { get; }
    public IRelayCommand ScheduleContextTaskNowCommand { get; }
    public IRelayCommand ToggleContextTaskPinCommand { get; }
    public IRelayCommand ShowContextTaskUpstreamCommand { get; }
    public IRelayCommand ShowContextTaskDownstreamCommand { get; }
    public IRelayCommand ContextTaskUpdateProgressCommand { get; }
    public IRelayCommand StartContextTaskCommand { get; }
    public IRelayCommand CompleteContextTaskCommand { get; }
    public IRelayCommand ClearContextTaskProgressCommand { get; }
    public IRelayCommand SaveTaskProgressDialogCommand { get; }
    public IRelayCommand CancelTaskProgressDialogCommand { get; }
    public IRelayCommand ApplyImportPreviewCommand { get; }
    public IRelayCommand CancelImportPreviewCommand { get; }
    public IRelayCommand MarkSelectedTaskInProgressCommand { get; }
    public IRelayCommand MarkSelectedTaskCompleteCommand { get; }
    public IRelayCommand ClearSelectedTaskProgressCommand { get; }
    public IRelayCommand SaveSelectedResourceCommand { get; }
    public IRelayCommand SaveSelectedTeamCommand { get; }
    public IRelayCommand SaveSelectedWorkPackageCommand { get; }
    public IRelayCommand AddResourceExceptionCommand { get; }
    /// <summary>
    /// Removal acts on the exception row passed in, not on any selection held by the view model.
    /// </summary>
    public IRelayCommand<ResourceDateException> RemoveResourceExceptionCommand { get; }
    public IRelayCommand ApplySoftPaletteCommand { get; }
    public IRelayCommand ApplyHighContrastPaletteCommand { get; }
    public IRelayCommand ApplyMutedPaletteCommand { get; }
    public IRelayCommand ApplyColorblindSaferPaletteCommand { get; }
    public IRelayCommand DeleteTaskCommand { get; }
    public IRelayCommand ArchiveResourceCommand { get; }

    /// <summary>
    /// These option lists are filled once in the constructor and never replaced, so bound combo
    /// boxes see one fixed set of choices.
    /// </summary>
    public IReadOnlyList<UnscheduledSortMode> UnscheduledSortModes { get; }
    public IReadOnlyList<TriageViewMode> TriageViewModes { get; }
    /// <summary>
    /// Filter options pair each enum value with the label from its workbench, so the text shown is
    /// fixed when the view model is built.
    /// </summary>
    public IReadOnlyList<WorkQueueFilterOption> WorkQueueFilters { get; }
    public IReadOnlyList<DataTableFilterOption> DataTableFilters { get; }
    public IReadOnlyList<SetupCategoryOption> SetupCategories { get; }

    /// <summary>
    /// These flags are computed on every read from SelectedRightPanelMode, SelectedInspectorKind
    /// and SelectedSetupCategory; they hold no state of their own.
    /// </summary>
    public bool IsWorkQueueMode => SelectedRightPanelMode == RightPanelMode.WorkQueue;

    /// <summary>
    /// Opening the data table hides the schedule workspace, and closing it shows the workspace
    /// again, whatever right panel mode is selected.
    /// </summary>
    public bool IsScheduleWorkspaceVisible => !IsDataTableMode;

    public bool IsDetailsMode => SelectedRightPanelMode == RightPanelMode.Details;

    public bool IsSetupMode => SelectedRightPanelMode == RightPanelMode.Setup;

    /// <summary>
    /// The info card is shown in two cases: the Details panel with no inspector kind chosen, or the
    /// Setup panel on the Import / Export category.
    /// </summary>
    public bool IsRightPanelInfoVisible => IsNoInspectorVisible || IsSetupInfoVisible;

    public bool IsNoInspectorVisible =>
        SelectedRightPanelMode == RightPanelMode.Details && SelectedInspectorKind == InspectorKind.None;

    public bool IsSetupInfoVisible =>
        SelectedRightPanelMode == RightPanelMode.Setup && SelectedSetupCategory == SetupCategory.ImportExport;

    /// <summary>
    /// The or-pattern tests only SelectedSetupCategory, so Setup mode on Resources, Teams or
    /// Calendars shows this section, while WorkPackages or ImportExport do not.
    /// </summary>
    public bool IsResourceSetupVisible =>
        SelectedRightPanelMode == RightPanelMode.Setup
        && SelectedSetupCategory is SetupCategory.Resources or SetupCategory.Teams or SetupCategory.Calendars;

    public bool IsTaskInspectorVisible =>
        SelectedRightPanelMode == RightPanelMode.Details && SelectedInspectorKind == InspectorKind.Task;

    public bool IsResourceInspectorVisible =>
        SelectedRightPanelMode == RightPanelMode.Details && SelectedInspectorKind == InspectorKind.Resource;

    public bool IsWorkPackageInspectorVisible =>
        SelectedRightPanelMode == RightPanelMode.Details && SelectedInspectorKind == InspectorKind.WorkPackage;

    public bool IsWorkPackageSetupVisible =>
        SelectedRightPanelMode == RightPanelMode.Setup
        && SelectedSetupCategory is SetupCategory.WorkPackages or SetupCategory.Tasks;

    /// <summary>
    /// The work package tab appears in both contexts: Setup on WorkPackages or Tasks, and Details
    /// with a work package inspector open.
    /// </summary>
    public bool IsWorkPackageTabVisible => IsWorkPackageSetupVisible || IsWorkPackageInspectorVisible;

    /// <summary>
    /// Title and message switch on the same flag, so the two always describe the same case; outside
    /// both cases the card is hidden anyway.
    /// </summary>
    public string RightPanelInfoTitle => IsSetupInfoVisible ? "Import / Export" : "Select an item";

    public string RightPanelInfoMessage => IsSetupInfoVisible
        ? "Import and export tools are currently available from the File menu. This setup category is reserved for a dedicated import/export workflow."
        : "Select a task, resource, or work package to view details.";

    /// <summary>
    /// Filled from every SchedulingProfile enum value in the constructor.
    /// </summary>
    public IReadOnlyList<SchedulingProfile> SchedulingProfiles { get; }

    /// <summary>
    /// Takes the service the application start shares with the main window, so both see one
    /// workspace; every change the service announces refreshes this view model.
    /// </summary>
    public MainWindowViewModel(SchedulingWorkspaceService workspaceService)
    {
        // Assigned first because command predicates, the settings loads and Refresh below all read
        // the service.
        _workspaceService = workspaceService;
        // Each view model gets its own profile factory rather than sharing one through the
        // service.
        _schedulingProfileFactory = new SchedulingProfileFactory();
        // Every collection starts empty before the commands and Refresh run, so bindings and
        // handlers never meet a null list, even when the workspace has no data.
        Resources = [];
        Teams = [];
        WorkPackages = [];
        Tasks = [];
        SelectedWorkPackageTasks = [];
        SelectedResourceAssignedTasks = [];
        UnscheduledTasks = [];
        TriageTasks = [];
        SelectedWorkPackageKpiLines = [];
        SelectedWorkPackageMessages = [];
        SelectedTaskMessages = [];
        Rows = [];
        Bars = [];
        ValidationMessages = [];
        ValidationIssueItems = [];
        WorkQueueItems = [];
        FilteredWorkQueueItems = [];
        DependencyPreviewUpstreamTaskIds = [];
        DependencyPreviewDownstreamTaskIds = [];
        DependencyPreviewCapableResourceIds = [];
        QuickCreateTaskRows = [];
        SelectedTaskStatusBadges = [];
        SelectedTaskSlotExplanationLines = [];
        TeamOptions = [];
        ImportPreviewSections = [];
        OperationGridRows = [];
        FilteredOperationGridRows = [];
        DispatchGridRows = [];
        FilteredDispatchGridRows = [];
        WorkPackageGridRows = [];
        FilteredWorkPackageGridRows = [];
        ResourceGridRows = [];
        FilteredResourceGridRows = [];
        CapacityGridRows = [];
        FilteredCapacityGridRows = [];
        ScenarioGridRows = [];
        FilteredScenarioGridRows = [];
        OptimizationScoreGridRows = [];
        FilteredOptimizationScoreGridRows = [];
        ProgressGridRows = [];
        FilteredProgressGridRows = [];
        IssueGridRows = [];
        FilteredIssueGridRows = [];
        ChangeHistoryGridRows = [];
        FilteredChangeHistoryGridRows = [];

        // Commands built with a second delegate are disabled whenever that predicate returns
        // false; the toolkit re-evaluates it only when NotifyCanExecuteChanged is raised on the
        // command.
        NewWorkspaceCommand = new RelayCommand(CreateNewWorkspace);
        // Saving needs a known workspace path, so the command stays disabled until
        // HasWorkspacePath returns true.
        SaveWorkspaceCommand = new RelayCommand(SaveCurrentWorkspace, HasWorkspacePath);
        LoadProductionDemoCommand = new RelayCommand(LoadProductionSchedulingDemo);
        LoadTeamDemoCommand = new RelayCommand(LoadTeamSchedulingDemo);
        LoadProjectDemoCommand = new RelayCommand(LoadProjectSchedulingDemo);
        LoadServiceInstallDemoCommand = new RelayCommand(LoadServiceInstallDemo);
        LoadReadinessDemoCommand = new RelayCommand(LoadReadinessConstraintsDemo);
        LoadSharedResourcesDemoCommand = new RelayCommand(LoadSharedResourcesDemo);
        // Undo and Redo are enabled by their own predicates, so the handlers below run only when
        // the service reports something to undo or redo.
        UndoCommand = new RelayCommand(UndoLastChange, CanUndoWorkspace);
        RedoCommand = new RelayCommand(RedoLastChange, CanRedoWorkspace);
        ZoomInCommand = new RelayCommand(ZoomIn);
        ZoomOutCommand = new RelayCommand(ZoomOut);
        PreviousHorizonCommand = new RelayCommand(ShiftHorizonBack);
        NextHorizonCommand = new RelayCommand(ShiftHorizonForward);
        ExtendHorizonCommand = new RelayCommand(ExtendHorizonByWeek);
        OpenScheduleSettingsCommand = new RelayCommand(OpenScheduleSettings);
        ApplyScheduleSettingsCommand = new RelayCommand(ApplyScheduleSettings);
        CancelScheduleSettingsCommand = new RelayCommand(CancelScheduleSettings);
        OpenFreezeSettingsCommand = new RelayCommand(OpenFreezeSettings);
        CloseFreezeSettingsCommand = new RelayCommand(CloseFreezeSettings);
        OpenBoardAppearanceCommand = new RelayCommand(OpenBoardAppearance);
        CloseBoardAppearanceCommand = new RelayCommand(CloseBoardAppearance);
        TodayCommand = new RelayCommand(GoToToday);
        AddTaskCommand = new RelayCommand(AddNewTask);
        // Adding a task to the selected package is gated by CanEditSelectedWorkPackage, not just
        // by a non-null selection.
        AddTaskToSelectedWorkPackageCommand = new RelayCommand(AddTaskToSelectedWorkPackage, CanEditSelectedWorkPackage);
        // Moving a task up or down is gated separately, so the first task cannot move up and the
        // last cannot move down, as far as those predicates allow.
        MoveSelectedWorkPackageTaskUpCommand = new RelayCommand(MoveSelectedWorkPackageTaskUp, CanMoveSelectedWorkPackageTaskUp);

        MoveSelectedWorkPackageTaskDownCommand = new RelayCommand(MoveSelectedWorkPackageTaskDown, CanMoveSelectedWorkPackageTaskDown);
        // Delete is enabled only while both a task and a work package are selected.
        DeleteSelectedWorkPackageTaskCommand = new RelayCommand(DeleteSelectedWorkPackageTask, () => SelectedTask is not null && SelectedWorkPackage is not null);
        AddWorkPackageCommand = new RelayCommand(OpenQuickCreateWorkPackage);
        AddQuickCreateTaskRowCommand = new RelayCommand(AddQuickCreateTaskRow);
        RemoveQuickCreateTaskRowCommand = new RelayCommand<QuickCreateTaskRow>(RemoveQuickCreateTaskRow);
        CreateQuickWorkPackageCommand = new RelayCommand(CreateQuickWorkPackage);
        CancelQuickCreateWorkPackageCommand = new RelayCommand(CancelQuickCreateWorkPackage);
        // Rescheduling a single package needs only a selected work package; no task selection is
        // required.
        RescheduleSelectedWorkPackageCommand = new RelayCommand(RescheduleSelectedWorkPackage, () => SelectedWorkPackage is not null);
        AddResourceCommand = new RelayCommand(OpenQuickCreateResource);
        CreateQuickResourceCommand = new RelayCommand(CreateQuickResource);
        CancelQuickCreateResourceCommand = new RelayCommand(CancelQuickCreateResource);
        AddTeamCommand = new RelayCommand(AddNewTeam);
        // The scheduling commands have no predicate, so each is always enabled and the chosen
        // handler decides what to do on an empty workspace.
        ScheduleAllCommand = new RelayCommand(RunScheduleAll);
        RescheduleAllCommand = new RelayCommand(RunRescheduleAll);
        ScheduleAllPrioritizeDueDateCommand = new RelayCommand(RunScheduleAllPrioritizeDueDate);
        ScheduleAllMinimizeSetupCommand = new RelayCommand(RunScheduleAllMinimizeSetup);
        ScheduleAllMinimizeSetupLookAheadCommand = new RelayCommand(RunScheduleAllMinimizeSetupLookAhead);
        UnscheduleAllCommand = new RelayCommand(RunUnscheduleAll);
        ApplyFrozenUntilCommand = new RelayCommand(ApplyFrozenUntil);
        ClearFrozenUntilCommand = new RelayCommand(ClearFrozenUntil);
        // Jumping to the blocking task, focusing the earliest slot and scheduling now each have
        // their own predicate, so these buttons follow the selected task's state.
        JumpToBlockingTaskCommand = new RelayCommand(JumpToBlockingTask, CanJumpToBlockingTask);
        FocusEarliestSlotCommand = new RelayCommand(FocusEarliestSlot, CanFocusEarliestSlot);
        ScheduleSelectedTaskNowCommand = new RelayCommand(ScheduleSelectedTaskNow, CanRunScheduleSelectedTaskNow);
        FocusLateTasksCommand = new RelayCommand(FocusLateTasks);
        FocusNextTaskCommand = new RelayCommand(FocusNextTask);
        FocusUnscheduledPressureCommand = new RelayCommand(FocusUnscheduledPressure);
        ClearScheduleFilterCommand = new RelayCommand(ClearScheduleFilter, CanClearScheduleFilter);
        ToggleBoardFocusModeCommand = new RelayCommand(ToggleBoardFocusMode);
        ToggleScheduleSummaryCommand = new RelayCommand(ToggleScheduleSummary);
        ToggleAppThemeCommand = new RelayCommand(ToggleAppTheme);
        // Open and close set IsDataTableMode directly; IsScheduleWorkspaceVisible is the negation
        // of that flag.
        OpenDataTableCommand = new RelayCommand(() => IsDataTableMode = true);
        CloseDataTableCommand = new RelayCommand(() => IsDataTableMode = false);
        OpenDataTableSelectionCommand = new RelayCommand(OpenSelectedDataTableRow);
        FocusDataTableSelectionCommand = new RelayCommand(FocusSelectedDataTableRow);
        ScheduleDataTableSelectionCommand = new RelayCommand(ScheduleSelectedDataTableOperation);
        UnscheduleDataTableSelectionCommand = new RelayCommand(UnscheduleSelectedDataTableOperation);
        UpdateDataTableProgressCommand = new RelayCommand(UpdateSelectedDataTableProgress);
        CaptureScenarioBaselineCommand = new RelayCommand(CaptureScenarioBaseline);
        // Accept and revert are enabled only while their scenario predicates allow, and capturing
        // a baseline is always enabled.
        AcceptScenarioCommand = new RelayCommand(AcceptScenario, CanAcceptScenario);
        RevertScenarioCommand = new RelayCommand(RevertScenario, CanRevertScenario);
        PreviewRescheduleImpactCommand = new RelayCommand(PreviewRescheduleImpact);
        // Apply and cancel of the reschedule preview are gated separately, so cancel can stay
        // enabled in cases where apply is not.
        ApplyReschedulePreviewCommand = new RelayCommand(ApplyReschedulePreview, CanApplyReschedulePreview);
        CancelReschedulePreviewCommand = new RelayCommand(CancelReschedulePreview, CanCancelReschedulePreview);
        ScoreOptimizationRulesCommand = new RelayCommand(ScoreOptimizationRules);
        ApplySelectedOptimizationRuleCommand = new RelayCommand(ApplySelectedOptimizationRule, CanApplySelectedOptimizationRule);
        // These three commands only set SelectedRightPanelMode; every panel visibility flag above
        // is derived from that one value.
        ShowWorkQueuePanelCommand = new RelayCommand(() => SelectedRightPanelMode = RightPanelMode.WorkQueue);
        ShowDetailsPanelCommand = new RelayCommand(() => SelectedRightPanelMode = RightPanelMode.Details);
        ShowSetupPanelCommand = new RelayCommand(() => SelectedRightPanelMode = RightPanelMode.Setup);
        OpenWorkQueueItemCommand = new RelayCommand<WorkQueueItem>(OpenWorkQueueItem);
        FocusWorkQueueItemCommand = new RelayCommand<WorkQueueItem>(FocusWorkQueueItem);
        ScheduleWorkQueueItemCommand = new RelayCommand<WorkQueueItem>(ScheduleWorkQueueItem);
        // The summary tiles reuse existing navigation: three open setup categories, six open
        // filtered work queue views, and the freeze tile runs the same handler as
        // OpenFreezeSettingsCommand.
        OpenSummaryWorkPackagesCommand = new RelayCommand(ShowWorkPackagesSetup);
        OpenSummaryResourcesCommand = new RelayCommand(ShowResourcesSetup);
        OpenSummaryTasksCommand = new RelayCommand(ShowTasksSetup);
        OpenSummaryLateCommand = new RelayCommand(ShowLateWorkQueue);
        OpenSummaryOverdueUnscheduledCommand = new RelayCommand(ShowUnscheduledWorkQueue);
        OpenSummaryIssuesCommand = new RelayCommand(ShowDataIssuesWorkQueue);
        OpenSummaryInProgressCommand = new RelayCommand(ShowInProgressWorkQueue);
        OpenSummaryStaleProgressCommand = new RelayCommand(ShowStaleProgressWorkQueue);
        OpenSummaryOnHoldCommand = new RelayCommand(ShowOnHoldWorkQueue);
        OpenSummaryFreezeCommand = new RelayCommand(OpenFreezeSettings);
        // Saving the task inspector needs a selected task; the resource, team and work package
        // saves below follow the same rule for their own selections.
        SaveSelectedTaskCommand = new RelayCommand(SaveSelectedTask, () => SelectedTask is not null);
        OpenContextTaskDetailsCommand = new RelayCommand(OpenContextTaskDetails);
        FocusContextTaskCommand = new RelayCommand(FocusContextTask);
        ToggleContextTaskRelatedWorkViewCommand = new RelayCommand(ToggleContextTaskRelatedWorkView);
        // Among the context menu commands, only unschedule and schedule-now have predicates; the
        // others are always enabled and run against the context task.
        UnscheduleContextTaskCommand = new RelayCommand(UnscheduleContextTask, CanUnscheduleContextTask);
        ScheduleContextTaskNowCommand = new RelayCommand(ScheduleContextTaskNow, CanRunScheduleContextTaskNow);
        ToggleContextTaskPinCommand = new RelayCommand(ToggleContextTaskPin);
        ShowContextTaskUpstreamCommand = new RelayCommand(ShowContextPredecessors);
        ShowContextTaskDownstreamCommand = new RelayCommand(ShowContextSuccessors);
        ContextTaskUpdateProgressCommand = new RelayCommand(OpenContextTaskProgressDialog);
        StartContextTaskCommand = new RelayCommand(StartContextTask);
        CompleteContextTaskCommand = new RelayCommand(CompleteContextTask);
        ClearContextTaskProgressCommand = new RelayCommand(ClearContextTaskProgress);
        SaveTaskProgressDialogCommand = new RelayCommand(SaveTaskProgressDialog);
        CancelTaskProgressDialogCommand = new RelayCommand(CancelTaskProgressDialog);
        // An import preview can be applied only when it contains changes. It can be cancelled
        // whenever one is open.
        ApplyImportPreviewCommand = new RelayCommand(ApplyImportPreview, () => CanUseImportPreview() && ImportPreviewSections.Any(section => section.HasChanges));
        // Cancel uses the bare CanUseImportPreview check, so it stays enabled for a preview with
        // no changes, which apply rejects.
        CancelImportPreviewCommand = new RelayCommand(CancelImportPreviewAndNotify, CanUseImportPreview);
        MarkSelectedTaskInProgressCommand = new RelayCommand(MarkSelectedTaskInProgress, () => SelectedTask is not null);
        MarkSelectedTaskCompleteCommand = new RelayCommand(MarkSelectedTaskComplete, () => SelectedTask is not null);
        ClearSelectedTaskProgressCommand = new RelayCommand(ClearSelectedTaskProgress, () => SelectedTask is not null);
        SaveSelectedResourceCommand = new RelayCommand(SaveSelectedResource, () => SelectedResource is not null);
        SaveSelectedTeamCommand = new RelayCommand(SaveSelectedTeam, () => SelectedTeam is not null);
        SaveSelectedWorkPackageCommand = new RelayCommand(SaveSelectedWorkPackage, () => SelectedWorkPackage is not null);
        // Adding requires a resource to be selected first.
        AddResourceExceptionCommand = new RelayCommand(AddResourceException, CanEditSelectedResource);
        RemoveResourceExceptionCommand = new RelayCommand<ResourceDateException>(RemoveResourceException);
        ApplySoftPaletteCommand = new RelayCommand(ApplySoftPalette);
        ApplyHighContrastPaletteCommand = new RelayCommand(ApplyHighContrastPalette);
        ApplyMutedPaletteCommand = new RelayCommand(ApplyMutedPalette);
        ApplyColorblindSaferPaletteCommand = new RelayCommand(ApplyColorblindSaferPalette);
        // Delete and archive are gated by their own predicates instead of a plain null check on
        // the selection.
        DeleteTaskCommand = new RelayCommand(DeleteSelectedTask, CanDeleteSelectedTask);
        ArchiveResourceCommand = new RelayCommand(ArchiveSelectedResource, CanArchiveSelectedResource);
        // Enum.GetValues<T>() returns an array, which already implements IReadOnlyList<T>, so no
        // conversion is needed.
        UnscheduledSortModes = Enum.GetValues<UnscheduledSortMode>();
        TriageViewModes = Enum.GetValues<TriageViewMode>();
        // ToList runs once here, so these filter labels are computed at construction time and not
        // looked up again.
        WorkQueueFilters = Enum.GetValues<WorkQueueFilter>()
            .Select(filter => new WorkQueueFilterOption(filter, WorkQueueWorkbench.GetFilterLabel(filter)))
            .ToList();
        DataTableFilters = Enum.GetValues<DataTableFilter>()
            .Select(filter => new DataTableFilterOption(filter, DataTableWorkbench.GetFilterLabel(filter)))
            .ToList();
        SetupCategories = SetupWorkspaceCatalog.Categories;
        SchedulingProfiles = Enum.GetValues<SchedulingProfile>();
        // Theme and palette come from the settings store before Refresh, so the first rendering
        // already uses the saved appearance.
        AppTheme = _workspaceService.SettingsStore.LoadAppTheme();
        TimelinePalette = _workspaceService.SettingsStore.LoadTimelinePalette();
        // Subscribed before Refresh, so any change the service announces from now on reaches
        // HandleWorkspaceChanged.
        _workspaceService.WorkspaceChanged += HandleWorkspaceChanged;

        // The initial selection below reads Tasks, Resources, Teams and WorkPackages, so it must
        // come after this refresh.
        Refresh();

        // The view window is copied from the current workspace's view state after Refresh has run.
        VisibleStart = _workspaceService.CurrentWorkspace.ViewState.VisibleStart;
        VisibleEnd = _workspaceService.CurrentWorkspace.ViewState.VisibleEnd;
        // The settings panel shows the project start before the Schedule Window dialog is opened.
        ScheduleSettingsStartDateText = VisibleStart.ToString("yyyy-MM-dd");
        // With a freeze set, the text uses the invariant pattern yyyy-MM-dd HH:mm, so a freeze at
        // half past two in the afternoon ends in 14:30; with no freeze the box is empty.
        FrozenUntilText = _workspaceService.CurrentWorkspace.ViewState.FrozenUntil.HasValue
            ? _workspaceService.CurrentWorkspace.ViewState.FrozenUntil.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : string.Empty;

        // Selects the first task in list order, or none when the workspace has no tasks.
        SelectedTask = Tasks.FirstOrDefault()?.Clone();
        // The preferred resource is the one the selected task is assigned to, matched
        // case-insensitively; with no task or no match, the first resource is used, and with no
        // resources the selection is null.
        var firstResource = SelectedTask is null
            ? null
            : Resources.FirstOrDefault(resource => string.Equals(resource.ResourceId, SelectedTask.AssignedResourceId, StringComparison.OrdinalIgnoreCase));
        SelectedResource = (firstResource ?? Resources.FirstOrDefault())?.Clone();
        // A team is chosen only when a resource was selected: its own team by TeamId if one
        // matches, else the first team. Otherwise SelectedTeam is left unset.
        if (SelectedResource is not null)
        {
            SelectedTeam = Teams.FirstOrDefault(team => string.Equals(team.TeamId, SelectedResource.TeamId, StringComparison.OrdinalIgnoreCase))?.Clone()
                ?? Teams.FirstOrDefault()?.Clone();
        }

        // The first work package is preferred. The selected task's package is used only when
        // there is none.
        SelectedWorkPackage = WorkPackages
            .FirstOrDefault()?.Clone()
            ?? (SelectedTask is not null
                ? WorkPackages.FirstOrDefault(workPackage => string.Equals(workPackage.WorkPackageId, SelectedTask.WorkPackageId, StringComparison.OrdinalIgnoreCase))?.Clone()
                : null);
    }

    /// <summary>
    /// Public entry so code outside the view model can request the same full refresh the
    /// constructor performs.
    /// </summary>
    public void RefreshFromWorkspace()
    {
        Refresh();
    }

    /// <summary>
    /// The service builds the blank workspace first, and then the selections are cleared, so no
    /// inspector keeps objects from the previous workspace.
    /// </summary>
    private void CreateNewWorkspace()
    {
        _workspaceService.CreateNewWorkspace(null);
        ClearSelections();
        WorkflowStatusText = "New blank schedule created. Save As when you are ready to keep it.";
    }

    /// <summary>
    /// The service loads the demo for the given kind, and the selections are cleared afterwards for
    /// the same reason as in CreateNewWorkspace.
    /// </summary>
    private void LoadDemoWorkspace(DemoWorkspaceKind kind)
    {
        _workspaceService.LoadDemoWorkspace(kind);
        ClearSelections();
        WorkflowStatusText = "Loaded " + GetDemoWorkspaceName(kind) + " demo data as an unsaved schedule.";
    }

    /// <summary>
    /// Maps each demo kind to its display name; any value not listed falls back to "Scheduling",
    /// giving "Loaded Scheduling demo data as an unsaved schedule."
    /// </summary>
    private static string GetDemoWorkspaceName(DemoWorkspaceKind kind)
    {
        return kind switch
        {
            DemoWorkspaceKind.ProductionScheduling => "Production Scheduling",
            DemoWorkspaceKind.TeamScheduling => "Team Scheduling",
            DemoWorkspaceKind.ProjectScheduling => "Project Scheduling",
            DemoWorkspaceKind.ServiceInstall => "Service / Install Scheduling",
            DemoWorkspaceKind.ReadinessConstraints => "Readiness Constraints",
            DemoWorkspaceKind.SharedResources => "Shared Resources",
            _ => "Scheduling"
        };
    }

    /// <summary>
    /// The status names the file from the service's current path, read after the save completes.
    /// </summary>
    private void SaveCurrentWorkspace()
    {
        _workspaceService.SaveWorkspace();
        WorkflowStatusText = "Saved " + GetWorkspaceDisplayName(_workspaceService.CurrentWorkspacePath) + ".";
    }

    /// <summary>
    /// The status text is set without checking what the service undid; the command predicate is
    /// what keeps this from running when there is nothing to undo.
    /// </summary>
    private void UndoLastChange()
    {
        _workspaceService.Undo();
        WorkflowStatusText = "Undid the last schedule change.";
    }

    private void RedoLastChange()
    {
        _workspaceService.Redo();
        WorkflowStatusText = "Redid the last schedule change.";
    }

    /// <summary>
    /// The dialog length is the window span rounded up to whole days, with a minimum of 1. A window
    /// from 08:00 on one day to 20:00 two days later is 2.5 days and shows as 3; an empty or
    /// reversed window shows as 1.
    /// </summary>
    private void OpenScheduleSettings()
    {
        var viewState = _workspaceService.CurrentWorkspace.ViewState;
        var lengthDays = Math.Max(1, (int)Math.Ceiling((viewState.VisibleEnd - viewState.VisibleStart).TotalDays));
        ScheduleSettingsStartDateText = viewState.VisibleStart.ToString("yyyy-MM-dd");
        ScheduleSettingsLengthDaysText = lengthDays.ToString();
        ScheduleSettingsValidationMessage = string.Empty;
        IsScheduleSettingsOpen = true;
    }

    /// <summary>
    /// Cancelling leaves the text fields as typed; OpenScheduleSettings refills them from the view
    /// state the next time the dialog opens.
    /// </summary>
    private void CancelScheduleSettings()
    {
        IsScheduleSettingsOpen = false;
        ScheduleSettingsValidationMessage = string.Empty;
    }

    /// <summary>
    /// Both fields are parsed before anything changes. Errors are collected, deduplicated and shown
    /// together, and the view state stays unchanged if either value is missing, even when the
    /// parser added no error.
    /// </summary>
    private void ApplyScheduleSettings()
    {
        var errors = new List<string>();
        var startDate = ParseRequiredDate(ScheduleSettingsStartDateText, "Start date", errors);
        var lengthDays = ParsePositiveInteger(ScheduleSettingsLengthDaysText, "Schedule length", errors);
        if (errors.Count > 0 || !startDate.HasValue || !lengthDays.HasValue)
        {
            ScheduleSettingsValidationMessage = string.Join(" ", errors.Distinct());
            return;
        }

        // The end is computed from the start, so a length of 14 sets the end exactly 14 days after
        // the start date, at the same time of day the parsed start carries.
        _workspaceService.CurrentWorkspace.ViewState.VisibleStart = startDate.Value;
        _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = startDate.Value.AddDays(lengthDays.Value);
        IsScheduleSettingsOpen = false;
        ScheduleSettingsValidationMessage = string.Empty;
        WorkflowStatusText = $"Schedule window set to {startDate:yyyy-MM-dd} through {startDate.Value.AddDays(lengthDays.Value):yyyy-MM-dd}.";
        // The view state was written directly rather than through a service method, so Refresh is
        // called here to redraw the board for the new window.
        Refresh();
    }

    /// <summary>
    /// Each opening reloads the text from the stored freeze time, which discards any unapplied edit
    /// left in the box; with no freeze the text is empty.
    /// </summary>
    private void OpenFreezeSettings()
    {
        FrozenUntilText = _workspaceService.CurrentWorkspace.ViewState.FrozenUntil?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        IsFreezeSettingsOpen = true;
    }

    /// <summary>
    /// The draft is reset before the dialog opens, so text left from a cancelled attempt never
    /// carries over.
    /// </summary>
    private void OpenQuickCreateWorkPackage()
    {
        ResetQuickCreateDraft();
        IsQuickCreateWorkPackageOpen = true;
    }

    /// <summary>
    /// Cancelling keeps the draft rows; they are cleared only when the dialog is opened again.
    /// </summary>
    private void CancelQuickCreateWorkPackage()
    {
        IsQuickCreateWorkPackageOpen = false;
        QuickCreateValidationMessage = string.Empty;
    }

    /// <summary>
    /// The default name counts the existing rows, so with two rows the new one is "Task 3", with a
    /// duration text of 60 minutes.
    /// </summary>
    private void AddQuickCreateTaskRow()
    {
        QuickCreateTaskRows.Add(new QuickCreateTaskRow
        {
            Name = $"Task {QuickCreateTaskRows.Count + 1}",
            DurationMinutes = "60"
        });
    }

    /// <summary>
    /// A null row is ignored, and the last remaining row cannot be removed, so the dialog always
    /// shows at least one task row.
    /// </summary>
    private void RemoveQuickCreateTaskRow(QuickCreateTaskRow? row)
    {
        if (row is null || QuickCreateTaskRows.Count <= 1)
        {
            return;
        }

        QuickCreateTaskRows.Remove(row);
    }

    /// <summary>
    /// All fields are checked before anything is created, so one message can list every problem.
    /// Nothing is written to the workspace while any error exists.
    /// </summary>
    private void CreateQuickWorkPackage()
    {
        var errors = new List<string>();
        var name = QuickCreateWorkPackageName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            errors.Add("Name is required.");
        }

        // Due date and ready-after are optional, and priority falls back to 0 through
        // ParseIntegerOrDefault; invalid text in any of them adds an error.
        var dueDate = ParseOptionalDateTime(QuickCreateDueDateText, "Due date", errors);
        var readyAfter = ParseOptionalDateTime(QuickCreateReadyAfterText, "Ready after", errors);
        var priority = ParseIntegerOrDefault(QuickCreatePriorityText, 0, "Priority", errors);
        var taskDrafts = new List<WorkPackageTaskDraft>();
        // Rows are validated independently and numbered from 1 in messages. A row becomes a draft
        // only when it has both a name and a valid duration.
        for (var index = 0; index < QuickCreateTaskRows.Count; index++)
        {
            var row = QuickCreateTaskRows[index];
            var taskName = row.Name.Trim();
            if (string.IsNullOrWhiteSpace(taskName))
            {
                errors.Add($"Task {index + 1} needs a name.");
            }

            var duration = ParsePositiveInteger(row.DurationMinutes, $"Task {index + 1} duration", errors);
            if (!string.IsNullOrWhiteSpace(taskName) && duration.HasValue)
            {
                taskDrafts.Add(new WorkPackageTaskDraft
                {
                    Name = taskName,
                    DurationMinutes = duration.Value
                });
            }
        }

        // For example, rows "Cut"/60 and ""/30 yield one draft plus the error "Task 2 needs a
        // name.", and that error alone blocks creation; this check matters when no row survives at
        // all.
        if (taskDrafts.Count == 0)
        {
            errors.Add("Add at least one task.");
        }

        if (errors.Count > 0)
        {
            // Distinct drops repeated messages before they are joined with spaces.
            QuickCreateValidationMessage = string.Join(" ", errors.Distinct());
            return;
        }

        // The new package's release date is the start of the visible schedule window; every other
        // field comes from the dialog.
        var workPackage = _workspaceService.CreateWorkPackageWithTasks(new WorkPackageDraft
        {
            Name = name,
            ReleaseDate = _workspaceService.CurrentWorkspace.ViewState.VisibleStart,
            ReadyAfter = readyAfter,
            DueDate = dueDate,
            Priority = priority,
            Color = QuickCreateColor,
            Notes = QuickCreateNotes,
            ExternalSourceSystem = QuickCreateExternalSourceSystem,
            ExternalRecordId = QuickCreateExternalRecordId,
            ExternalDisplayCode = QuickCreateExternalDisplayCode,
            Tasks = taskDrafts
        });

        // On success the dialog closes and its validation message is cleared before the new
        // package is selected.
        IsQuickCreateWorkPackageOpen = false;
        QuickCreateValidationMessage = string.Empty;
        SelectedWorkPackage = workPackage.Clone();
        // The task selected after creation is the package's task with the lowest OperationNumber,
        // read back from the workspace by case-insensitive package id.
        SelectedTask = _workspaceService.CurrentWorkspace.Tasks
            .Where(task => string.Equals(task.WorkPackageId, workPackage.WorkPackageId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(task => task.OperationNumber)
            .FirstOrDefault()?.Clone();
    }

    /// <summary>
    /// As with work packages, the resource draft is reset each time the dialog opens.
    /// </summary>
    private void OpenQuickCreateResource()
    {
        ResetQuickCreateResourceDraft();
        IsQuickCreateResourceOpen = true;
    }

    private void CancelQuickCreateResource()
    {
        IsQuickCreateResourceOpen = false;
        QuickCreateResourceValidationMessage = string.Empty;
    }

    /// <summary>
    /// Name and both hours are validated together, and the resource is created only when no error
    /// was collected.
    /// </summary>
    private void CreateQuickResource()
    {
        var errors = new List<string>();
        var name = QuickCreateResourceName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            errors.Add("Name is required.");
        }

        var startHour = ParseHour(QuickCreateResourceStartHour, "Start hour", errors);
        var endHour = ParseHour(QuickCreateResourceEndHour, "End hour", errors);
        // The end hour must be strictly later than the start hour, so 8 to 8 and an overnight 22
        // to 6 are both rejected, while 8 to 17 passes.
        if (startHour.HasValue && endHour.HasValue && endHour.Value <= startHour.Value)
        {
            errors.Add("End hour must be after start hour.");
        }

        if (errors.Count > 0)
        {
            QuickCreateResourceValidationMessage = string.Join(" ", errors.Distinct());
            return;
        }

        // The null-forgiving reads of the two hours rely on ParseHour having recorded an error
        // whenever it returned no value.
        var resource = _workspaceService.CreateResource(new ResourceDraft
        {
            Name = name,
            TeamId = QuickCreateResourceTeamId,
            NewTeamName = QuickCreateResourceNewTeamName,
            CapabilityTagsText = QuickCreateResourceCapabilityTags,
            WorkdayStartHour = startHour!.Value,
            WorkdayEndHour = endHour!.Value,
            Color = QuickCreateResourceColor,
            IsActive = QuickCreateResourceIsActive,
            Notes = QuickCreateResourceNotes
        });

        // After creation only the new resource stays selected; task, team and work package
        // selections are cleared so the inspector shows the resource.
        IsQuickCreateResourceOpen = false;
        QuickCreateResourceValidationMessage = string.Empty;
        SelectedResource = resource.Clone();
        SelectedTask = null;
        SelectedTeam = null;
        SelectedWorkPackage = null;
    }

    /// <summary>
    /// A single-task drop forwards a null group, which the full overload treats as an empty list.
    /// </summary>
    public void HandleTimelineDrop(string taskId, string resourceId, DateTimeOffset displayStart)
    {
        HandleTimelineDrop(taskId, resourceId, displayStart, null);
    }

    /// <summary>
    /// Names for the status message are looked up with exact, case-sensitive id matches and fall
    /// back to the raw ids. The group list drops blank ids and case-insensitive duplicates.
    /// </summary>
    public void HandleTimelineDrop(string taskId, string resourceId, DateTimeOffset displayStart, IReadOnlyList<string>? taskIds)
    {
        var taskName = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task => task.TaskId == taskId)?.Name ?? taskId;
        var resourceName = _workspaceService.CurrentWorkspace.Resources.FirstOrDefault(resource => resource.ResourceId == resourceId)?.Name ?? resourceId;
        var groupTaskIds = taskIds?
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];

        // The branches are checked in order: chain move wins over a group, and a group needs more
        // than one distinct id. A group that reduces to one id is moved as a single task.
        try
        {
            if (IsChainMoveEnabled)
            {
                _workspaceService.MoveWorkPackage(taskId, resourceId, displayStart, SelectedChainMoveMode, true, true);
            }
            else if (groupTaskIds.Count > 1)
            {
                _workspaceService.MoveTaskGroup(groupTaskIds, taskId, resourceId, displayStart, true, true);
            }
            else
            {
                _workspaceService.MoveTask(taskId, resourceId, displayStart, false, true, true);
            }
        }
        catch (Exception exception)
        {
            // The failure is reported in the status bar and then rethrown, so the caller still
            // sees the exception and no success message is written.
            WorkflowStatusText = "Could not move \"" + taskName + "\": " + exception.Message;
            throw;
        }

        // The start is read back from the workspace after the move, because the service may place
        // the task somewhere other than the drop point; it falls back to the drop time if the task
        // is not found.
        var movedStart = _workspaceService.CurrentWorkspace.Tasks.FirstOrDefault(task => task.TaskId == taskId)?.ScheduledStart ?? displayStart;
        // The message uses the same branch order as the move above, so the wording matches the
        // kind of move that was made.
        WorkflowStatusText = IsChainMoveEnabled
            ? $"Moved work package for \"{taskName}\" to {resourceName} at {movedStart:MM/dd HH:mm}."
            : groupTaskIds.Count > 1
                ? $"Moved {groupTaskIds.Count} tasks with \"{taskName}\" to {resourceName} at {movedStart:MM/dd HH:mm}."
                : $"Moved \"{taskName}\" to {resourceName} at {movedStart:MM/dd HH:mm}.";
        // The refresh is deferred, so the inspector's copies are read again now; saving a stale
        // copy would put the task back.
        RefreshSelectedTaskAndWorkPackage();
        // The timeline is redrawn here, once the inspector copies have been read again.
        RefreshTimeline();
    }
}
