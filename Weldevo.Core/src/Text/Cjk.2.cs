namespace Weldevo.Core.Text;

/// <summary>Character classes for CJK scripts.</summary>
public static class Cjk
{
    /// <summary>
    /// Kana: Hiragana and Katakana 3040-30FF without the middle dot
    /// ・ U+30FB, and Halfwidth Katakana FF66-FF9F.
    /// </summary>
    public static bool IsKana(char c) =>
        c is >= '\u3040' and <= '\u30FF' and not '\u30FB' or >= '\uFF66' and <= '\uFF9F';

    /// <summary>
    /// Han ideographs: CJK Unified Ideographs 4E00-9FFF, Extension A
    /// 3400-4DBF and Compatibility Ideographs F900-FAFF.
    /// </summary>
    public static bool IsHan(char c) =>
        c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF';
}
