/*
 * Keeps the record of milestone reports already made and works out the round-number marks a count
 * has passed. MilestoneTracker compares a ladder's value with that record: a book newly passed
 * goes on the shelf and is reported once, as is a round mark newly passed. A ladder seen for the
 * first time is only recorded, except that books it has already passed are reported as a switch.
 */
using System;
using System.Collections.Generic;

namespace Weldevo.Core.Stats;

// What milestone reports have been made so far.
public sealed class MilestoneState
{
    public Dictionary<string, int> Notified { get; init; } = new();
    public List<string> Shelf { get; init; } = new();
    public Dictionary<string, double> Rounds { get; init; } = new();
}

public static class RoundMarks
{
    static readonly double[] Start =
        [10_000, 20_000, 50_000, 100_000, 150_000, 200_000];

    // The highest round mark at or below <value>, zero if none.
    public static double Passed(TallyUnit unit, double value)
    {
        // For words the marks are halved, running 5,000 up to 100,000 and then every 50,000; other
        // units use 10,000 up to 200,000 and then every 100,000.
        var scale = unit == TallyUnit.Word ? 0.5 : 1.0;
        var last = Start[^1] * scale;
        // Example: a word value of 180,000 gives 100,000 + floor(80,000 / 50,000) × 50,000 =
        // 150,000.
        if (value >= last) return last + Math.Floor((value - last) / (100_000 * scale)) * (100_000 * scale);
        double mark = 0;
        foreach (var start in Start)
        {
            if (value >= start * scale) mark = start * scale;
        }
        return mark;
    }
}

// A book newly reached; Switched when it was reached on a ladder before that ladder was tracked.
public sealed record Milestone(BookCatalog.Book Book, bool Switched);

public static class MilestoneTracker
{
    /// <summary>
    /// The book newly passed on the ladder at this value, else null. Every book passed goes on the
    /// shelf as "ladder/book"; <paramref name="changed"/> tells that the state changed.
    /// </summary>
    public static Milestone? Update(MilestoneState state, BookCatalog.Ladder ladder, double value, out bool changed)
    {
        var level = ladder.LevelAt(value);
        var seen = state.Notified.TryGetValue(ladder.Id, out var notified);
        changed = !seen || level > notified;
        if (!changed) return null;
        state.Notified[ladder.Id] = level;
        for (var i = seen ? notified : 0; i < level; i++)
        {
            var entry = ladder.Id + "/" + ladder.Books[i].Id;
            if (!state.Shelf.Contains(entry)) state.Shelf.Add(entry);
        }
        return level == 0 ? null : new Milestone(ladder.Books[level - 1], !seen);
    }

    /// <summary>
    /// The round mark newly passed on the ladder at this value, else null; the first look at a
    /// ladder only records its mark.
    /// </summary>
    public static double? Round(MilestoneState state, BookCatalog.Ladder ladder, double value, out bool changed)
    {
        var mark = RoundMarks.Passed(ladder.Unit, value);
        var seen = state.Rounds.TryGetValue(ladder.Id, out var shown);
        changed = !seen || mark > shown;
        if (!changed) return null;
        state.Rounds[ladder.Id] = mark;
        return seen ? mark : null;
    }
}
