/*
 * The recognition setting, the last detected language label and the interface language together
 * decide whether the vocabulary file is attached. An explicit Chinese, Cantonese or Japanese
 * setting always sends it, any other explicit setting never does, and only Auto consults the two
 * hints.
 */
namespace Weldevo.Core.Text;

/// <summary>
/// Whether the vocabulary file accompanies a request to the recognizer. Its terms are
/// Chinese and Japanese, so it is only sent when the speech is expected to be in one of
/// those languages.
/// </summary>
public static class AsrVocabularyPolicy
{
    /// <summary>
    /// Whether the vocabulary file accompanies this request. <paramref name="lastLanguage"/>
    /// is the label the model detected on the previous reading
    /// (<see cref="AsrText.ParseLanguage"/>), or null when none is known. Under Auto the
    /// vocabulary is sent when the interface is Chinese or Japanese, or when the last
    /// detected language is Chinese, Cantonese or Japanese.
    /// </summary>
    public static bool Send(
        RecognitionLanguage setting,
        string? lastLanguage,
        bool interfaceChineseOrJapanese)
    {
        return setting switch
        {
            RecognitionLanguage.Auto => interfaceChineseOrJapanese
                || (lastLanguage is not null && IsChineseOrJapanese(lastLanguage)),
            RecognitionLanguage.ChineseSimplified or RecognitionLanguage.ChineseTraditional or
            RecognitionLanguage.Cantonese or RecognitionLanguage.Japanese => true,
            _ => false,
        };
    }

    /// <summary>
    /// This is a case-insensitive substring test, so any label that contains one of the words
    /// matches. For example, "Cantonese" and "chinese" match, while "Korean" does not.
    /// </summary>
    public static bool IsChineseOrJapanese(string language) =>
        language.Contains("Chinese", StringComparison.OrdinalIgnoreCase)
        || language.Contains("Cantonese", StringComparison.OrdinalIgnoreCase)
        || language.Contains("Japanese", StringComparison.OrdinalIgnoreCase);
}
