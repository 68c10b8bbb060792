/*
 * Intent kinds an action catalog query can filter on, each pinned to an explicit integer from 0 to
 * 7.
 */
namespace ValraVan.Application.Abstractions.Actions;

public enum ActionIntent
{
    Read = 0,
    Mutate = 1,
    Validate = 2,
    Notify = 3,
    Generate = 4,
    Escalate = 5,
    Create = 6,
    Write = 7,
}
