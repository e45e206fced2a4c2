/*
 * Event data for task drags: a drop naming task, resource and start, a completion that handlers
 * may flag as handled, and a viewport notice with an active flag and content point.
 */
using System.Windows;

namespace BasicScheduling.Desktop.Controls;

/// <summary>
/// TaskIds may be omitted and is then null.
/// </summary>
public sealed record ScheduleTaskDropEventArgs(
    string TaskId,
    string ResourceId,
    DateTimeOffset Start,
    IReadOnlyList<string>? TaskIds = null);

public sealed class ScheduleTaskDragCompletedEventArgs
{
    public ScheduleTaskDragCompletedEventArgs(
        string taskId,
        IReadOnlyList<string> taskIds,
        Point contentPoint)
    {
        TaskId = taskId;
        TaskIds = taskIds;
        ContentPoint = contentPoint;
    }

    public string TaskId { get; }

    public IReadOnlyList<string> TaskIds { get; }

    public Point ContentPoint { get; }

    public bool Handled { get; set; }
}

public sealed record ScheduleDragViewportEventArgs(
    bool IsActive,
    Point ContentPoint,
    string TaskId,
    IReadOnlyList<string> TaskIds);
