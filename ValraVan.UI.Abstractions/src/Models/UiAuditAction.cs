/*
 * Closed set of audit action kinds, each pinned to an explicit number from zero.
 */
namespace ValraVan.UI.Abstractions.Models;

public enum UiAuditAction
{
    Login = 0,
    Logout = 1,
    Create = 2,
    Update = 3,
    Delete = 4,
    Search = 5,
    ToolInvocation = 6,
    PluginExecution = 7,
    UnauthorizedAccess = 8
}
