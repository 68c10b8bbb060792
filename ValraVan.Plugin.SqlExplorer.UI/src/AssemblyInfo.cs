using ValraVan.UI.Abstractions;

// Lets the host's PluginUiAssemblyCatalog pick this assembly up for routing and the sidebar.
[assembly: PluginUiAssembly("sql-explorer")]
