using System;
using System.Collections.Generic;
using ValraVan.Predicates;
using Microsoft.Extensions.Logging;

namespace ValraVan.Workflow.Adapters;

/// <summary>
/// Host edge that evaluates a workflow trigger's filter against the lifecycle
/// (or any scope) context an operation passes. It uses the shared NRecoPredicateCore
/// with PredicateEvalOptions.Trigger.
///
/// Stateless: the context is the per-execution context the caller hands in.
/// </summary>
public sealed class LifecycleTriggerEvaluator
{
    private readonly ILogger<LifecycleTriggerEvaluator> _logger;
    private readonly NRecoPredicateCore _core;

    public LifecycleTriggerEvaluator(
        ILogger<LifecycleTriggerEvaluator> logger,
        NRecoPredicateCore? core = null)
    {
        _logger = logger;
        // Without an injected core a fresh NRecoPredicateCore is built, so tests can pass their
        // own and production can share one.
        _core = core ?? new NRecoPredicateCore();
    }

    /// <summary>
    /// True iff <paramref name="filterExpression"/> evaluates true against
    /// <paramref name="context"/>.
    /// Never throws — a filter that fails to evaluate logs a warning and returns
    /// false (no-match).
    /// </summary>
    public bool Matches(string? filterExpression, IReadOnlyDictionary<string, object?> context)
    {
        try
        {
            // Trigger options are always used, so a filter is judged by trigger rules whatever
            // scope the context came from.
            return _core.EvaluateBool(filterExpression, context, PredicateEvalOptions.Trigger);
        }
        catch (Exception ex)
        {
            // Any exception, including a malformed filter, ends as no-match; a broken filter
            // silently stops the trigger rather than failing the operation.
            _logger.LogWarning(ex,
                "Workflow trigger filter '{Filter}' failed to evaluate; treating as no-match",
                filterExpression);
            return false;
        }
    }
}
