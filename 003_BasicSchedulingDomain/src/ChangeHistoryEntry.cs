/*
 * Records one change to the schedule, optionally linked to a task, resource or work package, and
 * can copy itself field by field.
 */
namespace BasicScheduling.Domain;

public sealed class ChangeHistoryEntry
{
    public string ChangeId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the local clock time, with its offset, at the moment the entry object is built.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string Action { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Source { get; set; } = "User";
    public string? TaskId { get; set; }
    public string? ResourceId { get; set; }
    public string? WorkPackageId { get; set; }
    public string Details { get; set; } = string.Empty;

    /// <summary>
    /// Copies Timestamp instead of taking the current time, so a copy keeps the moment of the
    /// original entry.
    /// </summary>
    public ChangeHistoryEntry Clone()
    {
        return new ChangeHistoryEntry
        {
            ChangeId = ChangeId,
            Timestamp = Timestamp,
            Action = Action,
            Summary = Summary,
            Source = Source,
            TaskId = TaskId,
            ResourceId = ResourceId,
            WorkPackageId = WorkPackageId,
            Details = Details
        };
    }
}
