using BasicScheduling.Domain;

namespace BasicScheduling.Application;

/// <summary>
/// The path and a deep copy of the workspace, taken on the UI thread so the copy can be written
/// from another thread.
/// </summary>
public readonly record struct WorkspacePersistenceSnapshot(string WorkspacePath, ScheduleWorkspace Workspace);

/// <summary>
/// Holds the live workspace and is the only place that changes it. Every change that is not
/// deferred is recorded for undo, added to the change history, written to the current file when
/// there is one, and announced through WorkspaceChanged.
/// </summary>
public sealed partial class SchedulingWorkspaceService : IWorkspaceService, IWorkPackageService, IResourceService, ITaskService, ITeamService
{
    private readonly IWorkspaceRepository _repository;
    private readonly object _saveLock = new();
    private readonly Stack<ScheduleWorkspace> _undoStack = new();
    private readonly Stack<ScheduleWorkspace> _redoStack = new();

    public SchedulingWorkspaceService(IWorkspaceRepository repository, IAppSettingsStore settingsStore)
    {
        _repository = repository;
        SettingsStore = settingsStore;
        CurrentWorkspace = CreateBlankWorkspace();
    }

    public event EventHandler? WorkspaceChanged;

    public ScheduleWorkspace CurrentWorkspace { get; private set; }
    public string? CurrentWorkspacePath { get; private set; }
    public IAppSettingsStore SettingsStore { get; }
    public ValidationResult Validation => ScheduleValidator.ValidateWorkspace(CurrentWorkspace);
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    public void CreateNewWorkspace(string? path = null)
    {
        ReplaceWorkspace(CreateBlankWorkspace(), null);
        if (!string.IsNullOrWhiteSpace(path))
        {
            SaveWorkspaceAs(path);
        }
    }

    public void OpenWorkspace(string path)
    {
        ReplaceWorkspace(_repository.Load(path), path);
        SettingsStore.SaveLastWorkspacePath(path);
    }

    public void SaveWorkspace()
    {
        if (string.IsNullOrWhiteSpace(CurrentWorkspacePath))
        {
            throw new InvalidOperationException("This schedule has no workspace file yet. Use Save As first.");
        }

        SaveWorkspaceSnapshot(CurrentWorkspacePath, CurrentWorkspace);
        RaiseWorkspaceChanged();
    }

    public void SaveWorkspaceAs(string path)
    {
        CurrentWorkspacePath = path;
        SaveWorkspaceSnapshot(path, CurrentWorkspace);
        SettingsStore.SaveLastWorkspacePath(path);
        RaiseWorkspaceChanged();
    }

    public WorkspacePersistenceSnapshot? CreatePersistenceSnapshot() =>
        string.IsNullOrWhiteSpace(CurrentWorkspacePath)
            ? null
            : new WorkspacePersistenceSnapshot(CurrentWorkspacePath, CurrentWorkspace.Clone());

    public void SaveWorkspaceSnapshot(string path, ScheduleWorkspace workspace)
    {
        lock (_saveLock)
        {
            _repository.Save(path, workspace);
        }
    }

    public void Undo() => Restore(_undoStack, _redoStack);

    public void Redo() => Restore(_redoStack, _undoStack);

    private void Restore(Stack<ScheduleWorkspace> from, Stack<ScheduleWorkspace> to)
    {
        if (from.Count == 0)
        {
            return;
        }

        to.Push(CurrentWorkspace.Clone());
        // The board window stays where the user is looking; only the schedule data goes back.
        var viewState = CurrentWorkspace.ViewState;
        CurrentWorkspace = from.Pop();
        CurrentWorkspace.ViewState = viewState;
        Persist();
        RaiseWorkspaceChanged();
    }

    /// <summary>
    /// Runs one change as one undo step: snapshot, mutate, history entry, then save and event
    /// unless deferred.
    /// </summary>
    private T Change<T>(string action, string summary, Func<T> mutate, bool deferPersistence = false, bool deferRefresh = false, string? taskId = null, string? resourceId = null, string? workPackageId = null)
    {
        var before = CurrentWorkspace.Clone();
        var result = mutate();
        _undoStack.Push(before);
        _redoStack.Clear();
        CurrentWorkspace.ChangeHistory.Add(new ChangeHistoryEntry
        {
            ChangeId = Guid.NewGuid().ToString("N"),
            Action = action,
            Summary = summary,
            TaskId = taskId,
            ResourceId = resourceId,
            WorkPackageId = workPackageId
        });

        if (!deferPersistence)
        {
            Persist();
        }

        if (!deferRefresh)
        {
            RaiseWorkspaceChanged();
        }

        return result;
    }

    private void Change(string action, string summary, Action mutate, bool deferPersistence = false, bool deferRefresh = false, string? taskId = null, string? resourceId = null, string? workPackageId = null) =>
        Change(action, summary, () => { mutate(); return true; }, deferPersistence, deferRefresh, taskId, resourceId, workPackageId);

    private void Persist()
    {
        if (!string.IsNullOrWhiteSpace(CurrentWorkspacePath))
        {
            SaveWorkspaceSnapshot(CurrentWorkspacePath, CurrentWorkspace);
        }
    }

    private void ReplaceWorkspace(ScheduleWorkspace workspace, string? path)
    {
        CurrentWorkspace = workspace;
        CurrentWorkspacePath = path;
        _undoStack.Clear();
        _redoStack.Clear();
        RaiseWorkspaceChanged();
    }

    private void RaiseWorkspaceChanged() => WorkspaceChanged?.Invoke(this, EventArgs.Empty);

    private static ScheduleWorkspace CreateBlankWorkspace()
    {
        var today = new DateTimeOffset(DateTime.Today);
        return new ScheduleWorkspace
        {
            ViewState = new ScheduleViewState
            {
                ZoomLevel = TimelineZoomLevel.Daily,
                VisibleStart = today,
                VisibleEnd = today.AddDays(7)
            }
        };
    }
}
