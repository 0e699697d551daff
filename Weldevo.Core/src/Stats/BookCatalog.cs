/*
 * Loads reading ladders and per-unit speeds from JSON and checks them at once, so a missing speed
 * or an unknown unit fails while loading rather than in later use. Callers pick a ladder by id or
 * by UI language. They then ask it how many books a converted count has passed, which book comes
 * next, and which localized title or intro to show, falling back through the ladder's own
 * languages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Weldevo.Core.Stats;

// The reading ladders, one for each unit. Each unit has two speeds: one turns any tally into
// speech-equivalents, the other estimates the effort of typing it by hand. Book titles come in
// the ladder's own languages and are loaded from data, so the set can change without a new binary.
public sealed class BookCatalog
{
    public sealed record UnitSpeed(
        [property: JsonPropertyName("typing_per_minute")] double TypingPerMinute,
        [property: JsonPropertyName("speech_per_minute")] double SpeechPerMinute);

    public sealed record Book(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("level")] int Level,
        [property: JsonPropertyName("count")] long Count,
        [property: JsonPropertyName("approx")] bool Approx,
        [property: JsonPropertyName("title")] Dictionary<string, string> Title,
        [property: JsonPropertyName("byline")] Dictionary<string, string> Byline,
        [property: JsonPropertyName("intro")] Dictionary<string, string> Intro);

    public sealed record EasterEgg(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("count")] long? Count,
        [property: JsonPropertyName("title")] Dictionary<string, string> Title);

    public sealed record Ladder(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("unit")] string UnitId,
        [property: JsonPropertyName("ui_languages")] string[] UiLanguages,
        [property: JsonPropertyName("books")] Book[] Books,
        [property: JsonPropertyName("easter_egg")] EasterEgg? EasterEgg)
    {
        /// <summary>
        /// Resolved on every read, not cached; an unknown unit id throws InvalidDataException,
        /// which Parse triggers early for each ladder.
        /// </summary>
        public TallyUnit Unit => TallyUnits.FromId(UnitId)
            ?? throw new InvalidDataException($"ladder {Id}: unit {UnitId}");

        // how many books this count has passed
        public int LevelAt(double value)
        {
            var level = 0;
            // The level is one past the index of the last book, in array order, whose count is at
            // or below the value; with counts 1000, 5000 and 20000 and a value of 6000, that gives
            // 2.
            for (var i = 0; i < Books.Length; i++)
            {
                if (Books[i].Count <= value) level = i + 1;
            }
            return level;
        }

        /// <summary>
        /// Null once the value has reached every book's count, which tells the caller the ladder is
        /// finished.
        /// </summary>
        public Book? NextAt(double value) => Books.FirstOrDefault(b => b.Count > value);

        // the text for a language, else for one of the ladder's languages, else empty
        public string Text(IReadOnlyDictionary<string, string> map, string language)
        {
            // The exact language wins; the ladder's languages are then tried in their listed
            // order.
            if (map.TryGetValue(language, out var t)) return t;
            foreach (var u in UiLanguages)
            {
                if (map.TryGetValue(u, out t)) return t;
            }
            return "";
        }
    }

    [JsonPropertyName("units")]
    public required Dictionary<string, UnitSpeed> Units { get; init; }

    [JsonPropertyName("ladders")]
    public required Ladder[] Ladders { get; init; }

    public static BookCatalog Load(string path) => Parse(File.ReadAllText(path));

    public static BookCatalog Parse(string json)
    {
        var c = System.Text.Json.JsonSerializer.Deserialize<BookCatalog>(json)
            ?? throw new InvalidDataException("ladders.json is empty");
        // Both loops run only for their exceptions: they make every unit's speeds and every
        // ladder's unit resolve now.
        foreach (var unit in TallyUnits.All) c.Speed(unit);
        foreach (var l in c.Ladders) _ = l.Unit;
        return c;
    }

    public Ladder? Find(string id) => Ladders.FirstOrDefault(l => l.Id == id);

    public UnitSpeed Speed(TallyUnit unit) => Units.TryGetValue(TallyUnits.Id(unit), out var s)
        ? s
        : throw new InvalidDataException($"ladders.json: no speeds for {TallyUnits.Id(unit)}");

    /// <summary>
    /// Returns the first ladder that lists the language, else the ladder with id word.
    /// </summary>
    public Ladder DefaultLadder(string uiLanguage)
        => Ladders.FirstOrDefault(l => l.UiLanguages.Contains(uiLanguage)) ?? Find("word")!;
}
