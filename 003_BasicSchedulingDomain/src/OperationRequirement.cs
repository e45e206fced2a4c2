/*
 * Describes one thing an operation needs, identified by a kind and a timing. Nullable fields point
 * it at a resource, shared item, capability tag or compatibility key. Quantity defaults to 1, and
 * the requirement may be marked optional; Clone copies each field into a new instance.
 */
namespace BasicScheduling.Domain;

public sealed class OperationRequirement
{
    public string RequirementId { get; set; } = string.Empty;
    public RequirementKind Kind { get; set; }
    public RequirementTiming Timing { get; set; }
    public string? ResourceId { get; set; }
    public string? SharedItemId { get; set; }
    public string? CapabilityTag { get; set; }
    public string? CompatibilityKey { get; set; }
    public decimal Quantity { get; set; } = 1m;
    public bool IsOptional { get; set; }
    public string Notes { get; set; } = string.Empty;

    public OperationRequirement Clone()
    {
        return new OperationRequirement
        {
            RequirementId = RequirementId,
            Kind = Kind,
            Timing = Timing,
            ResourceId = ResourceId,
            SharedItemId = SharedItemId,
            CapabilityTag = CapabilityTag,
            CompatibilityKey = CompatibilityKey,
            Quantity = Quantity,
            IsOptional = IsOptional,
            Notes = Notes
        };
    }
}
