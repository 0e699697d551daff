/*
 * Maps each DictationMode to the lowercase token stored in a take's mode file and back. Writing an
 * unknown enum value throws.
 */
namespace Weldevo.Core.Pipeline;

public static class DictationModes
{
    public static string ToFileValue(this DictationMode mode) => mode switch
    {
        DictationMode.Verbatim => "verbatim",
        DictationMode.Clean => "clean",
        DictationMode.Raw => "raw",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>
    /// Surrounding whitespace is ignored. Null, blank or unknown text gives null, which means "not
    /// set".
    /// </summary>
    public static DictationMode? FromFileValue(string? value) => value?.Trim() switch
    {
        "verbatim" => DictationMode.Verbatim,
        "clean" => DictationMode.Clean,
        "raw" => DictationMode.Raw,
        _ => null,
    };
}
