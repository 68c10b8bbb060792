using System.Collections.Concurrent;
using System.Linq.Expressions;
using NReco.Linq;
namespace ValraVan.Predicates;

/// <summary>
/// Evaluates BOOLEAN predicate conditions with a cached <see cref="LambdaParser"/> per
/// distinct condition source.
/// </summary>
public sealed class NRecoPredicateCore
{
    /// <summary>
    /// Cap on distinct cached condition expressions. Once full, further new conditions
    /// parse every evaluation (correct, just not memoised).
    /// </summary>
    private const int MaxCacheEntries = 1024;
    /// <summary>
    /// Keys compare ordinally, so conditions that differ only in case or culture-equivalent text
    /// are cached as separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, (LambdaParser Parser, IReadOnlySet<string> Variables)> _cache
        = new(StringComparer.Ordinal);

    public bool EvaluateBool(string predicate, IReadOnlyDictionary<string, object> context, PredicateEvalOptions options)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Null, empty or whitespace-only conditions skip parsing and return the caller's
        // configured default.
        if (string.IsNullOrWhiteSpace(predicate))
            return options.EmptyResult;

        // Always cache the parser and its extracted variables, so the variable-presence
        // check below runs against the cached set for both strict and non-strict evaluation.
        if (!_cache.TryGetValue(predicate, out var cached))
        {
            cached = (new LambdaParser(), ExtractVariables(predicate));
            // The count check and the add are not atomic, so concurrent callers can push the cache
            // slightly past the cap; a lost TryAdd race just discards an equal entry.
            if (_cache.Count < MaxCacheEntries)
                _cache.TryAdd(predicate, cached);
        }

        if (options.RequireDeclaredVariables)
        {
            // Names come from the parsed expression tree, so a string literal like "0.0" never
            // counts as missing.
            var missing = cached.Variables.Where(v => !context.ContainsKey(v)).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException($"condition references context variables the contributor did not supply: {string.Join(", ", missing)}");
        }

        // Null context values become empty strings before evaluation, so a supplied null is
        // compared as "" rather than as null.
        var dict = context.ToDictionary(kv => kv.Key, kv => kv.Value ?? string.Empty, StringComparer.Ordinal);
        var result = cached.Parser.Eval(predicate, dict);
        // Any non-boolean result, including null, evaluates to false rather than throwing.
        return result is bool b && b;
    }

    /// <summary>
    /// Walks the parsed expression tree for <see cref="ParameterExpression"/> nodes — the
    /// places a context value is referenced. Literals (e.g. "0.0") are
    /// <see cref="ConstantExpression"/> nodes and are not collected.
    /// </summary>
    public static IReadOnlySet<string> ExtractVariables(string condition)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(condition);
        var expression = new LambdaParser().Parse(condition);
        var collector = new ParameterCollector();
        collector.Visit(expression);
        return collector.Names;
    }

    private sealed class ParameterCollector : ExpressionVisitor
    {
        public HashSet<string> Names { get; } = new(StringComparer.Ordinal);

        protected override Expression VisitParameter(ParameterExpression node)
        {
            if (node.Name is { } name)
                Names.Add(name);

            return base.VisitParameter(node);
        }
    }

}
