using System.Text.RegularExpressions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// The <c>{{token}}</c> convention for parameter passing.
///
/// Any parameter value of the form <c>{{eventType.fieldPath}}</c> is replaced with that field of the
/// event context (keys are matched case-insensitively); a token with no matching field resolves to an
/// empty string. <c>\{{</c> escapes a literal token, which is unescaped after resolution.
///
/// When nothing changes, the original parameter dictionary is returned as is.
/// </summary>
public static class EventContextTokens
{
    public const string MarkerKey = "__eventcontext__";

    public static IReadOnlyDictionary<string, string> Resolve(
        IReadOnlyDictionary<string, string> parameters,
        IReadOnlyDictionary<string, string> context)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(context);
        if (parameters.Count == 0) return parameters;

        // Context keys that differ only by case make this copy throw, because the ignore-case
        // dictionary treats them as duplicates.
        var lookup = new Dictionary<string, string>(context, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? resolved = null;

        foreach (var (key, value) in parameters)
        {
            if (!value.Contains("{{", StringComparison.Ordinal)) continue;

            // With context order.id=42, "{{order.id}}" becomes "42"; an unknown token becomes "".
            var replaced = TokenPattern.Replace(value, m =>
                lookup.TryGetValue(m.Groups[1].Value, out var v) ? v : string.Empty);

            // `\{{` is the escape for a payload field that legitimately wants to carry braces;
            // collapse it so the consumer sees what the producer wrote.
            var unescaped = EscapePattern.Replace(replaced, m => m.Groups[1].Value);

            // The copy is made on the first change only, so an all-unchanged set returns the
            // caller's own dictionary.
            if (!string.Equals(unescaped, value, StringComparison.Ordinal))
                (resolved ??= new Dictionary<string, string>(parameters, StringComparer.Ordinal))[key] = unescaped;
        }

        return resolved ?? parameters;
    }

    // {{ eventType.fieldPath }} — `\{{` stays a literal.
    private static readonly Regex TokenPattern = new(@"(?<!\\)\{\{([a-zA-Z0-9_.]+)\}\}", RegexOptions.Compiled);
    /// <summary>
    /// Only strips the backslash in front of a well-formed token: "\{{a.b}}" becomes "{{a.b}}".
    /// </summary>
    private static readonly Regex EscapePattern = new(@"\\(\{\{[a-zA-Z0-9_.]+\}\})", RegexOptions.Compiled);
}
