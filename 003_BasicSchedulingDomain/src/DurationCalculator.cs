/*
 * Turns a duration rule and a quantity into setup and run minutes for an operation. Calculate
 * picks the run-minute formula by the rule's mode, rounds fractional results up to whole minutes,
 * and checks that both parts are non-negative before returning them; the total is their sum.
 * Invalid input throws instead of yielding a default.
 */
namespace BasicScheduling.Domain;

public interface IDurationCalculator
{
    DurationCalculation Calculate(ScheduledTask operation, decimal quantity, DurationRule rule, decimal? selectedResourceRate = null);
}

public sealed record DurationCalculation(int SetupMinutes, int RunMinutes)
{
    public int TotalMinutes => SetupMinutes + RunMinutes;
}

public sealed class DurationCalculator : IDurationCalculator
{
    public DurationCalculation Calculate(
        ScheduledTask operation,
        decimal quantity,
        DurationRule rule,
        decimal? selectedResourceRate = null)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(rule);

        // Zero quantity is allowed and gives zero run minutes in the per-piece, rate and batch
        // modes, though their rates are still checked first.
        if (quantity < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity), "Quantity cannot be negative.");
        }

        // Example: MinutesPerPiece 1.5 with quantity 7 gives 10.5, rounded up to 11. A selected
        // resource rate, when given, replaces rule.ResourceRate even if it is zero, which then
        // throws. ImportedEstimate falls back to the operation's own DurationMinutes when the
        // estimate is zero or less.
        var runMinutes = rule.Mode switch
        {
            DurationMode.FixedMinutes => rule.FixedMinutes,
            DurationMode.MinutesPerPiece => CeilingMinutes(quantity * RequirePositive(rule.MinutesPerPiece, nameof(rule.MinutesPerPiece))),
            DurationMode.PiecesPerHour => CalculateHourlyRateMinutes(quantity, rule.PiecesPerHour, nameof(rule.PiecesPerHour)),
            DurationMode.ResourceRate => CalculateHourlyRateMinutes(quantity, selectedResourceRate ?? rule.ResourceRate, nameof(rule.ResourceRate)),
            DurationMode.Batch => CalculateBatchMinutes(quantity, rule),
            DurationMode.ImportedEstimate => rule.ImportedEstimateMinutes > 0 ? rule.ImportedEstimateMinutes : operation.DurationMinutes,
            _ => throw new ArgumentOutOfRangeException(nameof(rule), $"Unsupported duration mode '{rule.Mode}'.")
        };

        return new DurationCalculation(
            RequireNonNegative(rule.SetupMinutes, nameof(rule.SetupMinutes)),
            RequireNonNegative(runMinutes, nameof(runMinutes)));
    }

    private static int CalculateHourlyRateMinutes(decimal quantity, decimal piecesPerHour, string parameterName)
    {
        var positiveRate = RequirePositive(piecesPerHour, parameterName);
        // Converts a rate in pieces per hour to minutes: quantity 50 at 40 per hour is 1.25 hours,
        // so 75 minutes.
        return CeilingMinutes((quantity / positiveRate) * 60m);
    }

    private static int CalculateBatchMinutes(decimal quantity, DurationRule rule)
    {
        var capacity = RequirePositive(rule.BatchCapacity, nameof(rule.BatchCapacity));
        var batchMinutes = RequireNonNegative(rule.BatchMinutes, nameof(rule.BatchMinutes));

        // Capacity and BatchMinutes are checked before this, so a bad rule throws even for zero
        // quantity. With 10 pieces, capacity 4 and 30 minutes per batch, three batches give 90.
        if (quantity == 0m)
        {
            return 0;
        }

        var batches = (int)Math.Ceiling(quantity / capacity);
        return batches * batchMinutes;
    }

    private static int CeilingMinutes(decimal value)
    {
        if (value > int.MaxValue)
        {
            throw new OverflowException("Calculated duration exceeds the supported minute range.");
        }

        return (int)Math.Ceiling(value);
    }

    private static decimal RequirePositive(decimal value, string parameterName)
    {
        if (value <= 0m)
        {
            throw new ArgumentOutOfRangeException(parameterName, "Value must be positive.");
        }

        return value;
    }

    private static int RequireNonNegative(int value, string parameterName)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName, "Value cannot be negative.");
        }

        return value;
    }
}
