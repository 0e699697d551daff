using Weldevo.Core.Text;
using Xunit;

namespace Weldevo.Tests.Text;

// The OpenCC dictionaries come from the npm package opencc, fetched into .deps/opencc by .ci/run.
public class ChineseScriptTests
{
    static readonly string Dictionaries = Path.Combine(Repo.Root, ".deps", "opencc");

    [Fact]
    public void TaiwanScriptTakesThePhraseBeforeItsCharacters()
    {
        var taiwan = ScriptConverter.Load(ChineseScript.Taiwan, Dictionaries);

        // 软件 is a Taiwan phrase entry, 这 and 个 are character entries.
        Assert.Equal("這個軟體", taiwan.ConvertChinese("这个软件"));
    }

    [Fact]
    public void SimplifierRestoresTheSpeakersScript()
    {
        var simplifier = Simplifier.Load(Dictionaries);
        const string said = "這個頭髮很長";

        string checkedText = simplifier.ToSimplified(said);

        Assert.Equal("这个头发很长", checkedText);
        Assert.Equal("這個頭髮很長。", simplifier.Restore(said, checkedText + "。"));
    }

    [Fact]
    public void KanaClausesAreLeftAlone()
    {
        var traditional = ScriptConverter.Load(ChineseScript.Traditional, Dictionaries);

        Assert.Equal("これは，測試。", traditional.ConvertChinese("これは，测试。"));
    }
}
