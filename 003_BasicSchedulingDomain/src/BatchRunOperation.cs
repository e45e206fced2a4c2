/*
 * Records one task's place in a batch run: the share of the run's capacity it uses, which defaults
 * to 1, and a compatibility key that, unlike the run's, may be null.
 */
namespace BasicScheduling.Domain;

public sealed class BatchRunOperation
{
    public string BatchRunOperationId { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public decimal CapacityUsed { get; set; } = 1m;
    public string? CompatibilityKey { get; set; }
    public string Notes { get; set; } = string.Empty;

    public BatchRunOperation Clone()
    {
        return new BatchRunOperation
        {
            BatchRunOperationId = BatchRunOperationId,
            TaskId = TaskId,
            CapacityUsed = CapacityUsed,
            CompatibilityKey = CompatibilityKey,
            Notes = Notes
        };
    }
}
