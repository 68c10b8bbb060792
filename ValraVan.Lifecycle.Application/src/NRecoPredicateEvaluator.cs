using ValraVan.CollectiveOps.Abstractions;
using ValraVan.Predicates;
using Microsoft.Extensions.Logging;

namespace ValraVan.Lifecycle.Application;

/// <summary>The NReco-backed lambda self-state predicate evaluator shipped by
/// Layer 5. NReco expressions never appear in the interface. Delegates to
/// <see cref="NRecoPredicateCore"/>.</summary>
public sealed class NRecoPredicateEvaluator : IPredicateEvaluator
{
    private readonly ILogger<NRecoPredicateEvaluator> logger;
    private readonly NRecoPredicateCore _core;

    public NRecoPredicateEvaluator(
        ILogger<NRecoPredicateEvaluator> logger,
        NRecoPredicateCore? core = null)
    {
        this.logger = logger;
        // Without an injected core a fresh default one is created per evaluator.
        _core = core ?? new NRecoPredicateCore();
    }

    public bool Evaluate(string predicate, IReadOnlyDictionary<string, object> facts)
    {
        // A null facts map is a caller error and throws, unlike a bad predicate, which only yields
        // false.
        ArgumentNullException.ThrowIfNull(facts);
        try
        {
            // Any exception, including a parse failure or a non-bool result, is caught below.
            return _core.EvaluateBool(predicate, facts, PredicateEvalOptions.GoalPredicate);
        }
        catch (Exception ex)
        {
            // Malformed predicates must NOT silently complete an operation
            // (fail-closed): log and report not-satisfied.
            this.logger.LogWarning(ex,
                "Collective-op goal predicate '{Predicate}' failed to evaluate; " +
                "treating member as not-satisfied (fail-closed)", predicate);
            return false;
        }
    }
}
