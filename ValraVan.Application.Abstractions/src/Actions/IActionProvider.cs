/*
 * A provider reports its rank and supplies a read-only list of action descriptors.
 */
namespace ValraVan.Application.Abstractions.Actions;

public interface IActionProvider
{
    ActionProviderRank Rank { get; }

    IReadOnlyList<ActionDescriptor> Provide();
}
