/*
 * Holds one resource's compatibility rule: a key, a description, an active flag that starts true,
 * and the capability tags the rule requires.
 */
namespace BasicScheduling.Domain;

public sealed class BatchCompatibilityRule
{
    public string BatchCompatibilityRuleId { get; set; } = string.Empty;
    public string ResourceId { get; set; } = string.Empty;
    public string CompatibilityKey { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public List<string> RequiredCapabilityTags { get; set; } = new();

    /// <summary>
    /// Copies the tag list into a new list, so changing the copy's tags leaves the original's
    /// untouched.
    /// </summary>
    public BatchCompatibilityRule Clone()
    {
        return new BatchCompatibilityRule
        {
            BatchCompatibilityRuleId = BatchCompatibilityRuleId,
            ResourceId = ResourceId,
            CompatibilityKey = CompatibilityKey,
            Description = Description,
            IsActive = IsActive,
            RequiredCapabilityTags = RequiredCapabilityTags.ToList()
        };
    }
}
