/*
 * Holds only an empty Execute method and no state.
 */
namespace ValraVan.Api.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
