/*
 * Carries the Authorize attribute; its Execute method does nothing.
 */
namespace ValraVan.UI.Components
{
    [global::Microsoft.AspNetCore.Authorization.Authorize]
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
