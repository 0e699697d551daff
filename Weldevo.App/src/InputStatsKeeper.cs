/*
 * Counts the text of each delivery into a per-day log, keeps it in one JSON file with milestone
 * and recap state, and turns that log into the note shown after a paste. Record adds a delivery's
 * tally and saves. NoteAfterPaste asks the recap schedule for a due recap first. Failing that, it
 * asks the milestone tracker for a new book or a round number, saving whenever either changes its
 * state. Every save rewrites the whole file and then raises Changed, as the two settings changes
 * do, so the tile can refresh. With no catalog, values come out as zero and the ladder and notes
 * as null.
 */
using System.IO;
using System.Text.Json;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Stats;

namespace Weldevo.App;

/// <summary>
/// Keeps what the input stats tile knows about you: a record of what went into your pastes, summed
/// per day, and, from that, what it is worth, how far up each ladder you have climbed, and the
/// yearly recaps.
///
/// The book catalog is read from disk: with no catalog, the measures simply are not there. Saving swallows
/// <see cref="IOException"/> and <see cref="UnauthorizedAccessException"/>: a statistic does not
/// get to cost a paste.
/// </summary>
public sealed class InputStatsKeeper
{
    /// <summary>
    /// Everything persisted in the stats file. Each part starts out empty, so a file that lacks a
    /// part still loads with that part empty.
    /// </summary>
    public sealed class FileData
    {
        public StatsLog Log { get; init; } = new();
        public MilestoneState Milestones { get; init; } = new();
        public RecapState Recaps { get; init; } = new();
    }

    /// <summary>
    /// Property names are written in snake_case, but dictionary keys keep their own spelling
    /// because the key policy is null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
    };

    private readonly string _path;
    private readonly AppSettings _settings;
    private readonly Action _saveSettings;
    private readonly Action<string> _log;

    /// <summary>
    /// What the books are worth, if there is a copy of them to read. Null otherwise.
    /// </summary>
    public BookCatalog? Catalog { get; }

    public FileData Data { get; private set; }
    public event Action? Changed;

    public InputStatsKeeper(string path, string? laddersPath, AppSettings settings,
        Action saveSettings, Action<string> log)
    {
        _path = path;
        _settings = settings;
        _saveSettings = saveSettings;
        _log = log;

        // A catalog that cannot be read is only logged and Catalog stays null. Exceptions of any
        // other kind still leave the constructor.
        try { Catalog = BookCatalog.Load(laddersPath); }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        { log("stats: ladders.json unreadable: " + e.Message); }

        Data = Load(path, log);
    }

    /// <summary>
    /// Returns empty data when the file is absent, cannot be read, or deserializes to null. An
    /// unreadable file is then overwritten by the next save.
    /// </summary>
    private static FileData Load(string path, Action<string> log)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<FileData>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { log("stats: stats.json unreadable, starting over: " + e.Message); }
        return new();
    }

    /// <summary>
    /// Record what a delivery's text counts, with how long it took in seconds, on the given day.
    /// A redone delivery is not counted again.
    /// </summary>
    public void Record(Delivery delivery, DateTime? at = null)
    {
        // Redone deliveries, recording switched off and an empty tally all return before anything
        // is saved.
        if (delivery.Redo || !_settings.InputStats) return;
        Tally tally = TextTally.Count(delivery.Text);
        if (tally.IsEmpty) return;
        // A delivery with no timing counts as zero seconds. The day is the local date unless a
        // moment is passed in.
        Data.Log.Add(tally, delivery.Seconds ?? 0, DateOnly.FromDateTime(at ?? DateTime.Now));
        Save();
    }

    /// <summary>
    /// The line shown after a paste: a yearly recap, a new milestone or a round number reached.
    /// Null when there is nothing to say.
    /// </summary>
    /// <param name="at">The reading's local time.</param>
    public string? LineAfterPaste(DateTime? at = null) => NoteAfterPaste(at)?.Text;

    public StatsNote? NoteAfterPaste(DateTime? at = null)
    {
        // Checks the same conditions as Line. The note's level is the chosen ladder's level at the
        // current total value.
        if (!_settings.InputStats || Catalog is null || Ladder is not { } ladder) return null;
        if (Line(at) is not { } line) return null;
        return new(line, ladder.LevelAt(Value(ladder)));
    }
    private string? Line(DateTime? at)
    {
        if (!_settings.InputStats || Catalog is not { } catalog || Ladder is not { } ladder) return null;

        // A recap is heard first; a milestone reached the same day is left out.
        DateTime now = at ?? DateTime.Now;
        // The callback values any date range in words, whatever the chosen ladder's unit. The
        // dirty flag means the schedule changed recap state, which is saved even when no recap is
        // due.
        Recap? recap = RecapSchedule.Due(Data.Recaps, now, Data.Log.FirstDay(), (from, to) =>
            Equivalence.Value(Data.Log.Total(from, to).Tally, TallyUnit.Word, catalog), out bool dirty);
        if (dirty) Save();
        if (recap is not null)
        {
            // The recap's own figures cover only its From to To range and use the chosen ladder's
            // unit.
            StatsDay day = Data.Log.Total(recap.From, recap.To);
            string amount = Count(Equivalence.Value(day.Tally, ladder.Unit, catalog), ladder.Unit);
            string saved = Duration(TimeSaved.Seconds(day.Tally, day.Seconds, catalog));
            // Every kind other than YearEnd is worded as an anniversary.
            return recap.Kind is not RecapKind.YearEnd
                ? Ui.Text("RecapAnniversary", recap.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), amount, saved)
                : Ui.Text("RecapYear", recap.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), amount, saved);
        }

        double value = Value(ladder);
        // Both trackers may change Data.Milestones, so either flag causes one save. A fresh
        // milestone takes precedence over a round number, though both trackers have already run.
        Milestone? fresh = MilestoneTracker.Update(Data.Milestones, ladder, value, out bool stateChanged);
        double? mark = MilestoneTracker.Round(Data.Milestones, ladder, value, out bool shownChanged);
        if (stateChanged | shownChanged) Save();
        if (fresh is null)
            return mark is { } round ? Ui.Text("MilestoneRound", Count(round, ladder.Unit)) : null;

        string title = Title(fresh.Book, ladder);
        // A switched milestone also names the ladder by its localized label.
        return fresh.Switched
            ? Ui.Text("MilestoneSwitched", Ui.Text("StatsLadder." + ladder.Id), title)
            : Ui.Text("Milestone", title);
    }

    /// <summary>
    /// A book's title in the reader's language, wrapped in that language's title marks. A title given in
    /// the reader's language, or one that already starts with a mark, is left as it is, and a language
    /// with no agreed marks gets none.
    /// </summary>
    public static string Title(BookCatalog.Book book, BookCatalog.Ladder ladder)
    {
        string lang = Language, text = ladder.Text(book.Title, lang);
        // Returns the text unwrapped when the book has a title in this language, the text is
        // empty, or it already opens with one of the three marks. The length check also keeps
        // text[0] from throwing.
        if (book.Title.ContainsKey(lang) || text.Length is 0 || "《『「".Contains(text[0], StringComparison.Ordinal)) return text;
        return lang switch
        {
            "zh-Hans" or "zh-Hant" => "《" + text + "》",
            "ja" or "ko" => "『" + text + "』",
            _ => text,
        };
    }

    /// <summary>
    /// The language the reader reads: the tag of the app's current UI language.
    /// </summary>
    public static string Language => Ui.LanguageTag(Ui.Current);

    /// <summary>
    /// The ladder being climbed: the one you chose, or the default for the reader's language if you never
    /// chose one. Null only with no catalog.
    /// </summary>
    public BookCatalog.Ladder? Ladder
    {
        // When Find returns null for the saved id, the reader's language default is used instead.
        get => Catalog is { } c && (c.Find(_settings.StatsLadder) ?? c.DefaultLadder(Language)) is { } l ? l : null;
    }

    public string ChosenLadder => _settings.StatsLadder;

    public bool Recording => _settings.InputStats;

    public StatsDay Total => Data.Log.Total();

    /// <summary>
    /// What everything you have pasted is worth in <paramref name="ladder"/>'s own unit.
    /// </summary>
    public double Value(BookCatalog.Ladder ladder) =>
        Catalog is { } catalog ? Equivalence.Value(Total.Tally, ladder.Unit, catalog) : 0;

    public double SavedSeconds => Catalog is { } catalog ? TimeSaved.Seconds(Total.Tally, Total.Seconds, catalog) : 0;

    /// <summary>
    /// Every book reached on every ladder, latest first, so long as its ladder still has it.
    /// </summary>
    public IEnumerable<(BookCatalog.Ladder Ladder, BookCatalog.Book Book)> Shelf()
    {
        if (Catalog is not { } catalog) yield break;
        // Walks the shelf from the end so the most recently added entry comes first. An entry such
        // as "ladder/book" splits into a ladder id and a book id. Entries that do not split into
        // exactly two parts, or that name a ladder or book the catalog no longer has, are skipped.
        for (int i = Data.Milestones.Shelf.Count - 1; i >= 0; i--)
        {
            string[] parts = Data.Milestones.Shelf[i].Split('/');
            if (parts.Length != 2 || catalog.Find(parts[0]) is not { } ladder) continue;
            if (ladder.Books.FirstOrDefault(b => b.Id == parts[1]) is { } book) yield return (ladder, book);
        }
    }

    /// <summary>Choose which ladder the stats are measured on, save it, and let the tile know.</summary>
    public void ChooseLadder(string id)
    {
        _settings.StatsLadder = id;
        _saveSettings();
        Changed?.Invoke();
    }

    /// <summary>Turn counting words on or off. What has been counted before is kept.</summary>
    public void SetRecording(bool on)
    {
        _settings.InputStats = on;
        _saveSettings();
        Changed?.Invoke();
    }

    /// <summary>
    /// Forget everything counted, with its milestones and recaps. The ladder chosen stays.
    /// Counting continues from zero.
    /// </summary>
    public void Clear()
    {
        // Replaces the whole data set. The chosen ladder and the recording switch live in the
        // settings and are untouched.
        Data = new();
        Save();
        _log("stats: cleared");
    }

    private void Save()
    {
        try
        {
            // Writing to a .tmp file and then moving it over the target leaves the previous file
            // whole if the write fails.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Data, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _log("stats: could not save: " + e.Message); }
        // Changed is raised whether or not the write succeeded.
        Changed?.Invoke();
    }

    /// <summary>One number, in the words of this unit.</summary>
    public static string Count(double value, TallyUnit unit) =>
        Ui.Text("StatsCount." + TallyUnits.Id(unit), Number(value));

    /// <summary>
    /// One number, as the pill writes quantities: comma-grouped, and without a fraction.
    /// </summary>
    public static string Number(double value) =>
        Math.Floor(value).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A duration as the pill writes it: whole minutes (at least one) below an hour, hours with one
    /// decimal below ten, and whole hours after that.
    /// </summary>
    public static string Duration(double seconds)
    {
        // For example, 5400 seconds is 1.5 hours and shows as "1.5". 45000 seconds is 12.5 hours
        // and rounds away from zero to "13". 20 seconds rounds to 0 minutes and is raised to 1.
        double hours = seconds / 3600;
        if (hours >= 1)
        {
            string h = hours >= 10 ? Math.Round(hours, MidpointRounding.AwayFromZero).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)
                                   : hours.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            return Ui.Text("StatsHours", h);
        }
        return Ui.Text("StatsMinutes", Math.Max(1, (int)Math.Round(seconds / 60, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>The line shown after a paste, and the level reached on the current ladder.</summary>
    public sealed record StatsNote(string Text, int Level);
}
