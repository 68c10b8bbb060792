/*
 * Three link kinds are numbered from 1, so the default enum value 0 matches none of them.
 */
namespace ValraVan.Domain.ValueObjects
{
    public enum GraphLinkType
    {
        Hard = 1,
        Strong = 2,
        Soft = 3
    }
}
