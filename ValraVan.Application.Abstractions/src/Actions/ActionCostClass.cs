/*
 * Three cost tiers, each pinned to an explicit integer from 0 to 2.
 */
namespace ValraVan.Application.Abstractions.Actions;

public enum ActionCostClass
{
    Trivial = 0,
    Network = 1,
    Model = 2,
}
