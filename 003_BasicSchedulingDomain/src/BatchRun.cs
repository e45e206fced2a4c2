/*
 * Models one run on a resource that groups task operations under a shared capacity and
 * compatibility key, and works out how much of that capacity the operations take.
 */
namespace BasicScheduling.Domain;

public sealed class BatchRun
{
    public string BatchRunId { get; set; } = string.Empty;
    public string ResourceId { get; set; } = string.Empty;
    public DateTimeOffset? Start { get; set; }
    public DateTimeOffset? End { get; set; }
    public decimal Capacity { get; set; } = 1m;
    public string CompatibilityKey { get; set; } = string.Empty;
    public BatchSchedulingMode SchedulingMode { get; set; }
    public List<BatchRunOperation> Operations { get; set; } = new();
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Sums each operation's CapacityUsed and gives zero for an empty run; because each operation
    /// defaults to 1, two default operations give 2.
    /// </summary>
    public decimal UsedCapacity => Operations.Sum(operation => operation.CapacityUsed);

    /// <summary>
    /// Strictly greater: usage equal to Capacity is not over, so with the default Capacity of 1 one
    /// default operation fits and a second tips it over.
    /// </summary>
    public bool IsOverCapacity => UsedCapacity > Capacity;

    /// <summary>
    /// Clones each operation, so the copy's list and its entries can be edited without touching
    /// this run.
    /// </summary>
    public BatchRun Clone()
    {
        return new BatchRun
        {
            BatchRunId = BatchRunId,
            ResourceId = ResourceId,
            Start = Start,
            End = End,
            Capacity = Capacity,
            CompatibilityKey = CompatibilityKey,
            SchedulingMode = SchedulingMode,
            Operations = Operations.Select(operation => operation.Clone()).ToList(),
            Notes = Notes
        };
    }
}
