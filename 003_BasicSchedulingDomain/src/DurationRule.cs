/*
 * Configures how an operation's duration is worked out: Mode chooses which value fields the
 * calculator reads, SetupMinutes is added in every mode, and the other fields are ignored unless
 * their mode is selected.
 */
namespace BasicScheduling.Domain;

public sealed class DurationRule
{
    public DurationMode Mode { get; set; }

    public int SetupMinutes { get; set; }

    public int FixedMinutes { get; set; }

    public decimal MinutesPerPiece { get; set; }

    public decimal PiecesPerHour { get; set; }

    public decimal ResourceRate { get; set; }

    /// <summary>
    /// Defaults to 1, so a Batch rule that leaves this unset counts one batch per piece.
    /// </summary>
    public decimal BatchCapacity { get; set; } = 1m;

    public int BatchMinutes { get; set; }

    public int ImportedEstimateMinutes { get; set; }

    public string Notes { get; set; } = string.Empty;

    public DurationRule Clone()
    {
        return new DurationRule
        {
            Mode = Mode,
            SetupMinutes = SetupMinutes,
            FixedMinutes = FixedMinutes,
            MinutesPerPiece = MinutesPerPiece,
            PiecesPerHour = PiecesPerHour,
            ResourceRate = ResourceRate,
            BatchCapacity = BatchCapacity,
            BatchMinutes = BatchMinutes,
            ImportedEstimateMinutes = ImportedEstimateMinutes,
            Notes = Notes
        };
    }
}
