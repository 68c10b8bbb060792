global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Rendering;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.JSInterop;

namespace ValraVan.UI.Kit { public class _Imports {     protected void Execute() {     } } }
