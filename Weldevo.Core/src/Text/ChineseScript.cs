namespace Weldevo.Core.Text;

/// <summary>
/// Which written form of Chinese to produce. <see cref="AsRecognized"/> leaves the model's own
/// choice alone and is the default; the other four are forced deterministically (see
/// <see cref="ChineseScriptConverter"/>).
/// </summary>
public enum ChineseScript
{
    /// <summary>Whatever the recognition language setting leaves the model to produce. Its default, because it costs nothing.</summary>
    AsRecognized,

    /// <summary>Plain Traditional Chinese.</summary>
    Traditional,

    /// <summary>Traditional Chinese as written in Taiwan.</summary>
    Taiwan,

    /// <summary>Traditional Chinese as written in Hong Kong.</summary>
    HongKong,

    /// <summary>Simplified Chinese, forced even when the recognition language is a Traditional one.</summary>
    Simplified
}
