/*
 * Accumulates tallies and seconds per calendar day, keyed by fixed-width year-month-day strings.
 * These keys sort the same way as dates under ordinal comparison, so FirstDay and Total can
 * compare strings instead of parsing each key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Weldevo.Core.Stats;

// One day: its tally and the time it took.
public sealed record StatsDay(Tally Tally, double Seconds)
{
    public static readonly StatsDay Empty = new(Tally.Empty, 0);
}

// the log of days, keyed by date
public sealed class StatsLog
{
    public Dictionary<string, StatsDay> Days { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Invariant culture keeps the digits and separators fixed whatever the user's locale.
    /// </summary>
    public static string Key(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for any key not in exactly this form.
    /// </summary>
    public static DateOnly? Parse(string key)
        => DateOnly.TryParseExact(key, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    public void Add(Tally tally, double seconds, DateOnly day)
    {
        // Empty tallies create no entry, so a day appears only once something was typed.
        if (tally.IsEmpty) return;
        var key = Key(day);
        var cur = Days.TryGetValue(key, out var c) ? c : StatsDay.Empty;
        // Merges into the day's existing record; negative seconds count as zero.
        Days[key] = new StatsDay(cur.Tally + tally, cur.Seconds + Math.Max(0, seconds));
    }

    public DateOnly? FirstDay()
        => Days.Count == 0 ? null : Parse(Days.Keys.Min(StringComparer.Ordinal));

    // the days from <from> inclusive to <to> exclusive
    public StatsDay Total(DateOnly? from = null, DateOnly? to = null)
    {
        var f = from is { } a ? Key(a) : null;
        var t = to is { } b ? Key(b) : null;
        var sum = Tally.Empty;
        var secs = 0.0;
        foreach (var (key, day) in Days)
        {
            // A null bound leaves that side open; a key equal to from is kept, and a key equal to
            // to is dropped.
            if (f is not null && string.CompareOrdinal(key, f) < 0) continue;
            if (t is not null && string.CompareOrdinal(key, t) >= 0) continue;
            sum += day.Tally;
            secs += day.Seconds;
        }
        return new StatsDay(sum, secs);
    }
}
