using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.CollectiveOps.Application;

/// <summary>
/// Resolves the first registered driver whose <see cref="ICollectiveActionDriver.CanDrive"/> accepts
/// the action; null when none does.
/// </summary>
public sealed class CollectiveActionDriverRegistry(IEnumerable<ICollectiveActionDriver> drivers)
    : ICollectiveActionDriverRegistry
{
    private readonly IReadOnlyList<ICollectiveActionDriver> _drivers = drivers.ToList();

    public ICollectiveActionDriver Resolve(ActionRef action) => _drivers.FirstOrDefault(d => d.CanDrive(action))!;
}
