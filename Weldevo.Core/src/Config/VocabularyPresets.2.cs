/*
 * Holds a fixed list of product and service names and answers whether a word is one of them, so a
 * user's list can be split into preset and own entries. Lookups use ordinal comparison, so they
 * are case-sensitive: "iPhone" is a preset while "iphone" is not.
 */
namespace Weldevo.Core.Config;

/// <summary>Common product and service names, spelled the way they are
/// written, offered alongside the user's own list.</summary>
public static class VocabularyPresets
{
    public static IReadOnlyList<string> All { get; } =
    [
        "Weldevo", "ChatGPT", "OpenAI", "Claude", "Gemini", "Copilot", "DeepSeek", "Perplexity", "Midjourney",
        "Windows", "macOS", "Microsoft", "Excel", "PowerPoint", "Outlook", "OneDrive", "OneNote", "Teams", "Zoom", "Google Meet", "Dropbox", "Adobe", "Photoshop", "Acrobat", "Canva", "Figma", "Notion", "GitHub", "PDF",
        "Wi-Fi", "Bluetooth", "USB", "USB-C", "HDMI",
        "Apple", "iPhone", "iPad", "MacBook", "AirPods", "Apple Watch", "iCloud", "FaceTime", "Siri", "App Store", "Apple Pay",
        "Android", "Samsung", "Galaxy", "Pixel", "Huawei", "Xiaomi", "Sony", "PlayStation", "Nintendo Switch", "Xbox", "Steam",
        "Google", "Gmail", "Google Maps", "Google Drive", "Chrome", "YouTube", "Amazon", "Kindle", "Alexa", "Netflix", "Spotify", "Uber", "Airbnb",
        "PayPal", "Google Pay", "Visa", "Mastercard", "Venmo", "Zelle", "WeChat", "LINE", "WhatsApp", "Telegram", "Messenger", "Slack", "Discord", "Instagram", "TikTok", "Facebook", "Threads", "Reddit", "LinkedIn", "Pinterest", "Snapchat",
        "Alipay", "WeChat Pay", "Taobao", "Bilibili", "Weibo", "Douyin", "Xiaohongshu", "Baidu", "Tencent", "Alibaba", "Meituan", "DiDi",
        "PayPay", "Suica", "PASMO", "Rakuten", "Mercari", "docomo", "SoftBank", "UNIQLO", "Yahoo", "niconico",
        "Tesla", "Toyota", "IKEA", "Costco", "Starbucks", "McDonald's", "Minecraft", "Roblox", "Pokémon", "Wikipedia",
    ];

    /// <summary>
    /// Declared after All, so static initialization in textual order finds the list already built;
    /// placed above it, the constructor would receive null and throw.
    /// </summary>
    private static readonly HashSet<string> Set = new(All, StringComparer.Ordinal);

    /// <summary>
    /// Exact match only: surrounding spaces or a different case make a word count as the user's
    /// own, and UserOwn applies the same test.
    /// </summary>
    public static bool IsPreset(string word) => Set.Contains(word);

    /// <summary>The user's list with anything from the preset list left out.</summary>
    public static IReadOnlyList<string> UserOwn(IReadOnlyList<string> list) =>
        list.Where(w => !Set.Contains(w)).ToList();
}
