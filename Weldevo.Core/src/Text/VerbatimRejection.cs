namespace Weldevo.Core.Text;

/// <summary>Why a verbatim transcript was rejected.</summary>
/// <param name="Kind">What kind of rejection this is.</param>
/// <param name="Fragment">The offending fragment, for the message.</param>
public sealed record VerbatimRejection(VerbatimRejectionKind Kind, string Fragment = "") {
    /// <summary>Console-friendly message in zh.</summary>
    public string ZhMessage => Kind switch {
        VerbatimRejectionKind.Empty => "逐字稿是空的",
        VerbatimRejectionKind.AddedText => $"多了原文里没有的字：{Fragment}",
        VerbatimRejectionKind.Reordered => "多了原文里没有的字：（顺序变了）",
        VerbatimRejectionKind.DeletedContent => $"删掉了不是口头禅的内容：{Fragment}",
        _ => Kind.ToString(),
    };
}
