using System;
using BasicScheduling.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BasicScheduling.Application.ViewModels
{
    public partial class MainWindowViewModel
        : ObservableObject
    {
        /// <summary>
        /// Copies the task's fields into a new triage entry, so later edits to the task do not show
        /// in the entry until it is rebuilt.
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
        /// Each [ObservableProperty] field makes CommunityToolkit.Mvvm generate a public property
        /// with change notification, and the partial class is needed for that generated code.
        /// </summary>
        [ObservableProperty]
        private ScheduledTask? selectedTask;

        [ObservableProperty]
        private Resource? selectedResource;

        [ObservableProperty]
        private Team? selectedTeam;

        [ObservableProperty]
        private WorkPackage? selectedWorkPackage;

        [ObservableProperty]
        private TimelineZoomLevel zoomLevel;

        [ObservableProperty]
        private DateTimeOffset visibleStart;

        [ObservableProperty]
        private DateTimeOffset visibleEnd;

        [ObservableProperty]
        private DateTimeOffset timelineEnd;

        /// <summary>
        /// Starts as "No file loaded." so the status bar shows text before any workspace is opened.
        /// </summary>
        [ObservableProperty]
        private string statusText = "No file loaded.";

        [ObservableProperty]
        private string appTitle = "BasicSched";

        [ObservableProperty]
        private AppTheme appTheme;

        [ObservableProperty]
        private bool isDarkTheme;

        /// <summary>
        /// Stays "No workspace bound" until a workspace location is set.
        /// </summary>
        [ObservableProperty]
        private string workspaceLocationText = "No workspace bound";

        [ObservableProperty]
        private int workPackageCount;

        [ObservableProperty]
        private int resourceCount;

        [ObservableProperty]
        private int taskCount;

        [ObservableProperty]
        private bool isWorkspaceEmpty;

        /// <summary>
        /// The prompt visibility, title, message and the four Show flags are separate properties,
        /// so each prompt action can be shown or hidden on its own.
        /// </summary>
        [ObservableProperty]
        private bool isBoardSetupPromptVisible;

        [ObservableProperty]
        private string boardSetupPromptTitle = "Before you start";

        [ObservableProperty]
        private string boardSetupPromptMessage = "Add the basics you want to start with.";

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

        /// <summary>
        /// The Has flags are set apart from the matching counts, so whatever updates a count must
        /// also update its flag, or the two can disagree.
        /// </summary>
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
    }
}
