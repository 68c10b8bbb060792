/*
 * The two outcomes IUiInboxLifecycleService.ResolveAsync accepts when resolving an aggregate:
 * Completed or Rejected.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiInboxResolution
{
    Completed = 0,
    Rejected = 1
}
