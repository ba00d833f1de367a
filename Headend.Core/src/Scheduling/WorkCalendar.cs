using Headend.Core.Common;

namespace Headend.Core.Scheduling;

/// <summary>
/// One job's calendar of record — the exception list the schedule isn't allowed to keep in
/// our heads. "Doesn't work holidays" is a specification to write down, not a habit to rely
/// on: a task that would land on a holiday lands after it. Default is Monday–Friday with no
/// holidays.
///
/// <para>All day math in the core goes through this one type, so the planner, the grid, and
/// the phone never disagree about what day a task lands on.</para>
/// </summary>
public sealed class WorkCalendar
{
    public List<DateOnly> Holidays { get; set; } = [];
    /// <summary>Saturdays and Sundays work in this job — off by default.</summary>
    public bool WorkSaturdays { get; set; }
    public bool WorkSundays { get; set; }

    /// <summary>The calendar's work week: Mon–Fri by default (Sat and Sun when the job says
    /// they work), minus holidays.</summary>
    public bool IsWorkDay(DateOnly d) =>
        (d.DayOfWeek == DayOfWeek.Saturday ? WorkSaturdays
         : d.DayOfWeek == DayOfWeek.Sunday ? WorkSundays
         : true)
        && !Holidays.Contains(d);

    /// <summary>First work day on/after d — new dates land on real work days.</summary>
    public DateOnly OnOrAfter(DateOnly d)
    {
        // Capped at 400 steps so a calendar where no day is a work day returns a date instead of
        // looping forever.
        for (var i = 0; i < 400 && !IsWorkDay(d); i++) d = d.AddDays(1);
        return d;
    }

    /// <summary>First work day strictly after d.</summary>
    public DateOnly NextWorkDay(DateOnly d) => OnOrAfter(d.AddDays(1));

    /// <summary>Inclusive finish of a task that starts on start and takes N work days.</summary>
    public DateOnly FinishOf(DateOnly start, int days)
    {
        var d = OnOrAfter(start);
        // Counts the start as day one, so a duration of zero or less still takes one day: start
        // Friday, 3 days, Mon–Fri week gives Tuesday.
        for (var i = 1; i < Math.Max(1, days); i++) d = NextWorkDay(d);
        return d;
    }

    /// <summary>How many work days inside [a, b] inclusive.</summary>
    public int WorkDaysBetween(DateOnly a, DateOnly b)
    {
        var n = 0;
        // Returns 0 when a is after b; the 5000 cap keeps a calendar with no non-work days from
        // running too long.
        for (var d = a; d <= b && n < 5000; d = d.AddDays(1))
            if (IsWorkDay(d)) n++;
        return n;
    }

    /// <summary>
    /// Copies the holiday list so edits to the clone leave this calendar unchanged.
    /// </summary>
    public WorkCalendar Clone() => new()
        { Holidays = [.. Holidays], WorkSaturdays = WorkSaturdays, WorkSundays = WorkSundays };
}
