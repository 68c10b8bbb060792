using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Versioning;

namespace ValraVan.Application.Versioning;

/// <summary>
/// The <c>manual</c> <see cref="IBumpSignalProvider"/>: it contributes <b>no</b> automatic level —
/// it always returns <c>null</c>, so a version bump is never decided automatically from an event.
/// </summary>
public sealed class ManualBumpSignalProvider : IBumpSignalProvider
{
    /// <inheritdoc />
    public string Mode => "manual";

    /// <inheritdoc />
    public Task<VersionRule?> ResolveAsync(VersionBumpContext context, CancellationToken ct = default)
        => Task.FromResult<VersionRule?>(null);
}
