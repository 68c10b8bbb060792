/*
 * Resolves a tenant's version rule by source, content type and an optional head branch.
 */
namespace ValraVan.Application.Abstractions.Inbox;

public interface IVersionRuleResolver
{
    Task<VersionRule> ResolveAsync(string tenantId, string source, string contentType, string? headBranch = null, CancellationToken ct = default);
}
