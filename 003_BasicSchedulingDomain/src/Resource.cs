/*
 * Describes a schedulable resource and its working time. The weekly schedule and the date
 * exceptions are plain lists that may have gaps or duplicates; the Get methods turn them into one
 * cloned entry per day or date, and GetScheduleForDate lets a date exception override the weekday
 * entry. Capability tags can also be read and written as one delimited string.
 */
namespace BasicScheduling.Domain;

public sealed class Resource
{
    public string ResourceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "#5C7CFA";
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// These hours fill in any weekday missing from WeeklySchedule; entries that are present keep
    /// their own hours.
    /// </summary>
    public int WorkdayStartHour { get; set; } = 8;
    public int WorkdayEndHour { get; set; } = 17;
    public List<ResourceDailySchedule> WeeklySchedule { get; set; } = CreateDefaultWeeklySchedule();
    public List<ResourceDateException> DateExceptions { get; set; } = new();
    public ResourceType Type { get; set; }
    public string? TeamId { get; set; }
    public List<string> CapabilityTags { get; set; } = new();
    public string Notes { get; set; } = string.Empty;

    public string CapabilityTagsText
    {
        get => string.Join(", ", CapabilityTags);
        // Splits on commas, semicolons and line breaks, trims each part, drops empty parts and
        // removes duplicates ignoring case, keeping the first. For example, "a, B; b" on one line
        // and "c" on the next becomes a, B, c. Blank input clears the list.
        set => CapabilityTags = string.IsNullOrWhiteSpace(value)
            ? new List<string>()
            : value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
    }

    /// <summary>
    /// When a day appears more than once, the earliest entry in the list wins. Days with no entry
    /// get a default: working Monday to Friday, off at the weekend, with WorkdayStartHour and
    /// WorkdayEndHour. The results are clones, so editing them leaves WeeklySchedule unchanged.
    /// </summary>
    public IReadOnlyList<ResourceDailySchedule> GetOrderedWeeklySchedule()
    {
        var byDay = WeeklySchedule
            .GroupBy(schedule => schedule.DayOfWeek)
            .ToDictionary(group => group.Key, group => group.First().Clone());

        return OrderedDays.Select(day => byDay.TryGetValue(day, out var schedule)
                ? schedule
                : new ResourceDailySchedule
                {
                    DayOfWeek = day,
                    IsWorkingDay = day is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
                    StartHour = WorkdayStartHour,
                    EndHour = WorkdayEndHour
                })
            .ToList();
    }

    public ResourceDailySchedule GetScheduleForDay(DayOfWeek day)
    {
        // Always finds the day, because the ordered schedule holds all seven days.
        return GetOrderedWeeklySchedule().First(schedule => schedule.DayOfWeek == day);
    }

    public IReadOnlyList<ResourceDateException> GetOrderedDateExceptions()
    {
        // Groups by date alone, so the time of day is ignored; keeps the earliest entry for each
        // date and sorts the dates in ascending order.
        return DateExceptions
            .GroupBy(exception => exception.Date.Date)
            .OrderBy(group => group.Key)
            .Select(group => group.First().Clone())
            .ToList();
    }

    public ResourceDateException? GetDateExceptionForDate(DateTimeOffset value)
    {
        // Uses the calendar date in the value's own offset, without converting it to local or UTC
        // time.
        var localDate = new DateTime(value.Year, value.Month, value.Day);
        return GetOrderedDateExceptions().FirstOrDefault(exception => exception.Date.Date == localDate);
    }

    public ResourceDailySchedule GetScheduleForDate(DateTimeOffset value)
    {
        var exception = GetDateExceptionForDate(value);
        // A date exception replaces the weekday entry entirely, hours included; the day of week
        // comes from the value itself.
        if (exception is not null)
        {
            return new ResourceDailySchedule
            {
                DayOfWeek = value.DayOfWeek,
                IsWorkingDay = exception.IsWorkingDay,
                StartHour = exception.StartHour,
                EndHour = exception.EndHour
            };
        }

        return GetScheduleForDay(value.DayOfWeek);
    }

    public static List<ResourceDailySchedule> CreateDefaultWeeklySchedule(int startHour = 8, int endHour = 17)
    {
        return OrderedDays.Select(day => new ResourceDailySchedule
        {
            DayOfWeek = day,
            IsWorkingDay = day is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
            StartHour = startHour,
            EndHour = endHour
        }).ToList();
    }

    /// <summary>
    /// Unlike the default schedule, marks all seven days as working.
    /// </summary>
    public static List<ResourceDailySchedule> CreateUniformWeeklySchedule(int startHour, int endHour)
    {
        return OrderedDays.Select(day => new ResourceDailySchedule
        {
            DayOfWeek = day,
            IsWorkingDay = true,
            StartHour = startHour,
            EndHour = endHour
        }).ToList();
    }

    /// <summary>
    /// The copy's WeeklySchedule always holds seven days, and its exceptions are deduplicated and
    /// sorted, so the copy can differ from this instance's raw lists.
    /// </summary>
    public Resource Clone()
    {
        return new Resource
        {
            ResourceId = ResourceId,
            Name = Name,
            Type = Type,
            TeamId = TeamId,
            Color = Color,
            IsActive = IsActive,
            WorkdayStartHour = WorkdayStartHour,
            WorkdayEndHour = WorkdayEndHour,
            WeeklySchedule = GetOrderedWeeklySchedule().Select(schedule => schedule.Clone()).ToList(),
            DateExceptions = GetOrderedDateExceptions().Select(dateException => dateException.Clone()).ToList(),
            CapabilityTags = CapabilityTags.ToList(),
            Notes = Notes
        };
    }

    private static readonly DayOfWeek[] OrderedDays =
    {
        DayOfWeek.Monday,
        DayOfWeek.Tuesday,
        DayOfWeek.Wednesday,
        DayOfWeek.Thursday,
        DayOfWeek.Friday,
        DayOfWeek.Saturday,
        DayOfWeek.Sunday
    };
}

public sealed class ResourceDailySchedule
{
    public DayOfWeek DayOfWeek { get; set; }
    public bool IsWorkingDay { get; set; } = true;
    public int StartHour { get; set; } = 8;
    public int EndHour { get; set; } = 17;

    public ResourceDailySchedule Clone()
    {
        return new ResourceDailySchedule
        {
            DayOfWeek = DayOfWeek,
            IsWorkingDay = IsWorkingDay,
            StartHour = StartHour,
            EndHour = EndHour
        };
    }
}

public sealed class ResourceDateException
{
    /// <summary>
    /// Defaults to today's local date; only the date part is used when exceptions are grouped,
    /// matched or cloned.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    /// <summary>
    /// False by default, so a new exception marks its date as non-working.
    /// </summary>
    public bool IsWorkingDay { get; set; }
    public int StartHour { get; set; } = 8;
    public int EndHour { get; set; } = 17;

    public ResourceDateException Clone()
    {
        return new ResourceDateException
        {
            Date = Date.Date,
            IsWorkingDay = IsWorkingDay,
            StartHour = StartHour,
            EndHour = EndHour
        };
    }
}
