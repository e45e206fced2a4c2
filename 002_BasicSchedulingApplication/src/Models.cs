using BasicScheduling.Domain;

namespace BasicScheduling.Application;

/// <summary>
/// EarliestStart is value 0, so it is default(OptimizationRuleKind).
/// </summary>
public enum OptimizationRuleKind
{
    EarliestStart,
    PrioritizeDueDate,
    MinimizeSetup,
    MinimizeSetupLookAhead
}

public enum ImportPreviewChangeKind
{
    Added,
    Updated,
    Unchanged,
    Skipped,
    Warning
}
