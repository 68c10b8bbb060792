/*
 * Hook called with a version-bump context when a child is attached.
 */
namespace ValraVan.Application.Abstractions.Inbox;

public interface IVersionBumpTrigger
{
    Task OnChildAttachedAsync(VersionBumpContext context, CancellationToken ct = default);
}
