/*
 * Resolves a version rule from a bump context; Mode names this provider's approach.
 */
using ValraVan.Application.Abstractions.Inbox;

namespace ValraVan.Application.Abstractions.Versioning;

public interface IBumpSignalProvider
{
    string Mode { get; }

    Task<VersionRule> ResolveAsync(VersionBumpContext context, CancellationToken ct = default);
}
