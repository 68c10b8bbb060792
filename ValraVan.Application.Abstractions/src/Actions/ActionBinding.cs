/*
 * Binding kinds an action catalog query can filter on, each pinned to an explicit integer.
 */
namespace ValraVan.Application.Abstractions.Actions;

public enum ActionBinding
{
    PluginOp = 0,
    CoreEffect = 1,
    Webhook = 2,
    SetField = 3,
    Saga = 4,
    Dispatch = 5,
    Tool = 6,
    View = 7,
    Resource = 8,
}
