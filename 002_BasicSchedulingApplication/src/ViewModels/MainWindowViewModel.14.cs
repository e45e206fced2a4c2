using System.Linq;
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;

namespace BasicScheduling.Application.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private string quickCreateDueDateText;

    [ObservableProperty]
    private string quickCreateReadyAfterText;

    [ObservableProperty]
    private string quickCreatePriorityText;

    [ObservableProperty]
    private string quickCreateColor;

    [ObservableProperty]
    private string quickCreateNotes;

    [ObservableProperty]
    private string quickCreateExternalSourceSystem;

    [ObservableProperty]
    private string quickCreateExternalRecordId;

    [ObservableProperty]
    private string quickCreateExternalDisplayCode;

    [ObservableProperty]
    private string quickCreateValidationMessage;

    [ObservableProperty]
    private string selectedTaskStatusLabel;

    [ObservableProperty]
    private string selectedTaskPrimaryReason;

    [ObservableProperty]
    private string workflowStatusText;

    [ObservableProperty]
    private bool isQuickCreateResourceOpen;

    [ObservableProperty]
    private string quickCreateResourceName;

    [ObservableProperty]
    private string quickCreateResourceTeamId;

    [ObservableProperty]
    private string quickCreateResourceNewTeamName;

    [ObservableProperty]
    private string quickCreateResourceCapabilityTags;

    [ObservableProperty]
    private string quickCreateResourceStartHour;

    [ObservableProperty]
    private string quickCreateResourceEndHour;

    [ObservableProperty]
    private string quickCreateResourceColor;

    [ObservableProperty]
    private bool quickCreateResourceIsActive;

    [ObservableProperty]
    private string quickCreateResourceNotes;

    [ObservableProperty]
    private string quickCreateResourceValidationMessage;

    [ObservableProperty]
    private bool isScheduleSettingsOpen;

    [ObservableProperty]
    private string scheduleSettingsStartDateText;

    [ObservableProperty]
    private string scheduleSettingsLengthDaysText;

    [ObservableProperty]
    private string scheduleSettingsValidationMessage;

    [ObservableProperty]
    private bool isFreezeSettingsOpen;

    [ObservableProperty]
    private bool isBoardAppearanceOpen;

    partial void OnSelectedTaskChanged(ScheduledTask? value)
    {
        // Clears the message list when the selection is cleared, so messages from the previously
        // selected task are never left showing.
        Sync(SelectedTaskMessages, value is null ? Array.Empty<ValidationMessage>() : _workspaceService.BuildTaskMessages(value.TaskId));
        SelectDataTableOperationForTask(value?.TaskId);
        LoadTaskEditorSections(value);
        // The context and status summary are refreshed after the editor sections load, and command
        // states last, so each step reads the state the earlier ones produce.
        UpdateSelectedTaskContext();
        UpdateSelectedTaskStatusSummary();
        UpdateSelectionCommandStates();
    }

    partial void OnSelectedResourceChanged(Resource? value)
    {
        // When no resource is selected, the filter matches nothing and the list is emptied. Only
        // scheduled tasks whose assigned resource ID matches, ignoring case, are listed.
        Sync(SelectedResourceAssignedTasks, Tasks
            .Where(task => value is not null && task.IsScheduled && string.Equals(task.AssignedResourceId, value.ResourceId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(task => task.ScheduledStart)
            .ThenBy(task => task.OperationNumber)
            .ThenBy(task => task.Name));
        UpdateSelectionCommandStates();
    }

    partial void OnSelectedTeamChanged(Team? value)
    {
        // Changing the team changes only which commands are enabled; messages and task lists are
        // left as they are.
        UpdateSelectionCommandStates();
    }
}
