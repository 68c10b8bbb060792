/*
 * Declares an empty class whose protected Execute method does nothing.
 */
namespace ValraVan.Plugin.SqlExplorer.UI;

public class _Imports
{
    protected void Execute()
    {
    }
}
