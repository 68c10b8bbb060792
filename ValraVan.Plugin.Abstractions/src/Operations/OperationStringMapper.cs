namespace ValraVan.Plugin.Abstractions.Operations;

/// <summary>
/// Convert between <see cref="PluginOperation"/> and the registry's downstream
/// dispatch strings (<c>crud:get</c>, <c>crud:delete</c>, <c>cache:hydrate</c>,
/// <c>custom:exec</c>, etc.). Pure functions; no I/O.
///
/// Single source of truth for the enum ↔ string convention used across the
/// plugin model. Consumers that still dispatch on the legacy strings can
/// route their <see cref="PluginOperation"/> through here first.
/// </summary>
public static class OperationStringMapper
{
    /// <summary>
    /// Stable downstream-facing string for a built-in operation. Values
    /// without a mapping yield <c>unknown:&lt;op&gt;</c>.
    /// </summary>
    public static string ToOperationString(PluginOperation op) => op switch
    {
        PluginOperation.List          => "crud:list",
        PluginOperation.Query         => "crud:query",
        PluginOperation.ById          => "crud:get",
        PluginOperation.Upsert        => "crud:upsert",
        PluginOperation.Delete        => "crud:delete",
        PluginOperation.Exec          => "custom:exec",
        PluginOperation.Hydrate       => "cache:hydrate",
        _ => $"unknown:{op}"
    };

    /// <summary>
    /// Inverse of <see cref="ToOperationString"/>. Returns <c>null</c> for
    /// unrecognised strings.
    /// </summary>
    public static PluginOperation? FromOperationString(string s) => s switch
    {
        "crud:list"        => PluginOperation.List,
        "crud:query"       => PluginOperation.Query,
        "crud:get"         => PluginOperation.ById,
        "crud:upsert"      => PluginOperation.Upsert,
        "crud:delete"      => PluginOperation.Delete,
        "custom:exec"      => PluginOperation.Exec,
        "cache:hydrate"    => PluginOperation.Hydrate,
        _ => (PluginOperation?)null
    };

    /// <summary>
    /// Test whether an operation string falls under a grant's category
    /// prefix. Used by the registry's authz snapshot. Returns true when:
    /// <list type="bullet">
    /// <item>both strings are equal (case-insensitive), or</item>
    /// <item>the prefix ends with <c>*</c> after the family separator and the
    /// operation string starts with the part before the <c>*</c></item>
    /// </list>
    /// <c>:</c> and <c>_</c> are treated as the same separator. Empty inputs
    /// never match.
    /// </summary>
    public static bool MatchesCategory(string operationString, string categoryPrefix)
    {
        // `:` and `_` are interchangeable as the family-separator.
        // Normalise both to underscore before comparing. The downstream
        // pipeline still speaks `:`-form; this function is purely about
        // the AUTHZ snapshot lookup.
        static string NormaliseSep(string s) => s.Replace(':', '_');

        // An empty grant must not act as a match-all, and an empty operation string must never be
        // authorised; a null argument also returns false.
        if (string.IsNullOrEmpty(operationString) || string.IsNullOrEmpty(categoryPrefix))
            return false;

        // Normalising after the emptiness check means "crud:get" and "crud_get" compare equal both
        // here and in the exact match.
        var op = NormaliseSep(operationString);
        // The prefix is normalised the same way, so the separator a grant is written with does not
        // change the result.
        var prefix = NormaliseSep(categoryPrefix);

        // Wildcard prefix — `crud_*` matches anything starting with `crud_`.
        if (prefix.EndsWith("_*", StringComparison.Ordinal))
        {
            // Drop only the trailing '*' and keep the underscore, so "crud_*" needs "crud_" and
            // "crudx" does not match; "crud:*" becomes "crud_" as well.
            var bare = prefix[..^1];
            // The check for "_*" is ordinal but this comparison ignores case, so "CRUD:get" falls
            // under "crud_*". A bare "*" has no separator and never reaches this branch.
            return op.StartsWith(bare, StringComparison.OrdinalIgnoreCase);
        }

        // Exact match on the normalised form.
        return string.Equals(op, prefix, StringComparison.OrdinalIgnoreCase);
    }
}
