using System.Collections.Generic;
using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>Read facade over the per-host action catalog. A UI component injects
    /// this rather than the Kernel's IActionCatalogService so UI components and presenters stay Kernel-free and unit-testable.</summary>
    public interface IUiActionCatalogService
    {
        /// <summary>
        /// Null arguments leave that dimension unfiltered.
        /// </summary>
        IReadOnlyList<ActionDescriptor> Query(string? binding, string? intent, string? source);
        /// <summary>
        /// Null when no action has that id.
        /// </summary>
        ActionDescriptor? TryGet(string id);
    }
}
