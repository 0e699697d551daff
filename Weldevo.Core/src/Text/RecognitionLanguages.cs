/*
 * Maps each recognition language to the name sent with a speech recognition query and to its
 * script family; Auto yields null from both.
 */
namespace Weldevo.Core.Text;

public static class RecognitionLanguages
{
    /// <summary>
    /// Enum.GetValues lists every member, Auto included, in order of underlying value; the list is
    /// built once when the class initializes.
    /// </summary>
    public static IReadOnlyList<RecognitionLanguage> All { get; } = Enum.GetValues<RecognitionLanguage>();

    /// <summary>
    /// ASR query value: none for automatic detection, "Chinese" for both Chinese scripts,
    /// otherwise the language's own name.
    /// </summary>
    public static string? AsrName(RecognitionLanguage language) => language switch
    {
        RecognitionLanguage.Auto => null,
        RecognitionLanguage.ChineseSimplified or RecognitionLanguage.ChineseTraditional =>
            "Chinese",
        _ => language.ToString(),
    };

    /// <summary>
    /// Script family of a language. Only <see cref="RecognitionLanguage.Auto"/> is unknown;
    /// Japanese belongs with Chinese because both use CJK text.
    /// </summary>
    public static SpeechKind? Kind(RecognitionLanguage language) => language switch
    {
        RecognitionLanguage.Auto => null,
        RecognitionLanguage.ChineseSimplified or RecognitionLanguage.ChineseTraditional or
        RecognitionLanguage.Cantonese or RecognitionLanguage.Japanese => SpeechKind.Cjk,
        RecognitionLanguage.English => SpeechKind.English,
        _ => SpeechKind.Other,
    };
}
