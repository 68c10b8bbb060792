namespace ValraVan.Application.Abstractions.Semantic;

/// <summary>
/// Configuration for semantic command handlers.
/// Controls default behaviors for /similar, /cohere, and /relate.
/// </summary>
public sealed record SemanticTuningConfig
{
    /// <summary>
    /// Minimum score threshold for SearchSimilarExperiences.
    /// </summary>
    public double SimilarExperienceMinScore { get; init; } = 0.1;

    /// <summary>
    /// Minimum score threshold for SearchContinuum.
    /// </summary>
    public double ContinuumMinScore { get; init; } = 0.3;

    /// <summary>
    /// Minimum score threshold for SearchFocusItem.
    /// </summary>
    public double FocusItemMinScore { get; init; } = 0.5;

    /// <summary>
    /// Default semantic result window when a command or API request does not
    /// specify an explicit limit.
    /// </summary>
    public int DefaultLimit { get; init; } = 10;

    /// <summary>
    /// Hard cap for graph nodes returned in one semantic response.
    /// G0 keeps semantic graph diagnostics compact before promoted link edges exist.
    /// </summary>
    public int GraphInclude { get; init; } = 50;

    /// <summary>
    /// Hard cap for graph expansion depth in semantic code-graph results.
    /// </summary>
    public int GraphDepth { get; init; } = 2;

    /// <summary>
    /// Server/runtime policy for semantic reranking.  Request mode may be null so
    /// callers that omit the parameter use this default.
    /// </summary>
    public string RerankerMode { get; init; } = "optional";

    /// <summary>
    /// How semantic reranking contributes to final ranking.  G0 starts with
    /// policy/diagnostic exposure and bounded candidate hydration before enabling
    /// measured reranked-order changes.
    /// </summary>
    public string ScoringMode { get; init; } = "rerank-replace";

    /// <summary>
    /// Highest reranker weight retained by the blend function.  Lower values let
    /// existing lexical score keep more influence while still testing reranking.
    /// </summary>
    public double RerankBlendWeight { get; init; } = 0.7;

    /// <summary>
    /// Whether generated soft-link response edges participate in cross-encoder reranking.
    /// Hard-link graph edges remain deterministic and diagnostic-only.
    /// </summary>
    public bool RerankApplyToSoftLinks { get; init; }

    /// <summary>
    /// Upper capped number of soft-link edges scored by the cross-encoder.
    /// This keeps broad soft-link graphs from flooding the reranker queue.
    /// </summary>
    public int RerankSoftLinkTopN { get; init; } = 10;

    /// <summary>
    /// Lower bound for connector-weighted soft-link confidence.
    /// </summary>
    public double SoftLinkConfidenceBase { get; init; } = 0.3;

    /// <summary>
    /// Dynamic confidence range added to the soft-link base.
    /// Final scalar confidence stays within [base, base + range].
    /// </summary>
    public double SoftLinkConfidenceRange { get; init; } = 0.4;

    /// <summary>
    /// Exponential decay constant for temporal proximity.  Larger values make
    /// soft links prefer much closer item times.
    /// </summary>
    public double SoftLinkRecencyDecayDays { get; init; }

    /// <summary>
    /// Lexical boost applied when two semantic hits share any tag.
    /// </summary>
    public double SoftLinkTagAffinityBoost { get; init; }

    /// <summary>
    /// Bounded sponsored-retrieval fanout, not a return cap.  Mutual scoped
    /// selection enforces this limit on each endpoint while `limit` still
    /// controls the explicit user-facing semantic result count.
    /// </summary>
    public int SoftLinkMaxPerNode { get; init; } = 10;

    /// <summary>
    /// Whether a conservative soft link requires the selected scoped candidate
    /// to be a bounded neighbor of both its sponsor and recipient.  This keeps
    /// open-ended sponsor-only fanout out of the semantic router graph.
    /// </summary>
    public bool SoftLinkMutualSelectionOnly { get; init; } = true;

    /// <summary>
    /// Minimum substantive tag overlap for a connected Focus Item to become a
    /// stronger candidate.  Overlap is normalized to the smaller tag set.
    /// </summary>
    public double StrongLinkMinTagOverlap { get; init; } = 0.3;

    /// <summary>
    /// Lower bound for connector-weighted strong-link confidence.
    /// </summary>
    public double StrongLinkConfidenceBase { get; init; } = 0.7;

    /// <summary>
    /// Dynamic confidence range added to the strong-link base.
    /// </summary>
    public double StrongLinkConfidenceRange { get; init; } = 0.2;

    /// <summary>
    /// Maximum number of active documents a tag may appear in before it
    /// contributes to Strong Link overlap.  Generic project/domain tags remain
    /// available for Soft Link rollups without overconnecting Strong Links.
    /// </summary>
    public double StrongLinkMaxTagDocumentFrequency { get; init; } = 0.1;

    /// <summary>
    /// Response-time graph materialization gates.  These default on because
    /// graph=false is the explicit opt-out; request booleans still control
    /// point queries without changing ranked results.
    /// </summary>
    public bool IncludeHardLinks { get; init; } = true;

    /// <summary>
    /// Gates strong-link edges. With the defaults, strong-link confidence spans 0.7 to 0.9 (base
    /// 0.7 plus range 0.2), starting where the default soft-link span ends. Tag overlap is divided
    /// by the smaller tag set: one shared tag against a set of three gives 0.33, which clears the
    /// 0.3 minimum.
    /// </summary>
    public bool IncludeStrongLinks { get; init; } = true;

    /// <summary>
    /// Gates soft-link edges. Because the record is init-only, a per-request variant can be made
    /// with a with-expression and the shared defaults stay unchanged. With the defaults, soft-link
    /// confidence lies between 0.3 and 0.7. A SoftLinkConfidenceRange above 0.4 lets soft links
    /// reach past the strong-link base of 0.7. RerankApplyToSoftLinks defaults to false, so soft
    /// links stay out of cross-encoder reranking unless a caller opts in.
    /// </summary>
    public bool IncludeSoftLinks { get; init; } = true;
}
