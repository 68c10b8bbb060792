namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// The one evaluation call (DERIVATION.md "Predicate Evaluation and Exclusion",
/// VALRAVAN_CAPABILITY_POLICY.md decision point 9). Evaluates a guard/evidence predicate against a
/// transient facts map. Returns <c>false</c> when the evaluator cannot decide a predicate — callers that
/// need the positive "proven" truth (first-joiner proof, guard satisfaction) require <c>true</c>; an "I
/// don't know" never counts as a pass.
///
/// Predicate names are an OPEN set by design (§8 non-goal 4): concrete domains supply evaluators that
/// understand them; this seam just asks. The hole is deliberately this general — the evaluator depends
/// only on an in-scope facts map, so the same one call evaluates inline, for a trigger batch, or as the
/// self-gated op's start-condition AND (DERIVATION.md — the convergence the drafts specified separately).
/// </summary>
public interface IPredicateEvaluator
{
    /// <summary>
    /// <c>true</c> iff the named predicate is satisfied by the given facts; <c>false</c> when not
    /// satisfied OR not evaluable (the uniform negative answer — callers needing positive proof require
    /// <c>true</c>).
    /// </summary>
    bool Evaluate(string predicate, IReadOnlyDictionary<string, object?> facts);
}
