using System.Text.RegularExpressions;

namespace ValraVan.Entities.Abstractions
{
    /// <summary>
    /// Resolves the small entity token set ({{entityId}}/{{tenantId}}/{{entityType}}) in
    /// step parameters. Unknown tokens pass through unchanged. The source dictionary is
    /// never mutated; a copy is returned only when a value changed.
    /// </summary>
    public static class EntityTokens
    {
        private static readonly Regex TokenPattern = new(@"\{\{(entityId|tenantId|entityType)\}\}", RegexOptions.Compiled);

        public static IReadOnlyDictionary<string, string> Resolve(IReadOnlyDictionary<string, string> parameters, EntityRef entity)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            ArgumentNullException.ThrowIfNull(entity);

            if (parameters.Count == 0) return parameters;

            Dictionary<string, string>? output = null;
            foreach (var (key, value) in parameters)
            {
                // Cheap ordinal pre-check skips the regex for values that cannot hold a token.
                if (!value.Contains("{{", StringComparison.Ordinal)) continue;

                // Only the three listed names match, so the default arm never changes text; e.g.
                // "{{entityId}}/{{foo}}" becomes "42/{{foo}}" when EntityId is "42".
                var replaced = TokenPattern.Replace(value, m => m.Groups[1].Value switch
                {
                    "entityId" => entity.EntityId,
                    "tenantId" => entity.TenantId,
                    "entityType" => entity.EntityType,
                    _ => m.Value
                });
                if (!string.Equals(replaced, value, StringComparison.Ordinal))
                {
                    // The copy is made lazily on the first changed value, so unchanged input
                    // returns the same instance.
                    output ??= new Dictionary<string, string>(parameters, StringComparer.Ordinal);
                    output[key] = replaced;
                }
            }
            // Callers may get back the original dictionary, so reference equality shows whether
            // anything was replaced.
            return output ?? parameters;
        }
    }
}
