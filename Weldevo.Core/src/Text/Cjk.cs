/*
 * These test single UTF-16 units, so Han and kana outside the Basic Multilingual Plane are never
 * matched.
 */
namespace Weldevo.Core.Text;

public static class Cjk
{
    /// <summary>
    /// Hiragana and katakana (without the katakana middle dot), and halfwidth katakana.
    /// </summary>
    public static bool IsKana(char c) =>
        c is >= '\u3040' and <= '\u30FF' and not '\u30FB' or >= '\uFF66' and <= '\uFF9F';

    public static bool IsHan(char c) =>
        c is >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF';
}
