/*
 * Decides whether a cleanup answer can be used. Each check compares the (simplified) raw text with
 * the model's answer: an answer far longer than the speech, a change of language or script, a
 * change of politeness or dialect, and an answer that shares almost nothing with the speech.
 * The first check that fires names the reason; null means the answer is trusted.
 */
using Weldevo.Core.Llm;
using Weldevo.Core.Text;

namespace Weldevo.Core.Pipeline;

public static class CleanupVerdict
{
    public static FailureReason? Judge(string raw, string cleaned)
    {
        // An answer to a question in the speech comes back much longer than any cleanup.
        if (RewriteRequest.LooksLikeAnAnswer(raw, cleaned)) return FailureReason.NotLikeSpeech;
        if (RewriteRequest.LooksTranslated(raw, cleaned)
            || Register.EnglishTranslated(raw, cleaned)
            || Register.UkrainianMadeRussian(raw, cleaned)) return FailureReason.Translated;
        if (Register.MorePolite(raw, cleaned)
            || Register.CantoneseMadeStandard(raw, cleaned)) return FailureReason.ChangedRegister;
        // Checked last: a translation or an answer also shares little with the speech, and the
        // more specific reason is the one worth naming.
        if (RewriteRequest.LooksUnrelated(raw, cleaned)) return FailureReason.Unrelated;
        return null;
    }
}
