/*
 * Holds a work package's identity, optional external reference, color, notes, dates and priority.
 * ReleaseDateText and DueDateText expose two of the dates as editable invariant "yyyy-MM-dd HH:mm"
 * strings and parse edits back into them. JsonIgnore keeps the text forms out of JSON, so only the
 * typed dates are serialized. Clone copies every stored property into a new instance.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace BasicScheduling.Domain;

public sealed class WorkPackage
{
    public string WorkPackageId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? ExternalSourceSystem { get; set; }

    public string? ExternalRecordId { get; set; }

    public string? ExternalDisplayCode { get; set; }

    public string Color { get; set; } = "#355C7D";

    public string Notes { get; set; } = string.Empty;

    public DateTimeOffset? ReleaseDate { get; set; }

    public DateTimeOffset? ReadyAfter { get; set; }

    public DateTimeOffset? DueDate { get; set; }

    public int Priority { get; set; }

    /// <summary>
    /// The format drops seconds and offset, so writing the shown text back gives a time truncated
    /// to the minute at the local offset.
    /// </summary>
    [JsonIgnore]
    public string ReleaseDateText
    {
        get => ReleaseDate?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        set => ReleaseDate = ParseDate(value, ReleaseDate);
    }

    [JsonIgnore]
    public string DueDateText
    {
        get => DueDate?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
        set => DueDate = ParseDate(value, DueDate);
    }

    public WorkPackage Clone()
    {
        return new WorkPackage
        {
            WorkPackageId = WorkPackageId,
            Name = Name,
            ExternalSourceSystem = ExternalSourceSystem,
            ExternalRecordId = ExternalRecordId,
            ExternalDisplayCode = ExternalDisplayCode,
            ReleaseDate = ReleaseDate,
            ReadyAfter = ReadyAfter,
            DueDate = DueDate,
            Priority = Priority,
            Color = Color,
            Notes = Notes
        };
    }

    /// <summary>
    /// Blank text clears the date. Invariant culture is tried before the current culture, and text
    /// that neither can parse keeps the previous value instead of clearing it.
    /// </summary>
    private static DateTimeOffset? ParseDate(string value, DateTimeOffset? fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed) ||
            DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out parsed))
        {
            return parsed;
        }

        return fallback;
    }
}
