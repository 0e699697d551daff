namespace Weldevo.Core.Pipeline;

/// <summary>
/// Conversions between <see cref="DictationMode"/> and the spellings used in each take's mode file.
/// </summary>
public static class DictationModes
{
    public static string ToFileValue(this DictationMode mode) => mode switch
    {
        DictationMode.Verbatim => "verbatim",
        DictationMode.Clean => "clean",
        DictationMode.Raw => "raw",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>Unknown or missing values give null, so the caller falls back to its default.</summary>
    public static DictationMode? FromFileValue(string? value) => value?.Trim() switch
    {
        "verbatim" => DictationMode.Verbatim,
        "clean" => DictationMode.Clean,
        "raw" => DictationMode.Raw,
        _ => null,
    };
}
