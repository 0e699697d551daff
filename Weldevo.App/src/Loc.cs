using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using Weldevo.Core.Pipeline;

namespace Weldevo.App;

/// <summary>
/// Texts the windows and the tray bind to as Loc.Instance[key]: Refresh re-reads them when the language changes
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();
    public string this[string key] => Ui.Text(key);
    public event PropertyChangedEventHandler? PropertyChanged;
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
}

/// <summary>The XAML text: {local:Tr SubmitButton}, bound to Loc.Instance so a later Ui.Use() repaints it.</summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class Tr(string key) : MarkupExtension
{
    public string Key { get; } = key;
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = Loc.Instance, Mode = BindingMode.OneWay }.ProvideValue(serviceProvider);
}

/// <summary>
/// The --export-strings dump: every UI text in every language, read off Ui by reflection rather than maintained beside it - the word-list fields, and Ui's static string and Notice properties and methods
/// </summary>
public static class UiExport
{
    /// <summary>UI languages, in the order of the exported columns</summary>
    public static readonly string[] Languages = ["zh-Hans", "zh-Hant", "ja", "en", "ko"];

    // Ui members that are machinery, not texts
    private static readonly HashSet<string> Skip = new(StringComparer.Ordinal)
    {
        "Use", "LanguageTag", "KeepWords", "Plain", "Text", "HasText", "T", "ChangelogResource",
    };

    private const string RedoKeyPlaceholder = "{redo_key}";
    private const string VerbatimKeyPlaceholder = "{verbatim_key}";
    private const int HttpPlaceholder = 987654;

    /// <summary>
    /// Ui's texts as JSON (keys = section.key; code.* with {0}/{1}/{redo_key})
    /// </summary>
    public static string ToJson()
    {
        var lists = new SortedDictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var field in typeof(Ui).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                     .Where(f => f.FieldType == typeof(Dictionary<string, string[]>)))
        {
            foreach (var (key, row) in (Dictionary<string, string[]>)field.GetValue(null)!)
                lists[$"{Section(field.Name)}.{key}"] = row;
        }

        var code = new SortedDictionary<string, string[]>(StringComparer.Ordinal);
        var saved = Ui.Current;
        // Ui.Use and Ui.RedoKey are global: both are put back afterwards
        var savedRedoKey = Ui.RedoKey;
        try
        {
            for (var i = 0; i < Languages.Length; i++)
            {
                Ui.Use(Languages[i]);
                Ui.RedoKey = m => m == DictationMode.Verbatim ? VerbatimKeyPlaceholder : RedoKeyPlaceholder;
                // Every value is re-evaluated per language
                foreach (var (key, value) in Evaluate())
                {
                    if (!code.TryGetValue(key, out var row)) code[key] = row = new string[Languages.Length];
                    row[i] = value;
                }

                // Each text again, with no redo key set
                Ui.RedoKey = _ => null;
                foreach (var (key, value) in Evaluate())
                {
                    var plain = $"{key}#no_redo_key";
                    if (!code.TryGetValue(plain, out var row)) code[plain] = row = new string[Languages.Length];
                    row[i] = value;
                }
            }
        }
        finally
        {
            Ui.Use(Ui.LanguageTag(saved));
            Ui.RedoKey = savedRedoKey;
        }

        // A variant without the key that equals its keyed text would just repeat it
        foreach (var (key, row) in code)
        {
            if (key.EndsWith("#no_redo_key", StringComparison.Ordinal) &&
                code[key[..^"#no_redo_key".Length]].SequenceEqual(row))
                continue;
            lists[$"code.{key}"] = row;
        }

        var doc = new System.Text.Json.Nodes.JsonObject
        {
            ["_note"] = "Generated from src/Weldevo.App/Ui*.cs by UiExport (Weldevo.exe --export-strings=<file>). Do not edit by hand: change the C# and regenerate. Keys \"settings.*\", \"welcome.*\", \"version.*\", \"update.*\", \"stats.*\" are the word lists (Ui.Text(key)); \"code.*\" are Ui's properties and methods, with {0}/{1} for string arguments, {redo_key} for the user's redo key, {verbatim_key} for the verbatim (F7) redo key where a text names two (\"#no_redo_key\" when there is none) and {http} for an HTTP status. Some texts name Windows things (Ctrl+V, tray, VRAM): the macOS port rewrites those.",
            ["languages"] = new System.Text.Json.Nodes.JsonArray(Languages.Select(l => (System.Text.Json.Nodes.JsonNode)l).ToArray()),
        };
        var strings = new System.Text.Json.Nodes.JsonObject();
        foreach (var (key, row) in lists)
        {
            var node = new System.Text.Json.Nodes.JsonObject();
            for (var i = 0; i < Languages.Length; i++) node[Languages[i]] = row[i];
            strings[key] = node;
        }
        doc["strings"] = strings;

        var options = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        return doc.ToJsonString(options).ReplaceLineEndings("\n") + "\n";
    }

    /// <summary>JSON section per Ui word-list field</summary>
    private static string Section(string field) => field switch
    {
        "Texts" => "settings",
        "WelcomeTexts" => "welcome",
        "VersionTexts" => "version",
        "UpdateTexts" => "update",
        "StatsTexts" => "stats",
        _ => field,
    };

    /// <summary>(key, text) for the current language: each property's value and each method over every combination of its argument choices; a Notice gives its title, body and sign</summary>
    private static IEnumerable<(string Key, string Value)> Evaluate()
    {
        foreach (var p in typeof(Ui).GetProperties(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            if (Skip.Contains(p.Name) || p.GetIndexParameters().Length > 0) continue;
            foreach (var flat in Flatten(p.Name, p.PropertyType, () => p.GetValue(null))) yield return flat;
        }
        foreach (var m in typeof(Ui).GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                     .OrderBy(m => m.Name, StringComparer.Ordinal).ThenBy(m => m.GetParameters().Length))
        {
            if (Skip.Contains(m.Name) || m.IsSpecialName || m.IsGenericMethod || m.Name.Contains('<', StringComparison.Ordinal)) continue;
            if (m.ReturnType != typeof(string) && m.ReturnType != typeof(Ui.Notice)) continue;
            var choices = m.GetParameters().Select(Choices).ToList();
            if (choices.Any(c => c == null)) continue;
            foreach (var args in Combine(choices!))
            {
                var key = args.Length == 0 ? m.Name : $"{m.Name}({string.Join(",", args.Select(a => a.Label))})";
                foreach (var flat in Flatten(key, m.ReturnType, () => m.Invoke(null, args.Select(a => a.Value).ToArray())))
                    yield return flat;
            }
        }
    }

    private static IEnumerable<(string Key, string Value)> Flatten(string key, Type type, Func<object?> get)
    {
        if (type == typeof(string))
        {
            yield return (key, Clean((string?)get() ?? ""));
        }
        else if (type == typeof(Ui.Notice))
        {
            var n = (Ui.Notice)get()!;
            yield return ($"{key}.title", Clean(n.Title));
            yield return ($"{key}.body", Clean(n.Body));
            yield return ($"{key}.sign", n.Sign.ToString().ToLowerInvariant());
        }
    }

    /// <summary>The text through Ui.Plain, with the HTTP placeholder put back as {http}</summary>
    private static string Clean(string s) => Ui.Plain(s).Replace(HttpPlaceholder.ToString(System.Globalization.CultureInfo.InvariantCulture), "{http}", StringComparison.Ordinal);

    private sealed record Arg(string Label, object Value);

    /// <summary>An argument's sample values, or null for a type that has none</summary>
    private static List<Arg>? Choices(System.Reflection.ParameterInfo p)
    {
        var type = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;
        // A string becomes its {n} placeholder; any other type without samples skips the method
        if (type == typeof(string)) return [new($"{{{p.Position}}}", $"{{{p.Position}}}")];
        if (type == typeof(bool)) return [new("false", false), new("true", true)];
        if (type.IsEnum) return type.GetEnumValues().Cast<object>().Select(v => new Arg(v.ToString()!, v)).ToList();
        if (type == typeof(Failure))
            return Enum.GetValues<FailureReason>().Select(r => new Arg(r.ToString(), new Failure(r, "", HttpPlaceholder))).ToList();
        if (type == typeof(DictationError))
        {
            var rows = new List<Arg>();
            foreach (var kind in Enum.GetValues<ErrorKind>())
            {
                rows.Add(new Arg(kind.ToString(), new DictationError(kind, null, null, "{detail}")));
                // these kinds carry a Failure
                if (kind is ErrorKind.RecognitionFailed or ErrorKind.CleanupFailed)
                    rows.AddRange(Enum.GetValues<FailureReason>().Select(r => new Arg($"{kind}:{r}", new DictationError(kind, new Failure(r, "", HttpPlaceholder)))));
                // this one carries a VerbatimRejection
                if (kind == ErrorKind.VerbatimFellBack)
                    rows.AddRange(Enum.GetValues<Core.Text.VerbatimRejectionKind>().Select(r => new Arg($"{kind}:{r}", new DictationError(kind, null, new Core.Text.VerbatimRejection(r, "")))));
            }
            return rows;
        }
        return null;
    }

    private static IEnumerable<Arg[]> Combine(List<List<Arg>> choices)
    {
        IEnumerable<Arg[]> all = [Array.Empty<Arg>()];
        foreach (var list in choices) all = all.SelectMany(prefix => list.Select(a => prefix.Append(a).ToArray()));
        return all;
    }
}
