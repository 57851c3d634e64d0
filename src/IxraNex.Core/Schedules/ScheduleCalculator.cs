namespace IxraNex.Core.Schedules;

/// Schedule math. Everything here works in Brasília time (UTC−3 all year —
/// São Paulo has not changed its clock since 2019), so the properties the tests check
/// — `NextRun` is after the reference point, `PreviousRun`/`NextRun` bracket the current
/// month — hold no matter what timezone the machine is set to.
public static class ScheduleCalculator
{
    public static readonly TimeSpan BrasiliaOffset = TimeSpan.FromHours(-3);

    /// <summary>
    /// Year, Month and Day then read as the Brasília calendar date, whatever offset came in.
    /// </summary>
    private static DateTimeOffset InBrasilia(DateTimeOffset moment) => moment.ToOffset(BrasiliaOffset);

    private static (int Hour, int Minute) Clock(ScheduleDef schedule)
    {
        var parts = schedule.RunTime.Split(':');
        // RunTime must be hour:minute; no colon or a non-number throws here.
        return (int.Parse(parts[0]), int.Parse(parts[1]));
    }

    /// <summary>
    /// Months as one running count so subtraction crosses years: March 2024 is 2024*12+2 = 24290,
    /// and 24290 - 3 maps back to December 2023.
    /// </summary>
    private static int MonthIndex(int year, int month) => year * 12 + month - 1;
    private static (int Year, int Month) FromIndex(int index) => (index / 12, index % 12 + 1);

    private static bool MatchesDay(ScheduleDef schedule, DateTimeOffset day) => schedule.Recurrence switch
    {
        "diario" => true,
        // Monday = 0 … Sunday = 6, whatever `DayOfWeek` returns (Sunday = 0)
        "semanal" => schedule.Weekdays.Contains(((int)day.DayOfWeek + 6) % 7),
        "mensal" => day.Day == (schedule.MonthDay == 0 ? DateTime.DaysInMonth(day.Year, day.Month) : schedule.MonthDay),
        _ => false,
    };

    private static DateTimeOffset At(DateTimeOffset day, int hour, int minute) =>
        new(day.Year, day.Month, day.Day, hour, minute, 0, BrasiliaOffset);

    private static DateTimeOffset? OneTime(ScheduleDef schedule)
    {
        if (schedule.RunDate is null) return null;
        var parts = schedule.RunDate.Split('-');
        if (parts.Length != 3) return null;
        var (hour, minute) = Clock(schedule);
        return new DateTimeOffset(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]),
            hour, minute, 0, BrasiliaOffset);
    }

    /// The next time the schedule will run strictly after `after`. `null` if inactive or
    /// with nothing left to run.
    public static DateTimeOffset? NextRun(ScheduleDef schedule, DateTimeOffset after)
    {
        if (!schedule.Active) return null;

        if (schedule.Recurrence == "uma_vez")
        {
            var moment = OneTime(schedule);
            return moment is not null && moment.Value > after ? moment : null;
        }

        var (hour, minute) = Clock(schedule);
        var day = InBrasilia(after);
        // 400 days spans more than a year, so a monthly day 31 or any weekday is reached; an empty
        // Weekdays list or unknown recurrence falls through to null.
        for (var offset = 0; offset < 400; offset++)
        {
            // Day zero can fall before `after` on the clock, hence the strict comparison.
            var candidate = At(day.AddDays(offset), hour, minute);
            if (candidate > after && MatchesDay(schedule, candidate)) return candidate;
        }
        return null;
    }

    /// The most recent run at or before `notAfter`. `null` if there has been none yet.
    public static DateTimeOffset? PreviousRun(ScheduleDef schedule, DateTimeOffset notAfter)
    {
        if (schedule.Recurrence == "uma_vez")
        {
            var moment = OneTime(schedule);
            return moment is not null && moment.Value <= notAfter ? moment : null;
        }

        var (hour, minute) = Clock(schedule);
        var day = InBrasilia(notAfter);
        for (var offset = 0; offset < 400; offset++)
        {
            var candidate = At(day.AddDays(-offset), hour, minute);
            if (candidate <= notAfter && MatchesDay(schedule, candidate)) return candidate;
        }
        return null;
    }

    /// The months (year + month) the schedule covers at a given run.
    public static IReadOnlyList<(int Year, int Month)> Months(ScheduleDef schedule, DateTimeOffset when)
    {
        var now = InBrasilia(when);
        var current = MonthIndex(now.Year, now.Month);
        switch (schedule.PeriodKind)
        {
            case "mes_corrente":
                return [FromIndex(current)];
            case "ultimos_n":
            {
                // The N months before the current one, excluding it: March 2024 with N = 3 gives
                // December, January, February. PeriodN below 1 counts as 1.
                var count = Math.Max(1, schedule.PeriodN);
                return Enumerable.Range(0, count).Select(i => FromIndex(current - count + i)).ToList();
            }
            case "ate_atual":
            {
                var total = Math.Max(1, schedule.PeriodN);
                // Ends at the current month instead: March 2024 with N = 3 gives January to March.
                return Enumerable.Range(0, total).Select(i => FromIndex(current - total + 1 + i)).ToList();
            }
            case "fixo":
                if (schedule.StartYear is int sy && schedule.StartMonth is int sm
                    && schedule.EndYear is int ey && schedule.EndMonth is int em)
                {
                    var from = MonthIndex(sy, sm);
                    var to = MonthIndex(ey, em);
                    // Both ends inclusive; a reversed range, or any missing bound, yields no
                    // months.
                    return to < from ? [] : Enumerable.Range(from, to - from + 1).Select(FromIndex).ToList();
                }
                return [];
            default:
                return [FromIndex(current - 1)]; // previous month
        }
    }
}
