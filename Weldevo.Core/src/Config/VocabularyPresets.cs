/*
 * Holds the built-in brand terms, decides what seeding adds to a vocabulary file, and unifies the
 * spellings of one product name in cleaned-up text. ToAdd returns the whole list for an unseeded
 * file. For a seeded file it returns only the AddedIn terms of the seed versions after the stored
 * one. IsPreset and UserOwn separate built-in terms from the user's own through the ordinal Set
 * built from All. KeepSameName compares the raw transcript with the cleaned output and rewrites
 * the output so that only the spelling actually said remains.
 */
namespace Weldevo.Core.Config;

using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>Whose word a term is, at the granularity that has to be told apart: built-in, known variant, or your own.</summary>
public static class VocabularyPresets
{
    /// <summary>Bumped whenever terms are added; seeding replays the ones a given seed never had.</summary>
    public const int Version = 2;

    /// <summary>Terms that a given seed version added.</summary>
    public static IReadOnlyList<string> AddedIn(int version) => version switch
    {
        2 => ["八耳", "ハチミ"],
        _ => [],
    };

    /// <summary>What filling may still add, or null when a seeded file is up to date. A seeded file without a version had the first seed.</summary>
    public static IReadOnlyList<string>? ToAdd(bool seeded, int version)
    {
        // An unseeded file gets every built-in term, not only the later additions.
        if (!seeded)
        {
            return All;
        }

        // A version of 0 or less is read as the first seed. Example: version 1 gives Range(2, 1),
        // so AddedIn(2) yields "八耳" and "ハチミ". Version 2, or any higher one, returns null. A term
        // added to All reaches already-seeded files only if AddedIn lists it under the newly
        // bumped Version.
        var from = System.Math.Max(version, 1);
        return from < Version
            ? Enumerable.Range(from + 1, Version - from).SelectMany(AddedIn).ToList()
            : null;
    }

    /// <summary>Whether <paramref name="word"/> is one of the terms this list came with.</summary>
    public static bool IsPreset(string word) => Set.Contains(word);

    /// <summary>The part of a hand-edited list that is actually the user's.</summary>
    public static IReadOnlyList<string> UserOwn(IReadOnlyList<string> list) => list.Where(w => !Set.Contains(w)).ToList();

    /// <summary>Every built-in term; what a fresh file starts with.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        "Weldevo", "八耳", "ハチミ",
        "ChatGPT", "OpenAI", "Claude", "Gemini", "Copilot", "DeepSeek", "Perplexity", "Midjourney",

        "Windows", "macOS", "Microsoft", "Excel", "PowerPoint", "Outlook", "OneDrive", "OneNote", "Teams",
        "Zoom", "Google Meet", "Dropbox", "Adobe", "Photoshop", "Acrobat", "Canva", "Figma", "Notion", "GitHub",
        "PDF", "Wi-Fi", "Bluetooth", "USB", "USB-C", "HDMI",

        "Apple", "iPhone", "iPad", "MacBook", "AirPods", "Apple Watch", "iCloud", "FaceTime", "Siri",
        "App Store", "Apple Pay",

        "Android", "Samsung", "Galaxy", "Pixel", "Huawei", "Xiaomi", "Sony", "PlayStation", "Nintendo Switch", "Xbox", "Steam",

        "Google", "Gmail", "Google Maps", "Google Drive", "Chrome", "YouTube", "Amazon", "Kindle", "Alexa", "Netflix",
        "Spotify", "Uber", "Airbnb",

        "PayPal", "Google Pay", "Visa", "Mastercard", "Venmo", "Zelle",

        "WeChat", "LINE", "WhatsApp", "Telegram", "Messenger", "Slack", "Discord", "Instagram", "TikTok", "Facebook",
        "Threads", "Reddit", "LinkedIn", "Pinterest", "Snapchat",

        "Alipay", "WeChat Pay", "Taobao", "Bilibili", "Weibo", "Douyin", "Xiaohongshu", "Baidu", "Tencent", "Alibaba",
        "Meituan", "DiDi", "PayPay", "Suica", "PASMO", "Rakuten", "Mercari", "docomo", "SoftBank", "UNIQLO", "Yahoo", "niconico",

        "Tesla", "Toyota", "IKEA", "Costco", "Starbucks", "McDonald's", "Minecraft", "Roblox", "Pokémon", "Wikipedia",
    ];

    /// <summary>
    /// Declared after All because static initializers run in textual order; placed above it, All
    /// would still be null here. Lookups are ordinal, so IsPreset("weldevo") is false and UserOwn
    /// keeps that word.
    /// </summary>
    private static readonly HashSet<string> Set = new(All, System.StringComparer.Ordinal);

    /// <summary>Sets of words that are each a spelling of one name.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> SameName { get; } = [["Weldevo", "八耳", "ハチミ"]];

    /// <summary>
    /// When the raw text holds exactly one spelling of a name and that spelling is in the vocabulary, the output keeps
    /// that spelling: parentheticals giving a spelling of the name are dropped, and every other spelling is replaced by it.
    /// For a CJK spelling, the spaces around a replaced word are kept only next to ASCII or at the ends of the text.
    /// </summary>
    public static string KeepSameName(string raw, string output, IReadOnlyList<string> vocabulary)
    {
        foreach (var names in SameName)
        {
            // Collects the spellings found anywhere in the raw text, ignoring case. This name is
            // left alone if none appear, if more than one appears, or if the one said is missing
            // from the vocabulary.
            var said = names.Where(w => raw.Contains(w, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (said.Count != 1 || !vocabulary.Contains(said[0], System.StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var others = names.Where(w => w != said[0]).Select(Regex.Escape).ToList();
            // Unlike others, the bracket pattern includes the spelling that was said, so "(八耳)" is
            // dropped even when 八耳 is the one kept.
            var pattern = string.Join("|", names.Select(Regex.Escape));

            var bracketed = output;
            // Removes a bracket holding a spelling, optionally led by a word for "or", together
            // with the spaces before it. The spaces after it survive only when the next character
            // is ASCII. Example: "Weldevo (八耳) rocks" becomes "Weldevo rocks". Indices refer to
            // bracketed, the string being matched.
            output = Regex.Replace(
                bracketed,
                "[ \\t]*[（(]\\s*(?:或|或者|or|または)?\\s*(?:" + pattern + ")\\s*[）)]([ \\t]*)",
                m => m.Index + m.Length < bracketed.Length && bracketed[m.Index + m.Length] < 128
                    ? m.Groups[1].Value
                    : "",
                RegexOptions.IgnoreCase);

            var text = output;
            var name = said[0];
            var cjk = name.Any(c => c > 0x7f);

            // For an ASCII spelling every position counts as a boundary, so surrounding spaces are
            // always kept.
            bool boundary(int at) => !cjk || at < 0 || at >= text.Length || text[at] < 128;

            // Example with 八耳 said: "Weldevo rocks" becomes "八耳 rocks" because the next character
            // is ASCII. "我用Weldevo 写字" becomes "我用八耳写字" because the following 写 is not ASCII, so
            // the space is dropped.
            output = Regex.Replace(
                text,
                "([ \\t]*)(?:" + string.Join("|", others) + ")([ \\t]*)",
                m => (boundary(m.Index - 1) ? m.Groups[1].Value : "")
                    + name
                    + (boundary(m.Index + m.Length) ? m.Groups[2].Value : ""),
                RegexOptions.IgnoreCase);
        }
        return output;
    }
}
