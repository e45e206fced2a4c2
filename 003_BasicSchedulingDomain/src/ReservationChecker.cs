/*
 * Decides whether a proposed reservation of a constrained item fits alongside existing
 * reservations within a capacity. FindConflicts checks the proposal, collects existing
 * reservations on the same item whose time ranges overlap it, and returns them only when their
 * quantities plus the proposal's exceed the capacity. CanReserve reports whether that list is
 * empty.
 */
namespace BasicScheduling.Domain;

public interface IReservationChecker
{
    bool CanReserve(
        ScheduleReservation proposed,
        IEnumerable<ScheduleReservation> existingReservations,
        decimal capacity = 1m);

    IReadOnlyList<ScheduleReservation> FindConflicts(
        ScheduleReservation proposed,
        IEnumerable<ScheduleReservation> existingReservations,
        decimal capacity = 1m);
}

public sealed class ReservationChecker : IReservationChecker
{
    public bool CanReserve(
        ScheduleReservation proposed,
        IEnumerable<ScheduleReservation> existingReservations,
        decimal capacity = 1m)
    {
        return FindConflicts(proposed, existingReservations, capacity).Count == 0;
    }

    public IReadOnlyList<ScheduleReservation> FindConflicts(
        ScheduleReservation proposed,
        IEnumerable<ScheduleReservation> existingReservations,
        decimal capacity = 1m)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        ArgumentNullException.ThrowIfNull(existingReservations);
        // Only the proposal is checked; existing reservations are used as they are.
        ValidateReservation(proposed);

        if (capacity <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be positive.");
        }

        var overlappingReservations = existingReservations
            .Where(existing => IsSameConstrainedItem(proposed, existing) && Overlaps(proposed, existing))
            .ToList();

        // Every overlapping reservation counts toward the sum, even ones that do not overlap each
        // other. Example: with capacity 2, one overlapping reservation of 1 plus a proposal of 1
        // makes 2, which fits; a second overlapping reservation of 1 makes 3, so both overlapping
        // reservations are returned.
        var alreadyReservedQuantity = overlappingReservations.Sum(existing => existing.Quantity);
        return alreadyReservedQuantity + proposed.Quantity <= capacity
            ? new List<ScheduleReservation>()
            : overlappingReservations;
    }

    private static bool IsSameConstrainedItem(ScheduleReservation left, ScheduleReservation right)
    {
        // Item ids match ignoring case.
        return string.Equals(left.ConstrainedItemId, right.ConstrainedItemId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Overlaps(ScheduleReservation left, ScheduleReservation right)
    {
        // Half-open ranges: a reservation ending at 10:00 does not overlap one starting at 10:00.
        return left.Start < right.End && right.Start < left.End;
    }

    private static void ValidateReservation(ScheduleReservation reservation)
    {
        if (string.IsNullOrWhiteSpace(reservation.ConstrainedItemId))
        {
            throw new ArgumentException("Reservation must identify a constrained item.", nameof(reservation));
        }

        if (reservation.End <= reservation.Start)
        {
            throw new ArgumentException("Reservation must end after it starts.", nameof(reservation));
        }

        if (reservation.Quantity <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(reservation), "Reservation quantity must be positive.");
        }
    }
}
