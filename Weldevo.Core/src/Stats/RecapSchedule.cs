/*
 * Decides when a recap is due. The year-end recap lands on 31 December and covers that calendar
 * year; the anniversary recap lands on each anniversary of the first day in the log and covers
 * everything since then. Each is offered on its own day only, and only once: RecapState keeps the
 * last year and the last anniversary done. A recap whose range is worth nothing is marked done
 * without being shown.
 */
using System;

namespace Weldevo.Core.Stats;

// Which recaps have been done; saved in stats.json.
public sealed class RecapState
{
    // the last year whose year-end recap was done, zero for none
    public int YearEnd { get; set; }

    // the last anniversary done (1 for the first year), zero for none
    public int Anniversary { get; set; }
}

/// <summary>A recap due today: the year (YearEnd) or the count of years (Anniversary), and its
/// days from <see cref="From"/> inclusive to <see cref="To"/> exclusive.</summary>
public sealed record Recap(RecapKind Kind, int Number, DateOnly From, DateOnly To);

public static class RecapSchedule
{
    /// <summary>
    /// The recap due at <paramref name="now"/>, the year end before an anniversary landing the
    /// same day, else null. <paramref name="dirty"/> tells that <paramref name="state"/> changed.
    /// </summary>
    public static Recap? Due(RecapState state, DateTime now, DateOnly? firstDay,
        Func<DateOnly?, DateOnly?, double> value, out bool dirty)
    {
        dirty = false;
        if (firstDay is not { } first) return null;
        var today = DateOnly.FromDateTime(now);
        var tomorrow = today.AddDays(1);

        if (today.Month == 12 && today.Day == 31 && state.YearEnd < today.Year)
        {
            state.YearEnd = today.Year;
            dirty = true;
            var from = new DateOnly(today.Year, 1, 1);
            if (value(from, tomorrow) > 0) return new Recap(RecapKind.YearEnd, today.Year, from, tomorrow);
        }

        // AddYears moves 29 February to 28 February in the years without it.
        var years = today.Year - first.Year;
        if (years > 0 && first.AddYears(years) == today && state.Anniversary < years)
        {
            state.Anniversary = years;
            dirty = true;
            if (value(first, tomorrow) > 0) return new Recap(RecapKind.Anniversary, years, first, tomorrow);
        }
        return null;
    }
}
