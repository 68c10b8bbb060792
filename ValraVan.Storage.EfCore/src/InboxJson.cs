using System;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Makes a stored JSON column queryable from a LINQ query, where EF Core
/// translates the call into the provider's native JSON path function.
/// </summary>
/// <remarks>
/// Never invoked on the client: calling it outside a query throws, so a query
/// that cannot be translated fails loudly instead of silently loading every
/// payload into memory.
/// </remarks>
public static class InboxJson
{
    /// <summary>
    /// Extracts the value at a JSON path, eg <c>$.tenantId</c>.
    /// Throws when called outside a query.
    /// </summary>
    public static string Text(string json, string path) =>
        throw new NotSupportedException(
            "InboxJson.Text is a database function and only runs inside a LINQ query, where EF Core " +
            "translates it. It has no client-side implementation on purpose: supplying one would let a mistyped " +
            "query silently fall back to loading every payload into memory, which is the cost this function " +
            "exists to avoid. (path: '" + path + "')");
}
