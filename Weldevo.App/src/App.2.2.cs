using Weldevo.Core.Text;
using System.IO;

namespace Weldevo.App;

public partial class App
{
    // With no choice made, Traditional Chinese output follows a Traditional Chinese
    // interface, using Taiwan's standard; otherwise the output is Simplified.
    internal static ChineseScript EffectiveChineseOutput(AppSettings s) =>
        s.ChineseOutput ?? (Ui.Current == Ui.Lang.ZhHant ? ChineseScript.TraditionalTw : ChineseScript.Simplified);

    /// <summary>
    /// The converter for the output script at this moment, or null when the
    /// output is left as the model wrote it. Dictionaries load lazily, so a
    /// failed dictionary read keeps the text as recognized rather than
    /// losing the round.
    /// </summary>
    ScriptConverter? ChineseConverter()
    {
        ChineseScript script = EffectiveChineseOutput(_settings);
        if (script == ChineseScript.Simplified) return null;
        lock (_converters)
        {
            if (!_converters.TryGetValue(script, out ScriptConverter? converter))
            {
                try { converter = ScriptConverter.Load(script, _paths.OpenCcDir); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log($"中文输出 {script}: dictionaries not loaded ({ex.Message}); text stays as recognized");
                    return null;
                }
                _converters[script] = converter;
            }
            return converter;
        }
    }
}
