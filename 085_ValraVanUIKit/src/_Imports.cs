global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Rendering;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.JSInterop;

// ValraVan UI abstractions.
global using ValraVan.UI.Abstractions.Components;
global using ValraVan.UI.Abstractions.Components.Controls;
global using ValraVan.UI.Abstractions.Components.Cards;
global using ValraVan.UI.Abstractions.Components.Layout;
global using ValraVan.UI.Abstractions.Components.Navigation;
global using ValraVan.UI.Abstractions.Components.Theme;
global using ValraVan.UI.Abstractions.Layout;
global using ValraVan.UI.Abstractions.Theming;

namespace ValraVan.UI.Kit { public class _Imports {     protected void Execute() {     } } }
