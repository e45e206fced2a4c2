using System.Diagnostics.CodeAnalysis;
using BasicScheduling.Application.Models;
using BasicScheduling.Application.Services;
using BasicScheduling.Domain.Entities;
using BasicScheduling.Domain.Enums;
using BasicScheduling.Domain.Rules;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public PascalCase property from each field below
    /// (ValidationWarningCount here) that raises PropertyChanged only when the new value differs,
    /// so renaming a field renames the bound property.
    /// </summary>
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
    private string validationSummaryText = "No validation warnings.";

    [ObservableProperty]
    private string validationGuidanceText = "Schedule stays accepted with no validation warnings detected.";

    [ObservableProperty]
    private bool hasFrozenZone;

    [ObservableProperty]
    private string frozenZoneStatus = "No frozen zone";

    [ObservableProperty]
    private string frozenUntilText = "Today";

    /// <summary>
    /// Only assigning a different palette raises a change here; altering members of the current
    /// instance does not notify through this property.
    /// </summary>
    [ObservableProperty]
    private TimelinePalette timelinePalette = new();

    [ObservableProperty]
    private string? selectedTaskBlockingTaskId;

    [ObservableProperty]
    private string? selectedTaskSuggestedResourceId;

    [ObservableProperty]
    private DateTimeOffset? selectedTaskSuggestedDisplayStart;

    /// <summary>
    /// These three defaults together describe the ready-to-schedule state, so a fresh instance
    /// shows the selected task as schedulable now.
    /// </summary>
    [ObservableProperty]
    private string selectedTaskNextActionTitle = "Ready to schedule";

    [ObservableProperty]
    private string selectedTaskNextActionMessage = "This task can be scheduled immediately with the current visible timeline slot.";

    [ObservableProperty]
    private bool canScheduleSelectedTaskNow = true;

    [ObservableProperty]
    private bool isSelectedTaskSlotExplanationVisible;

    [ObservableProperty]
    private string selectedTaskSlotExplanationTitle = "Visible slot found";

    /// <summary>
    /// Unscheduled work starts sorted by priority and grouped by work package.
    /// </summary>
    [ObservableProperty]
    private UnscheduledSortMode unscheduledSortMode = UnscheduledSortMode.Priority;

    [ObservableProperty]
    private bool groupUnscheduledByWorkPackage = true;

    [ObservableProperty]
    private string scheduleFilterText = string.Empty;

    [ObservableProperty]
    private bool groupTimelineByTeam;

    [ObservableProperty]
    private bool isBoardFocusMode;

    [ObservableProperty]
    private string? boardSelectedTaskId;

    [ObservableProperty]
    private string? contextTaskId;

    [ObservableProperty]
    private string contextTaskName;

    [ObservableProperty]
    private string contextTaskStatusText;

    [ObservableProperty]
    private string contextTaskDependencySummaryText = "This task has no recorded dependencies.";

    [ObservableProperty]
    private string contextTaskUpstreamSummaryText = "This task does not depend on other tasks.";

    [ObservableProperty]
    private string contextTaskDownstreamSummaryText = "No other tasks depend on this task.";

    [ObservableProperty]
    private string contextTaskPinCommandText = "Pin Selected Task";

    [ObservableProperty]
    private bool canScheduleContextTaskNow;
}
