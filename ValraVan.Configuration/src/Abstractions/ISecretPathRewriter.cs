namespace ValraVan.Configuration.Abstractions;

/// <summary>
/// Moves secrets from one path prefix to another, used when a tenant or user id changes.
/// A secret whose destination is already taken is left where it is and reported as blocked.
/// </summary>
public interface ISecretPathRewriter
{
    Task<SecretRewriteResult> RewritePrefixAsync(string oldPrefix, string newPrefix, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves each source tenant's secrets (<c>tenants/{source}/...</c>) under
    /// <c>tenants/{target}/</c>.
    /// </summary>
    async Task<SecretRewriteResult> RewriteAsync(IEnumerable<string> sourceTenants, string targetTenant, CancellationToken cancellationToken = default)
    {
        var moved = 0;
        var blocked = new List<string>();
        foreach (var source in sourceTenants)
        {
            var result = await RewritePrefixAsync($"tenants/{source}/", $"tenants/{targetTenant}/", cancellationToken).ConfigureAwait(false);
            moved += result.Moved;
            blocked.AddRange(result.Blocked);
        }
        return new SecretRewriteResult(moved, blocked);
    }
}

/// <summary>Outcome of a prefix rewrite: how many secrets moved, and the paths left behind.</summary>
public sealed record SecretRewriteResult(int Moved, IReadOnlyList<string> Blocked);
