/*
 * Holds the import-preview types and the optimization rule choices. Each ImportPreviewSection
 * counts outcomes per kind and collects warnings, and ImportPreviewResult rolls its sections up
 * into totals and a multi-line summary.
 */
using BasicScheduling.Domain;

namespace BasicScheduling.Application;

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

public sealed class ImportPreviewSection
{
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// The counts have private setters, so after construction Add is the only way to change them.
    /// </summary>
    public int AddedCount { get; private set; }
    public int UpdatedCount { get; private set; }
    public int UnchangedCount { get; private set; }
    public int SkippedCount { get; private set; }
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Unchanged and skipped rows are not changes; a section with 0 added, 0 updated and 3 skipped
    /// reports false.
    /// </summary>
    public bool HasChanges => AddedCount + UpdatedCount > 0;
    public string SummaryText => $"{Title}: {AddedCount} added, {UpdatedCount} updated, {UnchangedCount} unchanged, {SkippedCount} skipped";

    /// <summary>
    /// Warning matches no case, so it leaves every count alone, while any non-null warning text is
    /// kept whatever the kind; for example, Add(Skipped, "bad id") raises SkippedCount by one and
    /// adds one warning.
    /// </summary>
    public void Add(ImportPreviewChangeKind kind, string? warning = null)
    {
        switch (kind)
        {
            case ImportPreviewChangeKind.Added: AddedCount++; break;
            case ImportPreviewChangeKind.Updated: UpdatedCount++; break;
            case ImportPreviewChangeKind.Unchanged: UnchangedCount++; break;
            case ImportPreviewChangeKind.Skipped: SkippedCount++; break;
        }

        if (warning is not null)
        {
            Warnings.Add(warning);
        }
    }
}

/// <summary>
/// What an import would change, built without touching the workspace.
/// </summary>
public sealed class ImportPreviewResult
{
    public string SourceLabel { get; init; } = string.Empty;
    public List<ImportPreviewSection> Sections { get; init; } = [];
    /// <summary>
    /// Sums warnings over all sections, while HasChanges is true if any single section has changes.
    /// </summary>
    public int WarningCount => Sections.Sum(section => section.Warnings.Count);
    public bool HasChanges => Sections.Any(section => section.HasChanges);
    /// <summary>
    /// One summary line per section, in Sections order.
    /// </summary>
    public string SummaryText => string.Join(Environment.NewLine, Sections.Select(section => section.SummaryText));
}
