/*
 * Reacts to changes of the view model's observable properties and backs its commands. Property
 * hooks write choices into the workspace view state, persist settings, rebuild derived lists, or
 * make commands re-check whether they can run. Command methods mostly forward to shared helpers
 * such as LoadDemoWorkspace, ShiftHorizon, ShowWorkQueueFilter and
 * RunSchedulingActionWithFeedback. The selected resource, team and work package are looked up
 * again by id whenever the workspace changes. Board settings call either a full Refresh or the
 * lighter RefreshTimeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private static readonly TimeSpan StaleProgressThreshold = TimeSpan.FromHours(4);

    /// <summary>
    /// Rebuilds the selected package's task list, validation messages and KPI lines. Tasks are
    /// ordered by operation number, then by sequence. Ids match ignoring case, so "WP-1" and "wp-1"
    /// are the same package.
    /// </summary>
    partial void OnSelectedWorkPackageChanged(WorkPackage? value)
    {
        // Both id maps are built once here and shared by every CreateDisplayTask call below,
        // instead of being rebuilt for each task.
        var workPackagesById = ScheduleSemantics.BuildWorkPackagesById(_workspaceService.CurrentWorkspace.WorkPackages);
        var tasksById = ScheduleSemantics.BuildTasksById(_workspaceService.CurrentWorkspace.Tasks);
        // With no selection the Where clause matches nothing, so the task list is synced to empty.
        Sync(
            SelectedWorkPackageTasks,
            _workspaceService.CurrentWorkspace.Tasks
                .Where(task => value is not null && string.Equals(task.WorkPackageId, value.WorkPackageId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(task => task.OperationNumber)
                .ThenBy(task => task.Sequence)
                .Select(item => CreateDisplayTask(item, tasksById, workPackagesById)));

        // With no selection, Sync gets empty arrays for the messages and the KPI lines, as it does
        // for the tasks above.
        IReadOnlyList<ValidationMessage> messages = value is not null
            ? _workspaceService.BuildWorkPackageMessages(value.WorkPackageId)
            : Array.Empty<ValidationMessage>();
        Sync(SelectedWorkPackageMessages, messages);

        IReadOnlyList<WorkPackageKpiLine> kpiLines = value is not null
            ? _workspaceService.BuildWorkPackageKpiLines(value.WorkPackageId)
            : Array.Empty<WorkPackageKpiLine>();
        Sync(SelectedWorkPackageKpiLines, kpiLines);

        // Runs last, so the commands' checks see the new selection and its lists.
        UpdateSelectionCommandStates();
    }

    /// <summary>
    /// IsDarkTheme mirrors the enum. The settings store saves the theme on every change, including
    /// changes made by ToggleAppTheme.
    /// </summary>
    partial void OnAppThemeChanged(AppTheme value)
    {
        IsDarkTheme = value == AppTheme.Dark;
        _workspaceService.SettingsStore.SaveAppTheme(value);
    }

    partial void OnTimelinePaletteChanged(TimelinePalette value)
    {
        // Subscribing to the new palette means that edits to its individual colors also reach
        // TimelinePalette_PropertyChanged. The palette is then saved straight away.
        value.PropertyChanged += TimelinePalette_PropertyChanged;
        PersistTimelinePalette();
    }

    partial void OnUnscheduledSortModeChanged(UnscheduledSortMode value)
    {
        Refresh();
    }

    partial void OnGroupUnscheduledByWorkPackageChanged(bool value)
    {
        Refresh();
    }

    partial void OnScheduleFilterTextChanged(string value)
    {
        // The text is written into the workspace view state before the refresh. The clear command
        // is notified because CanClearScheduleFilter reads this same text.
        _workspaceService.CurrentWorkspace.ViewState.Filters = value;
        Refresh();
        ClearScheduleFilterCommand.NotifyCanExecuteChanged();
    }

    partial void OnGroupTimelineByTeamChanged(bool value)
    {
        // As with the filter text, the grouping is stored in the workspace view state before the
        // refresh.
        _workspaceService.CurrentWorkspace.ViewState.GroupByTeam = value;
        Refresh();
    }

    partial void OnCanScheduleContextTaskNowChanged(bool value)
    {
        // CanRunScheduleContextTaskNow returns this flag, so the command has to query it again
        // after each change.
        ScheduleContextTaskNowCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsDataTableModeChanged(bool value)
    {
        // Raised here so that bindings read IsScheduleWorkspaceVisible again whenever the table
        // mode flips.
        OnPropertyChanged(nameof(IsScheduleWorkspaceVisible));
    }

    partial void OnSelectedDataTableTabChanged(DataTableTab value)
    {
        NotifyDataTableCommandsChanged();
    }

    partial void OnSelectedDataTableFilterChanged(DataTableFilter value)
    {
        RefreshFilteredDataTableRows();
    }

    partial void OnDataTableSearchTextChanged(string value)
    {
        RefreshFilteredDataTableRows();
    }

    partial void OnSelectedOperationGridRowChanged(OperationGridRow? value)
    {
        // A non-null row also selects the same task on the board and updates the dependency
        // feedback for it. A cleared row leaves the board selection as it was.
        if (value is not null)
        {
            BoardSelectedTaskId = value.TaskId;
            UpdateDependencyPreviewRelationFeedback(value.TaskId);
        }

        NotifyDataTableCommandsChanged();
    }

    partial void OnSelectedDispatchGridRowChanged(DispatchGridRow? value)
    {
        // Same steps as the operation-grid handler above, for dispatch rows.
        if (value is not null)
        {
            BoardSelectedTaskId = value.TaskId;
            UpdateDependencyPreviewRelationFeedback(value.TaskId);
        }

        NotifyDataTableCommandsChanged();
    }

    partial void OnSelectedScenarioGridRowChanged(ScenarioGridRow? value)
    {
        NotifyDataTableCommandsChanged();
    }

    partial void OnSelectedOptimizationScoreGridRowChanged(OptimizationScoreGridRow? value)
    {
        // Only the apply-rule command depends on this row, so only that command is notified.
        ApplySelectedOptimizationRuleCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedProgressGridRowChanged(OperationGridRow? value)
    {
        NotifyDataTableCommandsChanged();
    }

    partial void OnSelectedIssueGridRowChanged(WorkQueueItem? value)
    {
        NotifyDataTableCommandsChanged();
    }

    partial void OnIsScenarioBaselineActiveChanged(bool value)
    {
        // Both of these commands test IsScenarioBaselineActive in their CanExecute checks.
        AcceptScenarioCommand.NotifyCanExecuteChanged();
        RevertScenarioCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsReschedulePreviewActiveChanged(bool value)
    {
        // Both of these preview commands test IsReschedulePreviewActive.
        ApplyReschedulePreviewCommand.NotifyCanExecuteChanged();
        CancelReschedulePreviewCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedRightPanelModeChanged(RightPanelMode value)
    {
        // The three mode flags are raised together so that each binding sees exactly one panel
        // mode as active.
        OnPropertyChanged(nameof(IsWorkQueueMode));
        OnPropertyChanged(nameof(IsDetailsMode));
        OnPropertyChanged(nameof(IsSetupMode));
        NotifyInspectorVisibilityChanged();
    }

    partial void OnSelectedWorkQueueFilterChanged(WorkQueueFilter value)
    {
        RefreshFilteredWorkQueueItems();
    }

    partial void OnSelectedWorkQueueItemChanged(WorkQueueItem? value)
    {
        SelectWorkQueuePreview(value);
    }

    partial void OnSelectedSetupCategoryChanged(SetupCategory value)
    {
        NotifyInspectorVisibilityChanged();
    }

    partial void OnSelectedInspectorKindChanged(InspectorKind value)
    {
        NotifyInspectorVisibilityChanged();
    }

    partial void OnSelectedTriageViewChanged(TriageViewMode value)
    {
        Refresh();
    }

    partial void OnActiveSchedulingProfileChanged(SchedulingProfile value)
    {
        // A new feature set is created from the factory on every profile change.
        ActiveSchedulingFeatures = _schedulingProfileFactory.Create(value);
    }

    private void HandleWorkspaceChanged(object? sender, EventArgs e)
    {
        // The selections are detached copies, so they are copied again from the changed workspace;
        // saving a stale copy would undo the change.
        RefreshSelectedTaskAndWorkPackage();
        // If no resource with the old id remains, FirstOrDefault yields null and the selection is
        // cleared. Ids match ignoring case. The team below follows the same rule.
        SelectedResource = SelectedResource is null
            ? null
            : _workspaceService.CurrentWorkspace.Resources.FirstOrDefault(resource => string.Equals(resource.ResourceId, SelectedResource.ResourceId, StringComparison.OrdinalIgnoreCase))?.Clone();
        SelectedTeam = SelectedTeam is null
            ? null
            : _workspaceService.CurrentWorkspace.Teams.FirstOrDefault(team => string.Equals(team.TeamId, SelectedTeam.TeamId, StringComparison.OrdinalIgnoreCase))?.Clone();
        Refresh();
    }

    private bool HasWorkspacePath()
    {
        // A path made only of whitespace counts as no path.
        return !string.IsNullOrWhiteSpace(_workspaceService.CurrentWorkspacePath);
    }

    private void LoadProductionSchedulingDemo()
    {
        // Each demo loader passes one DemoWorkspaceKind to the shared LoadDemoWorkspace.
        LoadDemoWorkspace(DemoWorkspaceKind.ProductionScheduling);
    }

    private void LoadTeamSchedulingDemo()
    {
        LoadDemoWorkspace(DemoWorkspaceKind.TeamScheduling);
    }

    private void LoadProjectSchedulingDemo()
    {
        LoadDemoWorkspace(DemoWorkspaceKind.ProjectScheduling);
    }

    private void LoadServiceInstallDemo()
    {
        LoadDemoWorkspace(DemoWorkspaceKind.ServiceInstall);
    }

    private void LoadReadinessConstraintsDemo()
    {
        LoadDemoWorkspace(DemoWorkspaceKind.ReadinessConstraints);
    }

    private void LoadSharedResourcesDemo()
    {
        LoadDemoWorkspace(DemoWorkspaceKind.SharedResources);
    }

    private bool CanUndoWorkspace()
    {
        return _workspaceService.CanUndo;
    }

    private bool CanRedoWorkspace()
    {
        return _workspaceService.CanRedo;
    }

    private void ShiftHorizonBack()
    {
        // Back and forward shift by -7 and +7, the same step that ExtendHorizonByWeek passes to
        // ExtendHorizon.
        ShiftHorizon(-7);
    }

    private void ShiftHorizonForward()
    {
        ShiftHorizon(7);
    }

    private void ExtendHorizonByWeek()
    {
        ExtendHorizon(7);
    }

    private void CloseFreezeSettings()
    {
        IsFreezeSettingsOpen = false;
    }

    private void OpenBoardAppearance()
    {
        IsBoardAppearanceOpen = true;
    }

    private void CloseBoardAppearance()
    {
        IsBoardAppearanceOpen = false;
    }

    private void GoToToday()
    {
        // The start is 08:00 on today's local date, whatever the current time. The fixed hour does
        // not use DayStartHour. The window then runs for seven days at daily zoom. For example, at
        // 15:30 on any day it shows 08:00 that day to 08:00 a week later.
        var start = DateTimeOffset.Now.Date.AddHours(8);
        _workspaceService.CurrentWorkspace.ViewState.ZoomLevel = TimelineZoomLevel.Daily;
        _workspaceService.CurrentWorkspace.ViewState.VisibleStart = start;
        _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = start.AddDays(7);
        Refresh();
    }

    private void AddNewTask()
    {
        // The task returned by AddTask becomes the selection. The resource and team selections are
        // cleared so that the inspector concerns only the new task.
        SelectedTask = _workspaceService.AddTask(null);
        SelectedResource = null;
        SelectedTeam = null;
        // Stays null when the task has no package id or no package has that id. Otherwise the
        // matching package is cloned.
        SelectedWorkPackage = SelectedTask?.WorkPackageId is null
            ? null
            : _workspaceService.CurrentWorkspace.WorkPackages
                .FirstOrDefault(workPackage => string.Equals(workPackage.WorkPackageId, SelectedTask!.WorkPackageId, StringComparison.OrdinalIgnoreCase))
                ?.Clone();
        ShowInspector(InspectorKind.Task);
    }

    private bool CanScheduleSelectedWorkPackage()
    {
        // Scheduling and unscheduling a work package both need only a selection.
        return SelectedWorkPackage is not null;
    }

    private bool CanUnscheduleSelectedWorkPackage()
    {
        return SelectedWorkPackage is not null;
    }

    private void AddNewTeam()
    {
        SelectedTeam = _workspaceService.AddTeam();
    }

    private void RunScheduleAll()
    {
        // Each scheduling command passes a label and a workspace-service method to the same
        // feedback wrapper.
        RunSchedulingActionWithFeedback("Schedule All", _workspaceService.ScheduleAll);
    }

    private void RunRescheduleAll()
    {
        RunSchedulingActionWithFeedback("Reschedule All", _workspaceService.RescheduleAll);
    }

    private void RunScheduleAllPrioritizeDueDate()
    {
        RunSchedulingActionWithFeedback("Prioritize Due Date", _workspaceService.ScheduleAllPrioritizeDueDate);
    }

    private void RunScheduleAllMinimizeSetup()
    {
        RunSchedulingActionWithFeedback("Minimize Setup", _workspaceService.ScheduleAllMinimizeSetup);
    }

    private void RunScheduleAllMinimizeSetupLookAhead()
    {
        RunSchedulingActionWithFeedback("Minimize Setup + Look Ahead", _workspaceService.ScheduleAllMinimizeSetupLookAhead);
    }

    private void RunUnscheduleAll()
    {
        RunSchedulingActionWithFeedback("Unschedule All", _workspaceService.UnscheduleAll);
    }

    private bool CanClearScheduleFilter()
    {
        // A filter of only whitespace counts as empty, so the clear command stays disabled.
        return !string.IsNullOrWhiteSpace(ScheduleFilterText);
    }

    private void ToggleBoardFocusMode()
    {
        IsBoardFocusMode = !IsBoardFocusMode;
    }

    private void ToggleScheduleSummary()
    {
        IsScheduleSummaryExpanded = !IsScheduleSummaryExpanded;
    }

    private void ToggleAppTheme()
    {
        // Any value other than Dark becomes Dark. Setting the property fires OnAppThemeChanged,
        // which saves the theme.
        AppTheme = AppTheme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
    }

    private void ShowDataTable()
    {
        IsDataTableMode = true;
    }

    private void ShowScheduleWorkspace()
    {
        IsDataTableMode = false;
    }

    private bool CanScheduleSelectedOperation()
    {
        // With no row, null == false is false, so the command is disabled. The command is enabled
        // only when a selected row is not scheduled. The unschedule check below uses ?? false and
        // needs a scheduled row.
        return SelectedOperationGridRow?.IsScheduled == false;
    }

    private bool CanUnscheduleSelectedOperation()
    {
        return SelectedOperationGridRow?.IsScheduled ?? false;
    }

    private bool HasSelectedDataTableRow()
    {
        // Issue rows and optimization-score rows do not count for this check.
        return SelectedOperationGridRow is not null
            || SelectedDispatchGridRow is not null
            || SelectedScenarioGridRow is not null
            || SelectedProgressGridRow is not null;
    }

    private bool CanAcceptScenario()
    {
        return IsScenarioBaselineActive;
    }

    private bool CanRevertScenario()
    {
        return IsScenarioBaselineActive;
    }

    private bool CanApplyReschedulePreview()
    {
        return IsReschedulePreviewActive;
    }

    private bool CanCancelReschedulePreview()
    {
        return IsReschedulePreviewActive;
    }

    private bool CanApplySelectedOptimizationRule()
    {
        return SelectedOptimizationScoreGridRow is not null;
    }

    private void ShowWorkQueuePanel()
    {
        // Each panel command passes one mode to SelectRightPanelMode.
        SelectRightPanelMode(RightPanelMode.WorkQueue);
    }

    private void ShowDetailsPanel()
    {
        SelectRightPanelMode(RightPanelMode.Details);
    }

    private void ShowSetupPanel()
    {
        SelectRightPanelMode(RightPanelMode.Setup);
    }

    private void ShowWorkPackagesSetup()
    {
        ShowSetupCategory(SetupCategory.WorkPackages);
    }

    private void ShowResourcesSetup()
    {
        ShowSetupCategory(SetupCategory.Resources);
    }

    private void ShowTasksSetup()
    {
        ShowSetupCategory(SetupCategory.Tasks);
    }

    private void ShowLateWorkQueue()
    {
        // Each work-queue command passes one filter to ShowWorkQueueFilter.
        ShowWorkQueueFilter(WorkQueueFilter.Late);
    }

    private void ShowUnscheduledWorkQueue()
    {
        ShowWorkQueueFilter(WorkQueueFilter.Unscheduled);
    }

    private void ShowDataIssuesWorkQueue()
    {
        ShowWorkQueueFilter(WorkQueueFilter.DataIssues);
    }

    private void ShowInProgressWorkQueue()
    {
        ShowWorkQueueFilter(WorkQueueFilter.InProgress);
    }

    private void ShowStaleProgressWorkQueue()
    {
        ShowWorkQueueFilter(WorkQueueFilter.StaleProgress);
    }

    private void ShowOnHoldWorkQueue()
    {
        ShowWorkQueueFilter(WorkQueueFilter.OnHold);
    }

    private bool CanEditSelectedTask()
    {
        return SelectedTask is not null;
    }

    private bool CanRunScheduleContextTaskNow()
    {
        // Mirrors CanScheduleContextTaskNow. The change handler for that flag notifies the
        // command.
        return CanScheduleContextTaskNow;
    }

    private void ShowContextPredecessors()
    {
        // Passing true asks for predecessors and false asks for successors.
        ShowContextDependencyTasks(true);
    }

    private void ShowContextSuccessors()
    {
        ShowContextDependencyTasks(false);
    }

    private bool HasTaskProgressDialogTask()
    {
        return !string.IsNullOrWhiteSpace(TaskProgressDialogTaskId);
    }

    private void ApplyImportPreview()
    {
        // Applying the preview is left to the subscribers of this event.
        ApplyImportPreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    private bool CanUseImportPreview()
    {
        return IsImportPreviewOpen;
    }

    private void CancelImportPreviewAndNotify()
    {
        // The preview's local state is canceled first, then subscribers are told.
        CancelImportPreview();
        ImportPreviewCanceledRequested?.Invoke(this, EventArgs.Empty);
    }

    private bool CanScheduleSelectedTask()
    {
        return SelectedTask is not null;
    }

    private bool CanUnscheduleSelectedTask()
    {
        return SelectedTask is not null;
    }

    private bool CanDuplicateSelectedTask()
    {
        return SelectedTask is not null;
    }

    private bool CanEditSelectedResource()
    {
        return SelectedResource is not null;
    }

    private bool CanEditSelectedTeam()
    {
        return SelectedTeam is not null;
    }

    private bool CanEditSelectedWorkPackage()
    {
        return SelectedWorkPackage is not null;
    }

    private bool CanDuplicateSelectedResource()
    {
        return SelectedResource is not null;
    }

    private void ApplySoftPalette()
    {
        // Each preset command passes a newly built palette to ApplyPalette.
        ApplyPalette(TimelinePalette.Soft());
    }

    private void ApplyHighContrastPalette()
    {
        ApplyPalette(TimelinePalette.HighContrast());
    }

    private void ApplyMutedPalette()
    {
        ApplyPalette(TimelinePalette.Muted());
    }

    private void ApplyColorblindSaferPalette()
    {
        ApplyPalette(TimelinePalette.ColorblindSafer());
    }

    private void DeleteSelectedTask()
    {
        // Does nothing when there is no selection.
        if (SelectedTask is null)
        {
            return;
        }

        _workspaceService.DeleteTask(SelectedTask.TaskId);
        // Cleared after the delete so that the selection no longer points at the removed task.
        SelectedTask = null;
    }

    private bool CanDeleteSelectedTask()
    {
        return SelectedTask is not null;
    }

    private void ArchiveSelectedResource()
    {
        if (SelectedResource is null)
        {
            return;
        }

        // Unlike deleting a task, archiving leaves SelectedResource set here.
        _workspaceService.ArchiveResource(SelectedResource.ResourceId);
    }

    private bool CanArchiveSelectedResource()
    {
        return SelectedResource is not null;
    }

    private sealed partial record ScenarioTaskSnapshot(
        string TaskId,
        string AssignedResourceId,
        DateTimeOffset? ScheduledStart,
        DateTimeOffset? ScheduledEnd,
        ScheduledTaskStatus Status);

    /// <summary>
    /// The main window's settings and board toolbar. The working day seeds new workers; the
    /// swimlane counts bound how many lanes the board fits into its viewport; the four toggles
    /// narrow the board's bars and combine as AND.
    /// </summary>
    [ObservableProperty]
    private int dayStartHour = 8;

    [ObservableProperty]
    private int dayEndHour = 17;

    [ObservableProperty]
    private int minSwimlaneCount = 1;

    [ObservableProperty]
    private int visibleSwimlaneCount = 12;

    [ObservableProperty]
    private bool showActiveOnly;

    [ObservableProperty]
    private bool showLateTasksOnly;

    [ObservableProperty]
    private bool showConstrainedTasksOnly;

    [ObservableProperty]
    private bool showLockedTasksOnly;

    /// <summary>
    /// Starts visible and is flipped by ToggleInspector.
    /// </summary>
    [ObservableProperty]
    private bool isInspectorVisible = true;

    /// <summary>
    /// Uses at least MinSwimlaneCount, at most VisibleSwimlaneCount, and never fewer than one. With
    /// 3 rows and the defaults 1 and 12 it gives 3. With 20 rows it gives 12. With 0 rows and a
    /// minimum of 0 it gives 1.
    /// </summary>
    public int FittedSwimlaneCount => Math.Max(1, Math.Min(Math.Max(Rows.Count, MinSwimlaneCount), VisibleSwimlaneCount));

    // Re-syncing the rows makes the board refit its lanes.
    partial void OnMinSwimlaneCountChanged(int value) => Refresh();

    partial void OnVisibleSwimlaneCountChanged(int value) => Refresh();

    /// <summary>
    /// The four toggles only filter bars, so they rerun the timeline instead of the full Refresh.
    /// </summary>
    partial void OnShowActiveOnlyChanged(bool value) => RefreshTimeline();

    partial void OnShowLateTasksOnlyChanged(bool value) => RefreshTimeline();

    partial void OnShowConstrainedTasksOnlyChanged(bool value) => RefreshTimeline();

    partial void OnShowLockedTasksOnlyChanged(bool value) => RefreshTimeline();

    /// <summary>
    /// Active is scheduled or in progress, constrained has predecessors, a ready-after date (its
    /// own or its work package's) or operation requirements, and locked is pinned.
    /// </summary>
    private bool PassesBoardToggles(ScheduledTask? task, IReadOnlyDictionary<string, WorkPackage> workPackagesById)
    {
        // A null task never passes. With ShowActiveOnly and ShowLateTasksOnly on, a late
        // InProgress task passes and an on-time Scheduled task fails.
        return task is not null
            && (!ShowActiveOnly || task.Status is ScheduledTaskStatus.Scheduled or ScheduledTaskStatus.InProgress)
            && (!ShowLateTasksOnly || task.IsLate)
            && (!ShowConstrainedTasksOnly || task.PredecessorTaskIds.Count > 0 || ScheduleSemantics.GetReadyAfter(task, workPackagesById).HasValue || task.OperationRequirements.Count > 0)
            && (!ShowLockedTasksOnly || task.IsPinned);
    }

    [RelayCommand]
    private void ToggleInspector() => IsInspectorVisible = !IsInspectorVisible;

    [RelayCommand]
    private void CycleGroupMode() => GroupTimelineByTeam = !GroupTimelineByTeam;

    [RelayCommand]
    private void CycleSortMode() => UnscheduledSortMode = UnscheduledSortModes[(UnscheduledSortModes.ToList().IndexOf(UnscheduledSortMode) + 1) % UnscheduledSortModes.Count];

    [RelayCommand]
    private void ShowResourcesOnly() => GroupTimelineByTeam = false;

    /// <summary>
    /// Only switches the board to daily zoom.
    /// </summary>
    [RelayCommand]
    private void ShowWeekdaysOnly() => SetBoardZoomLevel(TimelineZoomLevel.Daily);

    /// <summary>
    /// Sets the window to the span of the bars on the board; with no bars it only reports so.
    /// </summary>
    [RelayCommand]
    private void FitVisibleScheduledTasks()
    {
        if (Bars.Count == 0)
        {
            WorkflowStatusText = "No scheduled tasks to fit.";
            return;
        }

        // Spans the earliest bar start to the latest bar end. Bars at 09:00–11:00 and 13:00–17:00
        // give a window of 09:00–17:00. The view state is set before Refresh reads it.
        _workspaceService.CurrentWorkspace.ViewState.VisibleStart = Bars.Min(bar => bar.Start);
        _workspaceService.CurrentWorkspace.ViewState.VisibleEnd = Bars.Max(bar => bar.End);
        WorkflowStatusText = $"Fitted {Bars.Count} scheduled tasks.";
        Refresh();
    }
}
