/*
 * Declares four capability roles, which take the default values 0 to 3 in declaration order.
 */
namespace ValraVan.Application.Abstractions;

public enum CapabilityRole
{
    Executor,
    Writer,
    Thinker,
    Architect
}
