/*
 * Turns tallies into one unit's reading equivalent and into the seconds of hand typing saved,
 * using the catalog's per-unit speeds.
 */
using System;

namespace Weldevo.Core.Stats;

// a tally expressed in one unit
public static class Equivalence
{
    // Every unit of the tally is converted into the given unit by the ratio of their speech speeds.
    public static double Value(Tally tally, TallyUnit unit, BookCatalog catalog)
    {
        var word = catalog.Speed(unit).SpeechPerMinute;
        var sum = 0.0;
        // Example: with a speech speed of 150 for the target unit and 300 for another, 600 of the
        // other unit count as 600 × 150 / 300 = 300.
        foreach (var u in TallyUnits.All) sum += tally[u] * word / catalog.Speed(u).SpeechPerMinute;
        return sum;
    }
}

public static class TimeSaved
{
    // How long the hands would have needed for what was typed, less the time spent,
    // never less than nothing.
    public static double Seconds(Tally tally, double spent, BookCatalog catalog)
    {
        var needed = 0.0;
        // Example: 400 at 40 per minute needs 600 seconds; with 450 seconds spent, 150 are saved.
        foreach (var unit in TallyUnits.All) needed += tally[unit] / catalog.Speed(unit).TypingPerMinute * 60;
        return Math.Max(0, needed - spent);
    }
}
