namespace Weldevo.Core.Text;

/// <summary>
/// Choice of the shipped text: when <see cref="VerbatimChecker"/> rejects a rewrite, the
/// rewrite is thrown away whole and the rule output of the raw text ships. Length ratio is
/// not consulted in any branch — the rejection is the decision.
/// </summary>
public static class VerbatimDecision
{
    public static (string Text, VerbatimRejection? Rejection) Choose(
        string raw,
        string draft,
        VerbatimChecker checker,
        IReadOnlyList<string> ruleFillers,
        IReadOnlyList<string>? sentenceStartFillers = null,
        IReadOnlyList<string>? standaloneFillers = null)
    {
        VerbatimRejection? rejection = checker.Check(raw, draft);
        return rejection is null
            ? (RuleVerbatim.Apply(draft, ruleFillers, sentenceStartFillers, standaloneFillers), null)
            : (RuleVerbatim.Apply(raw, ruleFillers, sentenceStartFillers, standaloneFillers), rejection);
    }
}
