/*
 * Records for a pending task drop: target row, pointer and aligned start times, setup minutes, and
 * a validity flag with message.
 */
using BasicScheduling.Application;
using BasicScheduling.Domain;

namespace BasicScheduling.Desktop.Controls;

internal sealed record ScheduleDropPreview(
    ScheduledTask Task,
    ScheduleRowModel Row,
    int RowIndex,
    DateTimeOffset PointerDisplayStart,
    DateTimeOffset AlignedDisplayStart,
    int SetupMinutes,
    bool IsValid,
    string Message);

/// <summary>
/// Holds just the validity and message pair.
/// </summary>
internal sealed record DropValidationOutcome(bool IsValid, string Message);
