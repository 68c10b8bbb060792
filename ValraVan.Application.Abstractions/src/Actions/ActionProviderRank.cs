/*
 * Rank values an action provider reports, explicitly numbered 0 to 3.
 */
namespace ValraVan.Application.Abstractions.Actions;

public enum ActionProviderRank
{
    Manifest = 0,
    SystemTool = 1,
    Core = 2,
    TypedCommand = 3,
}
